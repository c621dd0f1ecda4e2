using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// A game moved from one table to another, with the minutes and price at the move.
    /// </summary>
    public class Table_Transfer_History
    {
        public int Id { get; set; }
        public int Id_Game { get; set; }
        public int From_Table { get; set; }
        public int To_Table { get; set; }
        public DateTime Transfer_Time { get; set; }
        public int Minutes_At_Transfer { get; set; }
        public int Price_At_Transfer { get; set; }
        public int From_Table_Type { get; set; }
        public int From_Table_Price { get; set; }
        public DateTime Created_Date { get; set; }
    }
}
