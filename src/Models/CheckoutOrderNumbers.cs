/*
 * One row of an order list built from billing figures. ApplyRevenueFigures turns nullable totals,
 * taxes, surcharges and discounts into the plain ints this class stores, treating null as 0. Its
 * money properties are auto-properties, so although the class derives from BaseViewModels,
 * changing them raises no property change.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class CheckoutOrderNumbers:BaseViewModels
    {
        public int Id_No { get; set; }
        private int _Game_Money;
        private int _Id_No;
        private int _Product_Money;
        private int _Total_Money;
        private int _Discount_Game;
        private int _Discount_Product;
        private int _A_Plus;
        private int _A_Minus;
        private int _A_Current;
        private string _Table_Name;
        private string _Customer_Name;
        private string _Staff_Name;
        public int Stt { get; set; }
        public Nullable<DateTime> Created_Date { get; set; }
        public string Table_Name { get ; set; }
        public string Customer_Name { get; set; }
        public int Game_Money { get; set; }
        public int Product_Money { get; set; }
        public int Total_Money { get; set; }
        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }
        public int A_Plus { get; set; }
        public int A_Minus { get; set; }
        public int A_Current { get; set; }
        public string Staff_Name { get; set; }
        public bool Type_Paid { get; set; }
        public string Event_Name { get; set; }
        public string Voucher_Code { get; set; }
        public string Note { get; set; }
        public Nullable<int> Customer_Status { get; set; }
        public int Total_Price { get; set; }
        public int Up_Price_Game { get; set; }

        public int Up_Price_Product { get; set; }

        public int Tax_Game { get; set; }
        public int Tax_Product { get; set; }
        /// <summary>
        /// Taxes and surcharges are stored first because the money sums below read the stored,
        /// null-free values. For example, totalGame 100000, taxGame 10000 and upPriceGame null give
        /// Tax_Game 10000, Up_Price_Game 0 and Game_Money 110000.
        /// </summary>
        public void ApplyRevenueFigures(
            Nullable<int> totalGame, Nullable<int> totalProduct,
            Nullable<int> taxGame, Nullable<int> taxProduct,
            Nullable<int> upPriceGame, Nullable<int> upPriceProduct,
            Nullable<int> discount, Nullable<int> discountProduct,
            Nullable<int> aMinus)
        {
            Tax_Game = taxGame ?? 0;
            Tax_Product = taxProduct ?? 0;
            Up_Price_Game = upPriceGame ?? 0;
            Up_Price_Product = upPriceProduct ?? 0;
            // A null total leaves Game_Money or Product_Money at whatever it held before, while
            // the tax and surcharge fields are still overwritten.
            if (totalGame.HasValue)
                Game_Money = totalGame.Value + Tax_Game + Up_Price_Game;
            if (totalProduct.HasValue)
                Product_Money = totalProduct.Value + Tax_Product + Up_Price_Product;
            // The A_Minus amount is counted as part of the game discount. Discount 5000 and aMinus
            // 2000 give Discount_Game 7000, and both null give 0. Total_Money, A_Plus and
            // A_Current are not touched here.
            Discount_Game = (discount ?? 0) + (aMinus ?? 0);
            Discount_Product = discountProduct ?? 0;
        }
    }
}
