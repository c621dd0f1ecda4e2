using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// End of one table's span of a moved game, with its per-minute and fixed price.
    /// </summary>
    public class Game_Transfer_History
    {
        public int Id { get; set; }
        public int? Id_Orders { get; set; }
        public int? Id_Table { get; set; }
        public DateTime Created_Date { get; set; }
        public int? Cost_Hour { get; set; }
        public int? Cost_Time { get; set; }
    }
}
