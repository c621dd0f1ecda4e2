/*
 * Plain property bag for a device token held against a user account, with device type and name, a
 * permission string, an optional minimum level, timestamps and an active flag.
 */
using System;

namespace Lorrovan.Models
{
    public class Device_Tokens
    {
       
        public int Id { get; set; }
        public string User_Account { get; set; }
        public string Device_Token { get; set; }
        public string Device_Type { get; set; }
        public string Device_Name { get; set; }
        public string Permission { get; set; }
        public byte? Min_Level { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Last_Updated { get; set; }
        public bool? Is_Active { get; set; }
    }
}
