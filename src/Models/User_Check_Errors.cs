/*
 * Plain entity for one fault or bonus given to a staff member, with the staff, reason and manager
 * names kept as text beside their Ids, plus an amount, a note, a kind and a date.
 */
using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// A fault or bonus recorded against a staff member.
    /// </summary>
    public class User_Check_Errors
    {
        public int Id { get; set; }
        public int? Id_Staff { get; set; }
        public string Staff_Name { get; set; }
        public int? Id_Error { get; set; }
        public string Error_Name { get; set; }
        public int? Error_Price { get; set; }
        public string Error_Note { get; set; }
        public int? Id_Manager { get; set; }
        public string Admin_Name { get; set; }
        public byte? Type { get; set; }
        public DateTime? Created_Date { get; set; }
    }
}
