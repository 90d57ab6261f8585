/*
 * A Drug with a quantity to order added.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class DispensaryOrderItem : Drug
    {
        public int OrderQuantity;
    }
}
