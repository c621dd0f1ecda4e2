using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        // ==========================================
        // HANDLER: starttable / stoptable
        // Bật / tắt bàn từ điện thoại: chạy đúng lệnh của trang chủ như khi bảng đèn gửi *NNS# / *NNP#
        // ==========================================
        private Task HandleStartTable(Received_Data rs) => HandleStartStopTable(rs, true);

        private Task HandleStopTable(Received_Data rs) => HandleStartStopTable(rs, false);

        private async Task HandleStartStopTable(Received_Data rs, bool start)
        {
            bool ok = false;
            string err = null;
            try
            {
                int idTable = Convert.ToInt32(rs.Id_Table);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var home = HomePageMVVM2025.Instance;
                    // The command finds the table among the home page's cards and does nothing for one it lacks.
                    if (!home.List_Table_Item.Any(t => t.Id == idTable)) { err = "Không tìm thấy bàn"; return; }
                    (start ? home.Click_Start_POS : home.Click_Stop_POS).Execute(new StartStopParameter { Id_Table = idTable });
                });
                ok = err == null;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Console.WriteLine($"[{rs.Prop}] Error: {ex.Message}");
            }
            await SafeEmitAsync("wpf-send-data", new
            {
                My_NickName = _nickname,
                Target_NickName = rs.NickName,
                Room = _room,
                Prop = rs.Prop,
                Id_Table = rs.Id_Table,
                Status = ok,
                Err_Content = err
            });
        }
    }
}
