/*
 * Voucher report row holding the Voucher, its type, class and User records, a use count and three
 * integer discount totals for game, product and hours. None of these notify on change.
 */
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.CustomerChildViewModels;

namespace Lorrovan.Models
{
    class Cus_Vouchers
    {
        public int Stt { get; set; }

        public Voucher Voucher_Item { get; set; }

        public Vouchers_Type Voucher_Type_Item { get; set; }

        public Vouchers_Class Voucher_Class_Item { get; set; }

        public User User_Item { get; set; }

        public int Use_Quantity { get; set; }

        public int Total_Discount_Game { get; set; }

        public int Total_Discount_Product { get; set; }

        public int Total_Discount_Hours { get; set; }

    }
}
