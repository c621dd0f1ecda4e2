/*
 * Plain entity for a voucher: its code, type, class, owner, campaign, the game, product and hour
 * discounts it grants, what is left of each, its expiry and its dates.
 */
using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Voucher with game, product and hour discounts and what remains of them.
    /// </summary>
    public class Voucher
    {
        public int Id { get; set; }
        public string Voucher_Code { get; set; }
        public int? Voucher_Type { get; set; }
        public int? Voucher_Class { get; set; }
        public int? User_Id { get; set; }
        public int? Discount_Game { get; set; }
        public int? Discount_Product { get; set; }
        public int? Discount_Hours { get; set; }
        /// <summary>
        /// Each Remain_ value pairs with the Discount_ value of the same kind above.
        /// </summary>
        public int? Remain_Discount_Game { get; set; }
        public int? Remain_Discount_Product { get; set; }
        public int? Remain_Discount_Hours { get; set; }
        public DateTime? Voucher_Expried { get; set; }
        public int? Campaign_Id { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Edited_Date { get; set; }
    }
}
