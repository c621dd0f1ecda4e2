/*
 * Mirrors CardDto's editable card fields as plain settable properties, leaving out Buy_Count.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Request tạo/sửa thẻ
    /// </summary>
    public class CardRequest
    {
        /// <summary>
        /// Nullable, so a request can carry no Id, unlike CardDto.
        /// </summary>
        public int? Id { get; set; }
        public string Name_Card { get; set; }
        public int Type_Card { get; set; }
        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }
        public int Total_Money_Card { get; set; }
        public int Class_Money_Card { get; set; }
        public int Real_Price_Card { get; set; }
    }
}
