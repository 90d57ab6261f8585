using System;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Supplier order as sent by the server; Count is its number of lines and Cost is in cents.
    /// </summary>
    public class Order
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Supplier { get; set; }
        public DateTime CreationDate { get; set; }
        public int Count { get; set; }
        public string Status { get; set; }
        public string StockPointName { get; set; }
        public decimal Cost { get; set; }
    }
}
