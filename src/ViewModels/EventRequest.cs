/*
 * Carries the event fields for creating or editing an event, shaped like EventDto but with a
 * nullable Id.
 */
using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Request tạo/sửa sự kiện
    /// </summary>
    public class EventRequest
    {
        public int? Id { get; set; }
        public string Event_Name { get; set; }
        public int Event_Type { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Discount_Game { get; set; }
        public int? Discount_Product { get; set; }
        /// <summary>
        /// A bool here, while EventDto holds Is_Special as an int.
        /// </summary>
        public bool Is_Special { get; set; }
        public List<int> Category_Ids { get; set; }
    }
}
