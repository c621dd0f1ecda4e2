/*
 * Describes one price band for a table, with its times and apply days kept as strings.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Khung giờ giá bàn — price_band
    /// </summary>
    public class PriceBandDto
    {
        public int Id { get; set; }
        public int Id_Table { get; set; }
        public string Table_Type_Name { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        /// <summary>
        /// Price is a plain int with no range check.
        /// </summary>
        public int Price { get; set; }
        public string Apply_Days { get; set; }
    }
}
