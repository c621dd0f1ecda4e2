/*
 * Plain record with name, API URL, S_MST, account and password strings, dates, a staff key, a note
 * and an active flag. It does not inherit BaseViewModels, so nothing reports changes.
 */
using System;

namespace Lorrovan.Models
{
    public class Supplier_VAT
    {
        public int Id { get; set; }
        public string S_Name { get; set; }
        public string S_API_URL { get; set; }
        public string S_MST { get; set; }
        public string S_Account { get; set; }
        public string S_Password { get; set; }
        public DateTime Created_Date { get; set; }
        public DateTime Updated_Date { get; set; }
        public int? Id_Staff { get; set; }
        public string Note { get; set; }
        public int? Active { get; set; }
    }
}
