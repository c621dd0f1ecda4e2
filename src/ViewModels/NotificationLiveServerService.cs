using Microsoft.Owin.Hosting;
using System;

namespace Lorrovan.ViewModels
{
   public class NotificationLiveServerService
    {
        public IDisposable SignalR { get; set; }
        public void Start()
        {

            // A start failure, such as port 8888 already in use, is only shown as a message, and
            // SignalR stays null.
            try
            {
                //Khởi tạo server ở cổng 8888, lúc cần cập nhật hay đặt mua hàng hóa chỉ cần gọi những hàm này qua Client
                SignalR = WebApp.Start<Startup>("http://localhost:8888");


            }
            catch (Exception ex)
            { 
            System.Windows.MessageBox.Show(ex.Message);
            
            }
        }

        /// <summary>
        /// Requires a successful Start; otherwise SignalR is null and Dispose throws.
        /// </summary>
        public void Stop()
        {
            SignalR.Dispose();
            SignalR = null;
        }

    }
}
