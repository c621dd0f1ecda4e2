/*
 * Describes one event with its dates, optional discounts and category ids as plain settable
 * properties.
 */
using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Sự kiện khuyến mãi — event
    /// </summary>
    public class EventDto
    {
        public int Id { get; set; }
        public string Event_Name { get; set; }
        public int Event_Type { get; set; }
        /// <summary>
        /// The dates are strings, so no date format or Start-before-End order is enforced here.
        /// </summary>
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Discount_Game { get; set; }
        public int? Discount_Product { get; set; }
        public int Is_Special { get; set; }
        public List<int> Category_Ids { get; set; }
    }
}
