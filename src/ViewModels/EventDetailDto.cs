using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Chi tiết sự kiện — event_detail
    /// </summary>
    public class EventDetailDto
    {
        public int Id { get; set; }
        public int Id_Event { get; set; }
        /// <summary>
        /// Category_Ids is a list, so one detail row can cover several categories.
        /// </summary>
        public int Quantity_Free { get; set; }
        public List<int> Category_Ids { get; set; }
    }
}
