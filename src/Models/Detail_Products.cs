/*
 * Plain property bag for a product quantity entry, tagged with its category, creation time and the
 * staff member's id and name.
 */
using System;

namespace Lorrovan.Models
{
    public class Detail_Products
    {
        public int Id { get; set; }
        public int Id_Product { get; set; }
        public int Category_Id { get; set; } 
        public int Product_Quantity { get; set; }
        public DateTime Created_Date { get; set; }

        public int Id_Staff { get; set; }
        public string Name_Staff { get; set; }
    }
}
