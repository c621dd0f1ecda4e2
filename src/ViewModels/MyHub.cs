using Lorrovan.Models;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Owin.Cors;
using Owin;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lorrovan.ViewModels 
{
    /// <summary>
    /// OWIN startup used by WebApp.Start&lt;Startup&gt;. It allows cross-origin calls from any
    /// origin, turns off SignalR keep-alive messages by setting KeepAlive to null, and maps the
    /// hubs. Any failure here is swallowed.
    /// </summary>
    public class Startup
    {
        // Hàm khởi động và cấu hình

        public static void Configuration(IAppBuilder app)
        {
            try
            {
                app.UseCors(CorsOptions.AllowAll);
                GlobalHost.Configuration.KeepAlive = null;

                app.MapSignalR();
                Console.WriteLine("SignalR Đã Chạy.....");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Hub on the local host. Every method replies to clients through the ChangeMessage client
    /// event.
    /// </summary>
    public class MyHub : Hub
    {
        // Hàm phát sự kiện server kết nối
        public override Task OnConnected()
        {
            // Read from the connection query string; it is null when the client sends no
            // user_name.
            var user_name = Context.QueryString["user_name"];
            Console.WriteLine("Có thằng " + user_name + " kết nối !");
            return base.OnConnected();
        }
        public static IHubProxy ConnectToHub(HubConnection connection, string hubName)
        {
            return connection.CreateHubProxy(hubName);
        }

        // Hàm dùng để cập nhật lại tin nhắn trong cả hệ thống
        public void AddMessage(string name, string message)

        {
            // Phát sự kiện
            
            Console.WriteLine("Hub AddMessage"+ message);
            // Every client receives the same fixed text. The name and message arguments are only
            // written to the console.
            Clients.All.ChangeMessage("Tôi là s");
        }

        // Hàm kiểm tra nếu đúng user name và password thì cho user đăng nhập vào hệ thống
        public void LoginApp(string UserName, string Password)
        {
            
            using (var entries = new BilliardsDatabaseEntities())
            {
                // Matches either the account or the phone number. SingleOrDefault throws if more
                // than one user matches.
                User User = entries.Users.Where(x => (x.Account == UserName || x.Number_Phone == UserName)  && x.Password == Password).SingleOrDefault();
                if(User != null)
                {
                    // Phát sự kiện đăng nhập thành công
                    Clients.Caller.ChangeMessage(User);
                }
                else
                {
                    // Phát sự kiện đăng nhập thất bại
                    Clients.Caller.ChangeMessage("Sai Tên Đăng Nhập / Mật Khẩu !");
                }
                
            }
            
        }

        // Hàm gửi username, session ID và tin nhắn qua tablet
        public void Send(string name,string sessionUniqueId, string message ,string info)
        {
            // Broadcasts to every connected client, including the caller.
            Clients.All.ChangeMessage(name, sessionUniqueId, message, info);
        }
    }
}
