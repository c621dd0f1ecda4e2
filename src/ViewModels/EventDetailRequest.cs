using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Request tạo/sửa chi tiết sự kiện
    /// </summary>
    public class EventDetailRequest
    {
        /// <summary>
        /// Nullable, so the same request covers both create and edit.
        /// </summary>
        public int? Id { get; set; }
        public int Id_Event { get; set; }
        public int Quantity_Free { get; set; }
        /// <summary>
        /// May be null or empty and must be handled either way.
        /// </summary>
        public List<int> Category_Ids { get; set; }
    }
}
