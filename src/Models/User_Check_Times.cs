using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// One staff attendance day: check-in, check-out, minutes and the day's salary.
    /// </summary>
    public class User_Check_Times
    {
        public int Id { get; set; }
        public int? Id_Staff { get; set; }
        public DateTime? Start_Time { get; set; }
        public DateTime? End_Time { get; set; }
        public int? Total_Time { get; set; }
        public int? Plus_Time { get; set; }
        public int? Minus_Time { get; set; }
        public int? Salary_Day { get; set; }
        public DateTime? Created_Date { get; set; }
    }
}
