/*
 * Holds eight integer money totals as plain settable properties, with no calculation or validation
 * of its own.
 */
namespace Lorrovan.ViewModels
{
    class Infomation_CheckOut_Money
    {
        /// <summary>
        /// Each total is zero until a caller sets it.
        /// </summary>
        public int Total_Card_Money { set; get; }
        public int Total_Cash_Money { set; get; }
        public int Total_Game_Money { set; get; }
        public int Total_Product_Money { set; get; }
        public int Total_Discount_Game_Money { set; get; }
        public int Total_Discount_Product_Money { set; get; }
        public int Total_Use_Accumulate_Money { set; get; }
        public int Total_Money_From_Accumulate_Money { set; get; }
    }
}
