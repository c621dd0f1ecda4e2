/*
 * Plain record of a returned product with product and category keys, name, reason, quantity,
 * current quantity, staff, table and dates. It does not inherit BaseViewModels, so none of its
 * setters issue change notices.
 */
using System;

namespace Lorrovan.Models
{
    public class Return_Products
    {
        public int Id { get; set; }
        public int? Id_Product { get; set; }
        public string Name_Product { get; set; }
        public int? Id_Category { get; set; }
        public string Reason_Product { get; set; }
        public int? Quantity_Product { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Edited_Date { get; set; }
        public int? Id_Staff { get; set; }
        public string Name_Staff { get; set; }
        public int? Id_Table { get; set; }
        public int? Current_Quantity { get; set; }
    }
}
