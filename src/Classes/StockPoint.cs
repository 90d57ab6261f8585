namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// A place stock is kept and counted, dispensary or retail.
    /// </summary>
    public class StockPoint
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
