namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// A product with the quantity on a retail order.
    /// </summary>
    public class RetailOrderItem : Product
    {
        public int OrderQuantity;
    }
}
