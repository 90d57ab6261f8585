/*
 * Input filter that lets a text field hold only digits, or nothing.
 */
using Android.Text;
using Java.Lang;
using System.Text.RegularExpressions;
using String = Java.Lang.String;

namespace Quanevel.Mobile.Android.Classes
{
    internal class DispensaryOrderInputFilter : Java.Lang.Object, IInputFilter
    {
        private string _regex;

        public DispensaryOrderInputFilter()
        {
            _regex = @"^[0-9]+$";
        }

        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {

            var text = dest.ToString().Insert(dstart, source.ToString());

            // Null keeps the typed characters and an empty string drops them; for example, typing
            // "a" after "12" is refused.
            if(Regex.IsMatch(text, _regex) || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return new String(string.Empty);
        }
    }
}
