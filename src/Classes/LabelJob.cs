/*
 * Label job summary; the edit screen shows its name, type and count.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class LabelJob
    {
        public int Id;
        public bool Shelf;
        public string JobName;
        public int LabelCount;
    }
}
