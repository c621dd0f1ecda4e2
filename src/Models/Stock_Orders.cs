using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Ingredient quantity put into stock.
    /// </summary>
    public class Stock_Orders
    {
        public int Id { get; set; }
        public int? Id_Ingredient { get; set; }
        public double? Ingredient_Quantity { get; set; }
        public DateTime? Created_Date { get; set; }
    }
}
