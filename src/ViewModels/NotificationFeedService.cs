/*
 * Serves three client requests through one entry point. Handles tells the caller whether a prop
 * name belongs here. Execute parses the JSON payload, strips "-app-flutter" from the account and
 * uses one database context for the whole request. Token unregistering runs before the permission
 * check, so any account can deactivate its own tokens, while settings and the paged notification
 * list need a Director or Accountant permission name. Every outcome, including exceptions, comes
 * back as a StockResult built by Ok or Fail.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// API danh sách thông báo + tùy chọn mức nhận (notification_list / notification_settings /
    /// unregister_device_token) để app Flutter + FCM dùng chung một chuẩn dữ liệu với thông
    /// báo in-app. Xem danh sách và đổi mức nhận giới hạn Giám Đốc hoặc Kế Toán.
    /// </summary>
    internal static class NotificationFeedService
    {
        /// <summary>
        /// Newtonsoft matches these names case-insensitively. Absent fields keep 0 or null, which
        /// Execute reads as no cursor, the default page size and the default level.
        /// </summary>
        class FeedRequest
        {
            public int Before_Id { get; set; }
            public int Limit { get; set; }
            public int? Min_Level { get; set; }
            public string Device_Token { get; set; }
        }

        public static bool Handles(string prop)
        {
            return prop == "notification_list"
                || prop == "notification_settings"
                || prop == "unregister_device_token";
        }

        /// <summary>
        /// webPermission: tên quyền của nhân viên; chỉ Giám Đốc/Kế Toán được xem và đổi mức nhận.
        /// </summary>
        public static StockResult Execute(string prop, string dataJson, string account, string webPermission)
        {
            try
            {
                // Blank data or a JSON null both fall back to an empty request instead of failing.
                var req = string.IsNullOrWhiteSpace(dataJson)
                    ? new FeedRequest()
                    : JsonConvert.DeserializeObject<FeedRequest>(dataJson) ?? new FeedRequest();
                account = (account ?? "").Replace("-app-flutter", "");

                using (var db = new BilliardsDatabaseEntities())
                {
                    if (prop == "unregister_device_token")
                    {
                        // User_Account lấy từ account đã xác thực, không tin dữ liệu client gửi lên
                        if (string.IsNullOrEmpty(req.Device_Token)) return Fail("Thiếu token.");
                        // Only rows matching both the token and the caller's account are
                        // deactivated; they are kept, not deleted. An unknown token still returns
                        // success.
                        foreach (var t in db.Device_Tokens
                            .Where(d => d.Device_Token == req.Device_Token && d.User_Account == account).ToList())
                        {
                            t.Is_Active = false;
                        }
                        db.SaveChanges();
                        return Ok(null);
                    }

                    if (StockMath.PermissionFromName(webPermission) == StockPermission.None)
                        return Fail("Chỉ Giám Đốc hoặc Kế Toán xem được thông báo.");

                    if (prop == "notification_settings")
                    {
                        // Clamps the level to 0..2 with 1 as the default: 5 → 2, -3 → 0, null → 1.
                        // The level is written to every active token of the account. With none,
                        // nothing changes but the level is still echoed back.
                        byte minLevel = (byte)Math.Max(0, Math.Min(2, (req.Min_Level ?? 1)));
                        foreach (var t in db.Device_Tokens
                            .Where(d => d.User_Account == account && d.Is_Active == true).ToList())
                        {
                            t.Min_Level = minLevel;
                        }
                        db.SaveChanges();
                        return Ok(new { min_level = minLevel });
                    }

                    // Page size defaults to 50 for 0 or negative values and is capped at 200. A
                    // Before_Id above 0 acts as a cursor: Before_Id 120 with limit 50 returns up
                    // to 50 ids below 120, highest first.
                    int limit = req.Limit <= 0 ? 50 : Math.Min(req.Limit, 200);
                    var logsQuery = db.Notification_Logs.AsNoTracking().AsQueryable();
                    if (req.Before_Id > 0) logsQuery = logsQuery.Where(n => n.Id < req.Before_Id);

                    var logs = logsQuery.OrderByDescending(n => n.Id).Take(limit).ToList();

                    // The reported level comes from the first active token found. No token or a
                    // null level gives 1, the same default the settings branch uses.
                    byte userMinLevel = db.Device_Tokens
                        .Where(d => d.User_Account == account && d.Is_Active == true)
                        .Select(d => d.Min_Level)
                        .FirstOrDefault() ?? 1;

                    // has_more is true whenever a full page came back, so if exactly limit rows
                    // remained, the next request returns an empty list.
                    return Ok(new
                    {
                        min_level = userMinLevel,
                        items = logs.Select(n => new
                        {
                            id = n.Id,
                            category = n.Category,
                            level = n.Level ?? 0,
                            title = n.Title,
                            body = n.Body,
                            extra_json = n.Data_Json,
                            staff = n.Staff_Name,
                            sent_at = n.Created_Date == null
                                ? null
                                : n.Created_Date.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        }).ToList(),
                        has_more = logs.Count == limit
                    });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[NotificationFeedService] " + prop + " lỗi: " + e.Message);
                // The exception message is returned to the client in Err_Content.
                return Fail("Lỗi xử lý: " + e.Message);
            }
        }

        static StockResult Fail(string message)
        {
            return new StockResult { Status = false, Err_Content = message };
        }

        static StockResult Ok(object data)
        {
            return new StockResult { Status = true, Err_Content = "", Data = data };
        }
    }
}
