/*
 * Plain row of a stock count that does not derive from BaseViewModels, so it issues no change
 * notices. System_Quantity cannot be null, while Actual_Quantity and Adjust_Quantity are nullable,
 * so a row can hold a system figure with no actual or adjusted figure yet. The class computes no
 * adjustment itself.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Stocktake_Details
    {
        public int Id { get; set; }
        public int Id_Sheet { get; set; }
        public byte Item_Type { get; set; }
        public int? Id_Product { get; set; }
        public int? Id_Ingredient { get; set; }
        public string Item_Name { get; set; }
        public string Unit { get; set; }
        public byte? Warehouse_Type { get; set; }
        public double Beginning_Quantity { get; set; }
        public double Bought_Quantity { get; set; }
        public double Sold_Quantity { get; set; }
        public double Other_Quantity { get; set; }
        public double System_Quantity { get; set; }
        public double? Actual_Quantity { get; set; }
        public double? Adjust_Quantity { get; set; }
        public string Note { get; set; }
        public DateTime? Counted_Date { get; set; }
    }
}
