/*
 * Holder for a server account reply: integer status, error message, integer account_active, and
 * reg_start, reg_end, device_id and time_server as strings.
 */
namespace Lorrovan.Models
{
    class Cus_Server_Account
    {
        public int status { get; set; }
        public string error_msg { get; set; }
        public int account_active { get; set; }
        public string reg_start { get; set; }
        public string reg_end { get; set; }

        public string device_id { get; set; }
        public string time_server { get; set; }
    }
}
