/*
 * Output order list row holding the Ouput_Orders record, customer name, Staff_Call_Name,
 * Staff_Name_Paid, table name, a status string and a row number.
 */
namespace Lorrovan.Models
{
    public class Cus_Ouput_Orders
    {
        public int Stt { get; set; }
        public string Customer_Name { get; set; }
        public string Staff_Call_Name { get; set; }
        public Ouput_Orders Output_Order { get; set; }
        public string Staff_Name_Paid { get; set; }
        public string Status { get; set; }
        public string Table_Name { get; set; }

    }
}
