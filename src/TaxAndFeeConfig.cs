// The same two classes stand, fuller, in ViewModels/Helpers/TaxAndFeeHelper.cs, which every caller
// uses; this copy shadowed them for code in the Lorrovan.* namespaces, so it stays out of the build.
#if DUPLICATE_MEMBER
namespace Lorrovan
{
    /// <summary>
    /// Cấu hình thuế và phí
    /// </summary>
    public class TaxAndFeeConfig
    {
        /// <summary>
        /// Percentages are whole numbers, so a rate like 10 means ten percent and fractional rates
        /// cannot be stored here.
        /// </summary>
        public int TaxGamePercent { get; set; }
        public int TaxProductPercent { get; set; }
        public int ServiceFeeGamePercent { get; set; }
        public int ServiceFeeProductPercent { get; set; }
    }

    /// <summary>
    /// Kết quả tính toán thuế và phí
    /// </summary>
    public class TaxAndFeeResult
    {
        /// <summary>
        /// All amounts are int, so any fractional result has already been rounded or truncated
        /// before it lands here.
        /// </summary>
        public int ServiceFeeGame { get; set; }
        public int ServiceFeeProduct { get; set; }
        public int TotalServiceFee { get; set; }
        public int Total_Up_Price_Game { get; set; }
        public int Total_Up_Price_Product { get; set; }
        public int TaxGame { get; set; }
        public int TaxProduct { get; set; }
        public int TotalTax { get; set; }
    }
}
#endif
