/*
 * Holds one card's stored values as plain settable properties with no validation, so any integer,
 * including a negative one, passes through unchanged.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Thẻ thành viên — card
    /// </summary>
    public class CardDto
    {
        public int Id { get; set; }
        public string Name_Card { get; set; }
        public int Type_Card { get; set; }
        public int Discount_Game { get; set; }
        public int Discount_Product { get; set; }
        public int Total_Money_Card { get; set; }
        public int Class_Money_Card { get; set; }
        public int Real_Price_Card { get; set; }
        /// <summary>
        /// Buy_Count has no counterpart in CardRequest.
        /// </summary>
        public int Buy_Count { get; set; }
    }
}
