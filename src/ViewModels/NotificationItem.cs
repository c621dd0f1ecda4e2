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

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Mức thông báo (NotificationItem.Level, so với Device_Tokens.Min_Level): 0 thông tin,
    /// 1 cần chú ý (trả món, nhập hàng, khách tự order), 2 cảnh báo (xoá/mở lại hoá đơn, đổi giá).
    /// </summary>
    public static class NotificationLevel
    {
        public const byte Info = 0;
        public const byte Dialog = 1;
        public const byte Warning = 2;
    }

    /// <summary>Sự kiện bàn/món gửi thông báo (SocketManager.SendFirebaseNotification).</summary>
    public enum NotificationType
    {
        TableStarted,
        TableStopped,
        TablePaid,
        ProductOrdered,
        ProductReturned
    }
}
