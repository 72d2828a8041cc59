using System;

namespace KingdomCharters
{
    [Serializable]
    internal sealed class CharterState
    {
        /// <summary>
        /// The picker casts a list index to Charter, so the order of these names and of Terms must
        /// follow that enum's values.
        /// </summary>
        internal static readonly string[] Names = { "Standard Run", "Merchant Charter", "Forester’s Charter", "Mason’s Charter" };
        internal static readonly string[] Terms = {
            "Play with the usual starting resources and caravan schedule.",
            "First caravan one day early if the gate and guest slot are open. Pay 1 extra coin per immediate pick. Prepaid deliveries are free.",
            "Gain 3 of the kingdom’s wood equivalent. Repay 2 of its stone equivalent. Review materials at run start.",
            "Gain 2 of the kingdom’s stone equivalent. Repay 3 of its wood equivalent. Review materials at run start." };
        public Charter choice;
        /// <summary>
        /// A firstVisit of 0 means no first visit is recorded yet. Until one is, VisitToday also
        /// admits a caravan scheduled for tomorrow.
        /// </summary>
        public int debt, firstVisit;
        public bool openingComplete;

        /// <summary>
        /// Debt starts at the full amount to repay: Mason 3, Forester 2, otherwise 0. Valid uses
        /// this value as the upper bound, so debt may only go down.
        /// </summary>
        internal static CharterState Start(Charter choice) => new CharterState {
            choice = choice, debt = choice == Charter.Mason ? 3 : choice == Charter.Forester ? 2 : 0 };

        // A run is only as valid as its contract. Invalid or missing data falls
        // back to vanilla rather than inventing a mixed set of effects.
        internal bool Valid => choice >= Charter.Merchant && choice <= Charter.Mason &&
            debt >= 0 && debt <= Start(choice).debt && firstVisit >= 0;

        // After firstVisit, exclude only that date.
        internal bool VisitToday(int day, bool vanilla, bool scheduledTomorrow) =>
            firstVisit == 0 ? vanilla || scheduledTomorrow : vanilla && day != firstVisit;
    }
}
