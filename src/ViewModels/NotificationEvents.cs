/*
 * Builds Vietnamese notification items for manager and accountant actions and hands each one to
 * NotificationService.Publish. The helpers turn raw values into body text: TableName looks up a
 * table's display name, Money formats amounts, and Tail appends the acting staff name. Each of the
 * six event methods wraps its work in try/catch and only writes errors to the console, so a failed
 * lookup or publish does not propagate to the caller. CurrentStaff and AppStaff give callers a
 * staff name to pass in, taken from the desktop login or from the per-thread app user.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Tạo thông báo website cho các hành động cấp Quản lí/Kế toán:
    /// đổi giá, xóa/thanh toán lại hóa đơn, chuyển bàn, khách tự order...
    /// Đều tự bắt lỗi bên trong: không để thông báo làm sập nghiệp vụ chính.
    /// </summary>
    internal static class NotificationEvents
    {
        /// <summary>
        /// Tài khoản nhân viên đang thao tác qua app (đã bỏ "-app-flutter"), riêng cho từng luồng.
        /// </summary>
        [ThreadStatic]
        public static string AppUser;

        /// <summary>
        /// Returns the desktop login's staff name, or "" when there is no application, no matching
        /// view model or any exception. The read runs directly when there is no dispatcher or the
        /// caller already has access to it. Otherwise it is marshalled to the UI thread with a
        /// blocking Dispatcher.Invoke.
        /// </summary>
        public static string CurrentStaff()
        {
            // Đọc thông tin đăng nhập trên luồng giao diện.
            Func<string> read = () =>
            {
                // Reads the shared login view model (App.xaml's Login_ViewModel); only a
                // LoginWindowViewModels yields a name, anything else gives "".
                switch (Application.Current?.Resources["Login_ViewModel"])
                {
                    case LoginWindowViewModels login:
                        // When Id_Sale is set, Name_Sale is used; otherwise Name_Login is used. A
                        // null name in either case becomes "".
                        return (login.Id_Sale.HasValue ? login.Name_Sale : login.Name_Login) ?? "";
                    default:
                        return "";
                }
            };
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess()) return read();
                return dispatcher.Invoke(read);
            }
            catch { return ""; }
        }

        /// <summary>
        /// A null id gives plain "Bàn". A missing row, a null name or a database error gives "Bàn "
        /// plus the id, so id 5 gives "Bàn 5". Each call opens and disposes its own context, so
        /// TableTransferred makes two separate lookups.
        /// </summary>
        private static string TableName(int? id)
        {
            if (id == null) return "Bàn";
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    return db.Tables.Where(t => t.Id == id.Value).Select(t => t.Vn_Table_Name).FirstOrDefault()
                        ?? "Bàn " + id.Value;
                }
            }
            catch { return "Bàn " + id.Value; }
        }

        private static string Money(long? v)
        {
            // Null counts as 0. N0 with the invariant culture groups thousands with commas and
            // drops decimals, so 1500000 gives "1,500,000đ".
            return (v ?? 0).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "đ";
        }

        private static string Tail(string staff)
        {
            // Blank or null staff adds nothing, so bodies never end in a bare " Bởi ".
            return string.IsNullOrWhiteSpace(staff) ? "" : " Bởi " + staff;
        }

        /// <summary>
        /// Nhân viên đứng sau hành động app Flutter (đã bỏ "-app-flutter"),
        /// hoặc "app Flutter" nếu chưa có tên.
        /// </summary>
        public static string AppStaff()
        {
            // AppUser is thread-static, so only a value set on the calling thread counts. Unset or
            // blank gives "app Flutter", and "abc" gives "abc (app)".
            return string.IsNullOrWhiteSpace(AppUser) ? "app Flutter" : AppUser + " (app)";
        }
        // ---------------- MENU BÀN ----------------

        public static void CustomerSelfOrder(int tableId, string tableName, int itemCount, string itemsSummary, string note)
        {
            try
            {
                // Blank summary or note segments are skipped. For example, "Bàn 3" with 2 items,
                // summary "Trà" and no note gives "Bàn 3 (khách tự order): 2 món - Trà".
                string body = $"{tableName} (khách tự order): {itemCount} món";
                if (!string.IsNullOrWhiteSpace(itemsSummary)) body += " - " + itemsSummary;
                if (!string.IsNullOrWhiteSpace(note)) body += " - Ghi chú: " + note;
                // Unlike the other events, Staff is left unset. DedupeKey depends only on the
                // table id (e.g. "order:7"), so every self-order from one table carries the same
                // key.
                NotificationService.Publish(new NotificationItem
                {
                    Category = "customer_order",
                    Level = 1,
                    Title = "🧾 Khách Tự Order",
                    Body = body,
                    Page = 0,
                    Extra = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["tableId"] = tableId,
                        ["tableName"] = tableName ?? "",
                        ["productCount"] = itemCount
                    },
                    DedupeKey = "order:" + tableId
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] CustomerSelfOrder: " + e.Message); }
        }

        // ---------------- HÓA ĐƠN (trang 50) ----------------
        public static void InvoiceDeleted(Accumulate a, string staff)
        {
            try
            {
                if (a == null) return;
                // A null invoice returns before this point and publishes nothing. A sample body is
                // "Bàn 2 - HĐ #41 (250,000đ) đã bị xóa Bởi abc". Extra stores the total with null
                // as 0.
                NotificationService.Publish(new NotificationItem
                {
                    Category = "invoice_deleted",
                    Level = 2,
                    Title = "🗑️ Xóa Hóa Đơn",
                    Body = $"{TableName(a.Id_Table)} - HĐ #{a.Id} ({Money(a.Total_Price)}) đã bị xóa{Tail(staff)}",
                    Staff = staff,
                    Page = 50,
                    Extra = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["invoiceId"] = a.Id,
                        ["totalMoney"] = a.Total_Price ?? 0
                    }
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] InvoiceDeleted: " + e.Message); }
        }

        public static void InvoiceReopened(Accumulate a, string staff)
        {
            try
            {
                if (a == null) return;
                // Same shape as InvoiceDeleted, but with its own category, title and reopen
                // wording.
                NotificationService.Publish(new NotificationItem
                {
                    Category = "invoice_reopened",
                    Level = 2,
                    Title = "♻️ Thanh Toán Lại Hóa Đơn",
                    Body = $"{TableName(a.Id_Table)} - HĐ #{a.Id} ({Money(a.Total_Price)}) được mở lại để thanh toán lại{Tail(staff)}",
                    Staff = staff,
                    Page = 50,
                    Extra = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["invoiceId"] = a.Id,
                        ["totalMoney"] = a.Total_Price ?? 0
                    }
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] InvoiceReopened: " + e.Message); }
        }

        public static void InvoicesBulkDeleted(int count, string staff, bool all)
        {
            try
            {
                // The all flag picks both the category and the title. The count uses N0 under the
                // thread's current culture, not the invariant culture that Money uses, and no
                // Extra is attached.
                NotificationService.Publish(new NotificationItem
                {
                    Category = all ? "invoice_delete_all" : "invoice_delete_filter",
                    Level = 2,
                    Title = all ? "🚨 Xóa Toàn Bộ Dữ Liệu Kinh Doanh" : "🗑️ Xóa Hóa Đơn Hàng Loạt",
                    Body = (all
                        ? $"Đã xóa toàn bộ {count:N0} hóa đơn và dữ liệu kinh doanh"
                        : $"Đã xóa {count:N0} hóa đơn theo bộ lọc") + Tail(staff),
                    Staff = staff,
                    Page = 50
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] InvoicesBulkDeleted: " + e.Message); }
        }

        // ---------------- BÀN (trang 0) ----------------
        public static void TableTransferred(int fromTableId, int toTableId, int games, int products, string staff)
        {
            try
            {
                // games and products appear only as counts, e.g. "Bàn 1 → Bàn 4 (2 giờ chơi, 3
                // món)". Extra keeps both raw ids.
                NotificationService.Publish(new NotificationItem
                {
                    Category = "table_transferred",
                    Level = 1,
                    Title = "🔀 Chuyển Bàn",
                    Body = $"{TableName(fromTableId)} → {TableName(toTableId)} ({games} giờ chơi, {products} món){Tail(staff)}",
                    Staff = staff,
                    Page = 0,
                    Extra = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["fromTableId"] = fromTableId,
                        ["toTableId"] = toTableId
                    }
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] TableTransferred: " + e.Message); }
        }

        // ---------------- SỬA GIÁ ----------------
        public static void PriceChanged(string what, string name, long? oldValue, long? newValue, string staff)
        {
            try
            {
                // Null and 0 compare equal, so going from null to 0 publishes nothing. 20000 →
                // 25000 gives "... 20,000đ → 25,000đ".
                if ((oldValue ?? 0) == (newValue ?? 0)) return;
                NotificationService.Publish(new NotificationItem
                {
                    Category = "price_changed",
                    Level = 2,
                    Title = "💲 Sửa Giá",
                    Body = $"{what} {name}: {Money(oldValue)} → {Money(newValue)}{Tail(staff)}",
                    Staff = staff,
                    Page = 0
                });
            }
            catch (Exception e) { Console.WriteLine("[NotificationEvents] PriceChanged: " + e.Message); }
        }
    }
}
