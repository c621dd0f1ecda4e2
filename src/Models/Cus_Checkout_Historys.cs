/*
 * Pairs a CheckOut_Historys record with a row number for list display.
 */
namespace Lorrovan.Models
{
    public class Cus_Checkout_Historys
    {
        public int Stt { get; set; }
        public CheckOut_Historys CheckOut { get; set; }
    }
}
