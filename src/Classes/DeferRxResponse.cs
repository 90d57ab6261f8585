/*
 * Turns a server reply about deferring or undeferring a patient's scripts into a one-line summary,
 * counting its claim items by how each item's status changed, using the ClaimItem checks.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class DeferRxResponse
    {
        public string PatientName;
        public ClaimItem[] ClaimItems;

        /// <summary>
        /// True only when no item newly became deferred but at least one was deferred before and
        /// still is; an empty ClaimItems array gives false.
        /// </summary>
        public bool AlreadyFullyDeferred()
        {
            var deferredCount = 0;
            var alreadyDeferredCount = 0;

            foreach (var claimItem in ClaimItems)
            {
                if (claimItem.WasDeferred())
                {
                    deferredCount++;
                }
                else if (claimItem.WasAlreadyDeferred())
                {
                    alreadyDeferredCount++;
                }
            }

            if (deferredCount == 0 && alreadyDeferredCount > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scripts deferred now and those deferred already are counted together, items that are
        /// neither are reported as unable to be deferred, and items that left Defer are counted
        /// nowhere.
        /// </summary>
        public string CreateDeferRxString(string searchQuery)
        {
            var deferredCount = 0;
            var alreadyDeferredCount = 0;
            var notDeferredCount = 0;

            foreach (var claimItem in ClaimItems)
            {
                if (claimItem.WasDeferred())
                {
                    deferredCount++;
                }
                else if (claimItem.WasAlreadyDeferred())
                {
                    alreadyDeferredCount++;
                }
                else if (claimItem.WasNotDeferred())
                {
                    notDeferredCount++;
                }
            }

            var totalScriptsDeferred = deferredCount + alreadyDeferredCount;

            var s = "s";
            if (totalScriptsDeferred == 1)
            {
                s = "";
            }

            // Example: query "123", one newly and one already deferred item, one other item,
            // patient "A" gives "123 - 2 scripts deferred for A. (1 unable to be deferred.)"
            var defaultString = $"{searchQuery} - {totalScriptsDeferred} script{s} deferred for {PatientName}.";

            if (notDeferredCount > 0)
            {
                defaultString += $" ({notDeferredCount} unable to be deferred.)";
            }

            return defaultString;
        }

        public string CreateUndeferRxString(string searchQuery)
        {
            var undeferredCount = 0;

            foreach (var claimItem in ClaimItems)
            {
                if (claimItem.WasUndeferred())
                {
                    undeferredCount++;
                }
            }

            var s = "s";
            if (undeferredCount == 1)
            {
                s = "";
            }

            return $"{searchQuery} - {undeferredCount} script{s} undeferred for {PatientName}.";
        }
    }
}
