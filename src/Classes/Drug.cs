/*
 * Plain property bag for a drug's identity, pack size, stock levels at one and at all stock
 * points, dates of last movement and stocktake, and a photo string.
 */
using System;

namespace Quanevel.Mobile.Android.Classes
{
    public class Drug
    {
        public int DrugId { get; set; }
        public string Pharmacode { get; set; }
        public string Name { get; set; }
        public float PackSize { get; set; }
        public double StockOnHand { get; set; }
        public double StockOnHandAllStockPoints { get; set; }
        public int StockOnOrder { get; set; }
        public int StockOnOrderAllDispensaryStockPoints { get; set; }
        public DateTime LastDispensed { get; set; }
        public DateTime LastReceived { get; set; }
        public DateTime LastStocktake { get; set; }
        public string Photo { get; set; }
    }
}
