/*
 * Accepts an edit only if the resulting text is blank or matches the pattern below.
 */
using Android.Text;
using Java.Lang;
using System.Text.RegularExpressions;
using String = Java.Lang.String;

namespace Quanevel.Mobile.Android.Classes
{
    internal class DispensaryStockOnHandInputFilter : Java.Lang.Object, IInputFilter
    {
        private string _regex;

        public DispensaryStockOnHandInputFilter()
        {
            // Optional minus, then optionally up to 4 digits and 2 decimals followed by P and an
            // optional space, then up to 5 digits and 2 decimals: "2P 10.5" passes.
            _regex = @"^-?([0-9]{1,4}(\.[0-9]{0,2})?P[ ]?)?([0-9]{0,5}(\.[0-9]{0,2})?)?$";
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
