using System;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// Retail product as sent by the server; SalePrice is in cents, a PluCode or CorporateId of 0
    /// means none, and a label type id of 0 means no label type is set.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }
        public int PluCode { get; set; }
        public int CorporateId { get; set; }
        public string Description { get; set; }
        public int SalePrice { get; set; }
        public double StockOnHand { get; set; }
        public double StockOnHandAllStockPoints { get; set; }
        public int StockOnOrder { get; set; }
        public int StockOnOrderAllRetailStockPoints { get; set; }
        public DateTime LastReceived { get; set; }
        public DateTime LastSold { get; set; }
        public DateTime LastStocktake { get; set; }
        public int ShelfLabelTypeId { get; set; }
        public int PriceLabelTypeId { get; set; }
        public int ShelfLabelCount { get; set; }
    }
}
