/*
 * Game order list row: the Game_Orders record with customer and staff names, a row number and a
 * nullable product total.
 */
namespace Lorrovan.Models
{
    public class Cus_Game_Orders
    {
        public int Stt { get; set; }
        public string Customer_Name { get; set; }
        public string Staff_Name { get; set; }
        public Game_Orders Game_Order { get; set; }
        public int? Total_Price_Product { get; set; }
    }
}
