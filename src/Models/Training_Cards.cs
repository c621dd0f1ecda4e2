/*
 * Plain entity for a training card: its price, minutes of play, product discount or free product,
 * Active_Card and Max_Card values, and who created and updated it.
 */
using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Training card: minutes of play with a product discount or a free product.
    /// </summary>
    public class Training_Cards
    {
        public int Id { get; set; }
        public string Name_Card { get; set; }
        public int? Price_Card { get; set; }
        public int? Discount_Product { get; set; }
        public int? Free_Product { get; set; }
        public string Free_List_Category_Id { get; set; }
        public int? Free_Product_Id { get; set; }
        public int? Active_Card { get; set; }
        public int? Max_Card { get; set; }
        /// <summary>
        /// Unlike most numbers here, Emp_Created_Id and both dates are not nullable.
        /// </summary>
        public int Emp_Created_Id { get; set; }
        public string Emp_Name { get; set; }
        public DateTime Created_Date { get; set; }
        public DateTime Updated_Date { get; set; }
        public int? Training_Minutes { get; set; }
    }
}
