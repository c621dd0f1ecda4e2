// Stand-in for the vendor's licence / sign-in routes (/api/billiards-reg, /api/billiards-login,
// /api/update-device). They ALWAYS refuse: there is no valid subscription here. Login answers as for an
// expired account (reg_end before time_server), so First_Login stores nothing and Check_Expriend shuts
// the program down; registration and device binding answer status 0 with a message.
using System;
using System.Globalization;

namespace VendorServer
{
    public partial class VendorServerStandIn
    {
        partial void AddLicenceRoutes()
        {
            _routes["/api/billiards-reg"] = r => Refusal("Không thể đăng ký: không có gói sử dụng hợp lệ.");
            _routes["/api/update-device"] = r => Refusal("Không thể cập nhật thiết bị: không có gói sử dụng hợp lệ.");
            _routes["/api/billiards-login"] = r =>
            {
                DateTime now = DateTime.Now;
                string ended = now.AddDays(-1).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                return "{\"status\":1,\"error_msg\":\"Tài khoản đã hết hạn sử dụng.\",\"account_active\":0," +
                       "\"reg_start\":\"" + ended + "\",\"reg_end\":\"" + ended + "\",\"device_id\":null," +
                       "\"time_server\":\"" + now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\"}";
            };
        }

        private static string Refusal(string message) =>
            "{\"status\":0,\"error_msg\":\"" + message + "\",\"account_active\":0}";
    }
}
