/*
 * Plain header of a stock count sheet with status, period, staff and application details.
 * Total_Items, Total_Short and Total_Over are stored ints that nothing here recomputes from
 * Stocktake_Details rows. Applied_Date stays null until it is set.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Stocktake_Sheets
    {
        public int Id { get; set; }
        public string Sheet_Code { get; set; }
        public byte Status { get; set; }
        public DateTime Period_Start { get; set; }
        public DateTime Period_End { get; set; }
        public int Id_Staff { get; set; }
        public string Staff_Name { get; set; }
        public DateTime Created_Date { get; set; }
        public DateTime? Applied_Date { get; set; }
        public string Applied_Staff_Name { get; set; }
        public string Note { get; set; }
        public int Total_Items { get; set; }
        public int Total_Short { get; set; }
        public int Total_Over { get; set; }
    }
}
