/*
 * A Product with its current label quantity in a job.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class LabelJobItem : Product
    {
        public int LabelQuantity;
    }
}
