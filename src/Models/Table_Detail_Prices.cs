using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// Time-of-day price band of a table or table type; Apply_Days lists the days it applies on.
    /// </summary>
    public class Table_Detail_Prices
    {
        public int Id { get; set; }
        public int Id_Table { get; set; }
        public DateTime Start_Time { get; set; }
        public DateTime End_Time { get; set; }
        public int Price { get; set; }
        public string Apply_Days { get; set; }
        public string Table_Type_Name { get; set; }
        public int? Club_Id { get; set; }
        public int? Id_Card { get; set; }
    }
}
