using System;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Markers and display forms shared by the screens; the stock-on-hand form is one that
    /// DispensaryStockOnHandInputFilter accepts, so it can be edited and sent back as shown.
    /// </summary>
    public static class StringHelper
    {
        public const string PackIdentifier = "P";
        public const string ScriptSuffixIdentifier = "UZ";

        /// <summary>
        /// Whole packs and the units left over, e.g. 25 units in packs of 10 give "2P 5", and 20 give
        /// "2P"; less than a pack, or no pack size, gives units alone.
        /// </summary>
        public static string GetStockOnHandFriendlyDisplay(double stockOnHand, float packSize)
        {
            var sign = stockOnHand < 0 ? "-" : "";
            var units = Math.Abs(stockOnHand);
            if (packSize <= 0 || units < packSize)
            {
                return sign + units.ToString("0.##");
            }
            var packs = Math.Floor(units / packSize);
            units -= packs * packSize;
            var display = sign + packs + PackIdentifier;
            return units > 0 ? display + " " + units.ToString("0.##") : display;
        }

        /// <summary>
        /// The date in the current culture's short form; DateTime.MinValue, a missing date, shows as
        /// "Never".
        /// </summary>
        public static string GetDateFriendlyDisplay(DateTime date)
        {
            return date == DateTime.MinValue ? "Never" : date.ToShortDateString();
        }
    }
}
