namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Same fields as Order, kept as its own type for retail endpoints.
    /// </summary>
    public class RetailOrder : Order
    {
    }
}
