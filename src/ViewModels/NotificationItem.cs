using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    /// <summary>Một thông báo cần gửi.</summary>
    public class NotificationItem
    {
        public string Category { get; set; }
        public byte Level { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Staff { get; set; }
        public int? Page { get; set; }
        public Dictionary<string, object> Extra { get; set; }
        /// <summary>
        /// Notifications with the same key count as duplicates; how that is checked is not shown
        /// here.
        /// </summary>
        public string DedupeKey { get; set; }
    }
}
