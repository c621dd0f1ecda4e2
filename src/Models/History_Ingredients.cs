/*
 * Plain property bag recording how much of one ingredient an output order used for a product, with
 * creation and update times, the staff id, and display names for staff, product and ingredient.
 */
using System;

namespace Lorrovan.Models
{
    public class History_Ingredients
    {
        public int Id { get; set; }

        public int Id_OutputOrders { get; set; }

        public int Id_Product { get; set; }

        public int Id_Ingredient { get; set; }
        public Double Use_Quantiry { get; set; }

        public DateTime Created_Date { get; set; }

        public DateTime Updated_Date { get; set; }
        public int Id_Staff { get; set; }
        public string Name_Staff { get; set; }
        public string Name_Product { get; set; }
        public string Name_Ingredient { get; set; }
    }
}
