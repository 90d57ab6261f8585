using System.Collections.Generic;
using Android.Content;
using Android.Widget;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Spinner adapter for the order and label job rows: each value under a "from" key is shown in
    /// the text view with the "to" id at the same position.
    /// </summary>
    public class QuanevelMobileAdapter : SimpleAdapter
    {
        public QuanevelMobileAdapter(Context context, IList<IDictionary<string, object>> data, int resource, string[] from, int[] to) : base(context, data, resource, from, to)
        {
        }
    }
}
