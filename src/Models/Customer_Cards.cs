/*
 * Card definition with a name, game and product discount values, type, money and class amounts, a
 * real price, and created and updated dates. Every value-type field except Id is nullable.
 */
using System;

namespace Lorrovan.Models
{
    public class Customer_Cards
    {
        public int Id { get; set; }
        public string Name_Card { get; set; }
        public int? Discount_Game { get; set; }
        public int? Discount_Product { get; set; }
        public int? Type_Card { get; set; }
        public int? Total_Money_Card { get; set; }
        public int? Class_Money_Card { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Updated_Date { get; set; }
        public int? Real_Price_Card { get; set; }
    }
}
