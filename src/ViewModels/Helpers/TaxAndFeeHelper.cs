namespace Lorrovan.ViewModels.Helpers
{
    /// <summary>
    /// Cấu hình Tax và Service Fee
    /// </summary>
    public class TaxAndFeeConfig
    {
        /// <summary>
        /// Tax cho dịch vụ (giờ chơi)
        /// </summary>
        public int TaxGamePercent { get; set; }

        /// <summary>
        /// Tax cho hàng hóa (sản phẩm)
        /// </summary>
        public int TaxProductPercent { get; set; }


        /// <summary>
        /// Phí dịch vụ cho giờ chơi
        /// </summary>
        public int ServiceFeeGamePercent { get; set; }

        /// <summary>
        /// Phí dịch vụ cho sản phẩm (Service fee)
        /// </summary>
        public int ServiceFeeProductPercent { get; set; }
    }

    /// <summary>
    /// Kết quả tính Tax và Service Fee
    /// </summary>
    public class TaxAndFeeResult
    {
        /// <summary>
        /// Phí dịch vụ cho giờ chơi
        /// </summary>
        public int ServiceFeeGame { get; set; }

        /// <summary>
        /// Phí dịch vụ cho sản phẩm
        /// </summary>
        public int ServiceFeeProduct { get; set; }

        /// <summary>
        /// Tổng phí dịch vụ
        /// </summary>
        public int TotalServiceFee { get; set; }

        /// <summary>
        /// Filled with the game service fee by CalculateTaxAndServiceFee, not with the game
        /// surcharge.
        /// </summary>
        public int Total_Up_Price_Game { get; set; }
        /// <summary>
        /// Filled with the product service fee, not with the product surcharge.
        /// </summary>
        public int Total_Up_Price_Product { get; set; }

        /// <summary>
        /// Tax cho giờ chơi
        /// </summary>
        public int TaxGame { get; set; }

        /// <summary>
        /// Tax cho sản phẩm
        /// </summary>
        public int TaxProduct { get; set; }

        /// <summary>
        /// Tổng tax
        /// </summary>
        public int TotalTax { get; set; }

        /// <summary>
        /// Thu giá cao giờ chơi (cộng thêm)
        /// </summary>
        public int UpPriceGame { get; set; }

        /// <summary>
        /// Thu giá cao sản phẩm (cộng thêm)
        /// </summary>
        public int UpPriceProduct { get; set; }

        /// <summary>
        /// Tổng thu giá cao (cộng thêm)
        /// </summary>
        public int TotalSurcharge { get { return UpPriceGame + UpPriceProduct + TotalServiceFee; } }

        /// <summary>
        /// Phần tiền giờ chơi chịu thuế
        /// </summary>
        public int GameTaxable { get; set; }

        /// <summary>
        /// Per-product-line breakdown of product VAT (engine result).
        /// </summary>
        public System.Collections.Generic.List<BillLineResult> ProductLines { get; set; }
            = new System.Collections.Generic.List<BillLineResult>();
    }
}
