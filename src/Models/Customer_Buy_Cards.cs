/*
 * Record of one customer's card purchase with customer, card and staff ids, buy, expiry, created
 * and updated dates, card type and money totals. Only Id, Id_Customer and Id_Card are
 * non-nullable, and no property notifies. Current_Money_Card is stored as given, not computed from
 * the other totals.
 */
using System;

namespace Lorrovan.Models
{
    public class Customer_Buy_Cards
    {
        public int Id { get; set; }
        public int Id_Customer { get; set; }
        public int Id_Card { get; set; }
        public DateTime? Buy_Date { get; set; }
        public DateTime? Exp_Date { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Updated_Date { get; set; }
        public int? Id_Staff { get; set; }
        public int? Type_Card { get; set; }
        public int? Total_Card_Money { get; set; }
        public int? Total_Use_Money_Card { get; set; }
        public int? Current_Money_Card { get; set; }
        public int? Total_Payment_Card { get; set; }
    }
}
