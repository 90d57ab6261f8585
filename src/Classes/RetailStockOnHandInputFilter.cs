using Android.Text;
using Java.Lang;
using System.Text.RegularExpressions;
using String = Java.Lang.String;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Limits stock-on-hand entry to an optional sign, then digits with up to the given number of
    /// decimals, e.g. "-3.25" with 2.
    /// </summary>
    internal class RetailStockOnHandInputFilter : Java.Lang.Object, IInputFilter
    {
        private string _regex;

        public RetailStockOnHandInputFilter(int decimals)
        {
            _regex = @"^-?[0-9]*(\.[0-9]{0," + decimals + "})?$";
        }

        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            var text = dest.ToString().Insert(dstart, source.ToString());

            if (Regex.IsMatch(text, _regex) || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return new String(string.Empty);
        }
    }
}
