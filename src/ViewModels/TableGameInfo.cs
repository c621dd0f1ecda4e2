/*
 * Plain row holding Stt, a table name and its total hours.
 */
namespace Lorrovan.ViewModels
{
    public class TableGameInfo
    {
        public int Stt { get; set; }
        public string Vn_Table_Name { get; set; }
        public double TotalHours { get; set; }
    }
}
