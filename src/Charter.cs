/*
 * Names the charter choices for a run; Standard carries no charter state.
 */
namespace KingdomCharters {
	internal enum Charter {
		Standard,
		Merchant,
		Forester,
		Mason
	}
}
