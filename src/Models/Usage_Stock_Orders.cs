using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Ingredient quantity used from stock.
    /// </summary>
    public class Usage_Stock_Orders
    {
        public int Id { get; set; }
        public int? Id_Ingredient { get; set; }
        public double? Ingredient_Quantity { get; set; }
        public DateTime? Created_Date { get; set; }
    }
}
