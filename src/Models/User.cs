/*
 * Plain entity for a staff account: sign-in, names and contact details, active flag and role,
 * salary and its type, working hours, and a fingerprint template with its quality.
 */
using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Staff account: sign-in, role, working hours, salary and fingerprint.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string Real_Name { get; set; }
        public string Display_Name { get; set; }
        public string Number_Phone { get; set; }
        public DateTime? Date_Of_Birth { get; set; }
        public string Address { get; set; }
        public byte? Active { get; set; }
        public byte? Role { get; set; }
        public int? Salary { get; set; }
        /// <summary>
        /// Holds the Id of a Type_Salary choice, 1 by month or 2 by hour.
        /// </summary>
        public int? Type_Salary { get; set; }
        public int? Non_Working_Day { get; set; }
        public DateTime? Start_Time { get; set; }
        public DateTime? End_Time { get; set; }
        public DateTime? Created_Date { get; set; }
        /// <summary>
        /// Stored as a raw byte array; this class sets no size or format on it.
        /// </summary>
        public byte[] Fingerprint_Template { get; set; }
        public int? Fingerprint_Quality { get; set; }
    }
}
