/*
 * Deletes the store's business records after a permission check and a confirmation. The user is
 * looked up by the login view model's Id_Login, then that user's role, and module 8 must appear in
 * the role's Module_Access before the Yes/No prompt. On Yes, the removals are saved together, the
 * count is reported through NotificationEvents, and the user is told to reopen the revenue view.
 */
using Lorrovan.Models;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using Google.Apis.Auth;
using Newtonsoft.Json;
using TextBox = System.Windows.Controls.TextBox;
using System.Linq.Expressions;
using System.Runtime.Remoting.Contexts;
using System.Management;
using OfficeOpenXml.Table;
namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
        private void DeleteInvoices()
        {
            LoginWindow loginWindow= new LoginWindow();
            LoginWindowViewModels parameters =loginWindow.DataContext as LoginWindowViewModels;
            var Id_Staff = parameters.Id_Login;
            // SingleOrDefault yields null when no user matches, which skips everything silently.
            var Current_User = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();
            if (Current_User != null)
            {
                var Current_Role = DataProvider.Ins.Data.UserRoles.Where(c => c.Id == Current_User.Role).SingleOrDefault();
                // Whole numbers are compared, so "2,8,10" splits to 2, 8 and 10 and passes, while
                // "18" or "28" does not.
                if (Current_Role != null)
                {
                    // Access needs module 8 among the numbers of the role's Module_Access.
                    if (System.Text.RegularExpressions.Regex.Split(Current_Role.Module_Access, @"\D+").Contains("8"))
                    {
                        MessageBoxResult result = MessageBox.Show("Xóa Là Xóa Tất Cả Dữ Liệu Kinh Doanh Của Cửa Hàng\n Chúng Tôi Cũng Không Thể Lấy Lại Được !", "Chú Ý !!!!",
    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error);
                        if (result == System.Windows.MessageBoxResult.Yes)
                        {
                            // Counted before removal, since this number is what the notification
                            // reports.
                            var Count = DataProvider.Ins.Data.Accumulates.Count();
                            DataProvider.Ins.Data.Accumulates.RemoveRange(DataProvider.Ins.Data.Accumulates);
                            // Only game orders that have both ended and been paid are removed, so
                            // open sessions stay.
                            DataProvider.Ins.Data.Game_Orders.RemoveRange(DataProvider.Ins.Data.Game_Orders.Where(c => c.End_Time != null && c.Paid_Date != null));
                            // Unpaid output orders stay, while every input order and checkout
                            // record below goes.
                            DataProvider.Ins.Data.Ouput_Orders.RemoveRange(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Paid_Date != null));
                            DataProvider.Ins.Data.Input_Orders.RemoveRange(DataProvider.Ins.Data.Input_Orders);
                            DataProvider.Ins.Data.CheckOut_Historys.RemoveRange(DataProvider.Ins.Data.CheckOut_Historys);
                            // This command runs against the database at once, ahead of the
                            // removals that SaveChanges sends.
                            DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ALTER COLUMN [Id] IDENTITY (1,1)");
                            DataProvider.Ins.Data.SaveChanges();

                            // The count covers accumulates only.
                            NotificationEvents.InvoicesBulkDeleted(Count, Current_User.Real_Name, true);

                            MessageBox.Show("Xóa Thành Công ! \n Vào Lại DOANH THU Để Làm Mới Dữ Liệu !");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Bạn Chưa Có Quyền Xóa HĐ, Doanh Thu");
                    }
                }
            }
        }

    }
}
