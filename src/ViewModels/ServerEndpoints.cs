using System.Net;

namespace Lorrovan.ViewModels
{
    // =============================================================
    // SERVER ENDPOINTS — nguồn DUY NHẤT của mọi URL server trong app.
    // =============================================================
    // KHÔNG hardcode IP/domain ở bất kỳ đâu khác. Đổi server chỉ sửa VendorServerUrl (App.config)
    // (1 điểm) thay vì tìm thả ga trong hàng chục file.
    //
    // Socket.IO + REST API: socket.cuehall.example
    // =============================================================
    public static class ServerEndpoints
    {
        // BASE_URL cho Socket.IO + REST API (appSettings "VendorServerUrl" trong App.config; mặc định địa chỉ thật)
        public static readonly string BaseUrl = System.Configuration.ConfigurationManager.AppSettings["VendorServerUrl"] ?? "https://socket.cuehall.example";

        /// <summary>
        /// Runs once, before the first member of this class is used, so TLS 1.2 is only switched on
        /// after some code touches ServerEndpoints. The OR keeps any protocols that are already
        /// enabled.
        /// </summary>
        static ServerEndpoints()
        {
            // Mặc định .NET Framework có thể dùng TLS 1.0 → "Received an unexpected EOF".
            // Bắt buộc bật TLS 1.2 cho mọi HttpWebRequest / WebClient trong app.
            ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls12;
        }

        // Socket.IO + REST API (= https://socket.cuehall.example)
        public static string SocketUrl => BaseUrl;

        // 1 endpoint bất kỳ → https://socket.cuehall.example/api/<name>
        public static string Api(string name) => BaseUrl + "/api/" + name;

        // 1 endpoint FTP (radio/update/...) → https://socket.cuehall.example/ftp/<path>
        public static string Ftp(string path) => BaseUrl + "/ftp/" + path;
    }
}
