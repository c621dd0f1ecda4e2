using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Time band of a training card with its game discount.
    /// </summary>
    public class Training_Card_Times
    {
        public int Id { get; set; }
        public int Card_Id { get; set; }
        public DateTime Start_Time { get; set; }
        public DateTime End_Time { get; set; }
        public int Discount_Game { get; set; }
        public int? Emp_Created_Id { get; set; }
        public string Emp_Name { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime? Updated_Date { get; set; }
        public string Apply_Days { get; set; }
    }
}
