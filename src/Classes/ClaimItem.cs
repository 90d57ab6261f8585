/*
 * Holds one claim's script number with its current and previous status as text, and classifies the
 * change between them against Defer. Each check parses both strings into StatusType and tests one
 * of the four combinations of whether each side is Defer, so exactly one check is true for any
 * pair of valid names.
 */
using System;

namespace Quanevel.Mobile.Android.Classes
{
    public class ClaimItem
    {
        public enum StatusType
        {
            New,
            Defer,
            BroughtForward,
            Sent,
            Resubmit,
            Resubmitting,
            Unclaimed,
            FullyPaid,
            PartiallyPaid,
            Excluded,
            SentXOwe,
            Owe,
            Resend,
            Resending,
            Resubmitted,
            Resent,
            Credit,
            Crediting,
            Credited
        }

        public string ScriptNumber;
        /// <summary>
        /// Status and PreviousStatus must each hold a StatusType member name; this Enum.Parse
        /// overload is case-sensitive and throws on null or unknown text, so every check below
        /// throws too.
        /// </summary>
        public string Status;
        public string PreviousStatus;

        public bool WasDeferred()
        {
            var currentStatus = (StatusType)Enum.Parse(typeof(StatusType), Status);
            var previousStatus = (StatusType)Enum.Parse(typeof(StatusType), PreviousStatus);
            // Example: PreviousStatus "Sent" and Status "Defer" gives true; "Defer" to "Defer"
            // belongs to WasAlreadyDeferred instead.
            if (previousStatus != StatusType.Defer && currentStatus == StatusType.Defer)
            {
                return true;
            }
            return false;
        }

        public bool WasAlreadyDeferred()
        {
            var currentStatus = (StatusType)Enum.Parse(typeof(StatusType), Status);
            var previousStatus = (StatusType)Enum.Parse(typeof(StatusType), PreviousStatus);
            if (previousStatus == StatusType.Defer && currentStatus == StatusType.Defer)
            {
                return true;
            }
            return false;
        }

        public bool WasUndeferred()
        {
            var currentStatus = (StatusType)Enum.Parse(typeof(StatusType), Status);
            var previousStatus = (StatusType)Enum.Parse(typeof(StatusType), PreviousStatus);
            if (previousStatus == StatusType.Defer && currentStatus != StatusType.Defer)
            {
                return true;
            }
            return false;
        }

        public bool WasNotDeferred()
        {
            var currentStatus = (StatusType)Enum.Parse(typeof(StatusType), Status);
            var previousStatus = (StatusType)Enum.Parse(typeof(StatusType), PreviousStatus);
            if (previousStatus != StatusType.Defer && currentStatus != StatusType.Defer)
            {
                return true;
            }
            return false;
        }
    }
}
