using System;

namespace Lorrovan.Models
{
    /// <summary>
    /// The order an Informations_* row belongs to (stored in the row's This_Order_* columns).
    /// </summary>
    public class Information_Order
    {
        public int Id { get; set; }
        public DateTime? DateCreate { get; set; }
        public int? This_TableId { get; set; }
        public int? PaidStaffId { get; set; }
        public int? StatusId { get; set; }
    }
}
