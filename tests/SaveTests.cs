/*
 * Tests how the charter is kept with a run. `StartRun` followed by `LoadRun` turns the pending
 * charter into `plugin.Run`. `Saved` writes the game and reads back the raw "slot0_game" JSON, so
 * the tests can check that a "kingdomChartersV1" member is appended only to the run's own save.
 * They also check that Continue and the tavern load read that member back.
 */
using KingdomCharters;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using Xunit;

namespace Tests {
public class SaveTests : HostTest {
	void StartRun(Charter charter) {
		plugin.StartRun(Game.HeroSelection, charter);
		Game.LoadRun();
	}
	static string Saved() {
		GameDataManager.Instance.Save();
		return SaveManager.Read("slot0_game");
	}
	/// <summary>
	/// Builds a minimal save holding a run ID, a fixed hash and an optional extra member inside the
	/// object; `Json("r", "")` gives {"runID":"r","hash":"h"}.
	/// </summary>
	static string Json(string runID, string member) => $"{{\"runID\":\"{runID}\",\"hash\":\"h\"{member}}}";

	[Fact]
	public void ANewRunTakesTheChosenCharterWithItsStartingDebt() {
		StartRun(Charter.Mason);
		Assert.Equal(Charter.Mason, plugin.Run.choice);
		// Mason starts with a debt of 3 and Forester with 2, and Pending falls back to Standard
		// once the run has taken it.
		Assert.Equal(3, plugin.Run.debt);
		Assert.Equal(Charter.Standard, plugin.Pending);
		Load();
		StartRun(Charter.Forester);
		Assert.Equal(2, plugin.Run.debt);
	}

	[Fact]
	public void StandardAChallengeAndTheTitleKeepNoCharter() {
		StartRun(Charter.Standard);
		// A Standard choice, a challenge run and returning to the title all leave no charter: Run
		// stays null and Pending returns to Standard.
		Assert.Null(plugin.Run);
		MainManager.Instance.challenge = true;
		StartRun(Charter.Mason);
		Assert.Null(plugin.Run);
		Assert.Equal(Charter.Standard, plugin.Pending);
		plugin.Pending = Charter.Mason;
		MainManager.Instance.LoadTitleScene();
		Assert.Equal(Charter.Standard, plugin.Pending);
	}

	[Fact]
	public void ARestartOfTheFirstLoadKeepsTheCharterAndALaterLoadRestoresTheSave() {
		StartRun(Charter.Forester);
		// Resetting the first load keeps the Forester charter. Later, after saving a debt of 1 and
		// setting the live value to 0, continuing and resetting restores the saved 1.
		GameManager.Instance.ResetScene();
		Game.LoadRun();
		Assert.Equal(Charter.Forester, plugin.Run.choice);

		plugin.Run.debt = 1;
		Saved();
		plugin.Run.debt = 0;
		Game.Continue();
		GameManager.Instance.ResetScene();
		Assert.Equal(Charter.Standard, plugin.Pending);
		Game.LoadRun();
		Assert.Equal(1, plugin.Run.debt);
	}

	[Fact]
	public void TheSaveCarriesTheCharterAndContinuingRestoresIt() {
		StartRun(Charter.Forester);
		plugin.Run.debt = 1; plugin.Run.firstVisit = 4; plugin.Run.openingComplete = true;
		string save = Saved();
		// Members are written in the order choice, debt, firstVisit, openingComplete, with choice
		// as its enum number (2 for Forester). A save after reloading must reproduce exactly the
		// same string.
		Assert.EndsWith(",\"kingdomChartersV1\":{\"choice\":2,\"debt\":1,\"firstVisit\":4,\"openingComplete\":true}}", save);

		MainManager.Instance.LoadTitleScene();
		plugin.Run = null;
		Game.Continue();
		Assert.Equal((Charter.Forester, 1, 4, true), (plugin.Run.choice, plugin.Run.debt, plugin.Run.firstVisit, plugin.Run.openingComplete));
		plugin.Run = null;
		TavernSaveManager.Instance.Load();
		Assert.Equal(1, plugin.Run.debt);
		Assert.Equal(save, Saved());
	}

	[Fact]
	public void OnlyTheRunsOwnNormalSaveWithoutTheMemberIsExtended() {
		StartRun(Charter.Mason);
		string own = Json(GameDataManager.Instance.GetRunID(), "");
		// Challenge saves, settings saves, a save from another run and a save that already has the
		// member are all stored unchanged.
		foreach (var name in new[] { "slot0_challenge_game", "slot0_settings" }) {
			SaveManager.Save(name, own, true);
			Assert.Equal(own, SaveManager.Read(name));
		}
		foreach (var json in new[] { Json("another run", ""), Json(GameDataManager.Instance.GetRunID(), ",\"kingdomChartersV1\":{}") }) {
			SaveManager.Save("slot0_game", json, true);
			Assert.Equal(json, SaveManager.Read("slot0_game"));
		}
	}

	[Fact]
	public void ASaveWithAnInvalidCharterRestoresNone() {
		// Both a choice of 0 and a choice of 3 are rejected on Continue, leaving Run null.
		foreach (var state in new[] { "{\"choice\":0,\"debt\":0}", "{\"choice\":3,\"debt\":4}" }) {
			SaveManager.Save("slot0_game", Json("run", ",\"kingdomChartersV1\":" + state), true);
			Game.Continue();
			Assert.Null(plugin.Run);
		}
	}
}
}
