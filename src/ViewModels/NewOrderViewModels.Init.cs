/*
 * Builds every command of the revenue screen inside the constructor. The range commands work out a
 * business-day or month window from the club's opening and closing times and the current time.
 * They store it in Start_Date, End_Date and the two time filters, load bills, checkout histories
 * and input orders for it through the Get_* helpers, and publish the totals to bound properties.
 * Count_Days and Count_Month hold the offset from today's day or month, and each kind of command
 * resets the other's offset. Delete_All_Bill, the scroll loader and the Excel exports read that
 * stored range and the current selections when they run. The bill commands take the bill id from
 * the button's Tag and decode the bill's Id_Game text to reach its game and product rows.
 */
using Lorrovan.Models;
using Lorrovan.UserControlBilliards;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting.Lifetime;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Offsets from the current business day and month. The next and previous day commands add
        /// or subtract one from Count_Days and shift the day window by that many days. The month
        /// commands do the same with Count_Month through AddMonths. A day command sets Count_Month
        /// to 0 and a month command sets Count_Days to 0. Today, Current_Months, WindowLoaded and
        /// Order_Filter reset both, so two presses of next after Today show the business day two
        /// days ahead.
        /// </summary>
        public int Count_Days = 0, Count_Month = 0;
        /// <summary>
        /// ToShortDateString formats with the thread's current culture, and parsing the result back
        /// with this culture's date format gives midnight of the same date. The many round trips
        /// below use this to drop the time of day: 4 March 10:30 becomes 4 March 00:00, and the
        /// opening or closing time is then added to it.
        /// </summary>
        System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// The commands created here capture this instance. The range properties, selections and
        /// config they read are the values current when a command executes, not when the
        /// constructor ran.
        /// </summary>
        public NewOrderViewModels()
        {
            Open_KPI = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // The view model taken from the window is not used afterwards; ShowDialog blocks
                // this command until the KPI window is closed.
                OpenKPI f = new OpenKPI();
                OpenKPIViewModels vm = f.DataContext as OpenKPIViewModels;
                f.ShowDialog();
            });

            // Deletes one paid bill together with the games, the game items and the products it
            // lists. CanExecute is false only when no button is passed, because the bill id comes
            // from the button's Tag. All reads and removals go through a context created for this
            // command and disposed when it ends, so nothing here touches DataProvider.Ins.Data.
            Delete_This_Bill = new RelayCommand<Button>((p) => { if (p == null) return false; return true; }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // The staff id is read from the view model of a new LoginWindow that is
                        // never shown. This relies on Id_Login carrying the logged-in id in a
                        // freshly created instance.
                        LoginWindow Acc = new LoginWindow();
                        LoginWindowViewModels VM = Acc.DataContext as LoginWindowViewModels;
                        int? Id_Staff = VM.Id_Login;
                        // SingleOrDefault returns null when no user has this id and throws when
                        // two rows share it. The throw lands in the catch below, which shows the
                        // not-found message.
                        User Current_User = db.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();
                        if (Current_User != null)
                        {
                            // Module_Access is a list of module numbers. Regex.Split on runs of
                            // non-digits turns "1, 8;12" into 1, 8 and 12, so module 8 matches,
                            // while "18" alone gives only 18 and does not. A null Module_Access
                            // makes Regex.Split throw, and the catch below reports it as the
                            // not-found message.
                            UserRole Role1 = db.UserRoles.Where(c => c.Id == Current_User.Role).SingleOrDefault();
                            if (Role1 != null)
                            {
                                // Permission is module 8 among the numbers of Module_Access. With no
                                // matching user or role, the command does nothing and shows no message.
                                if (System.Text.RegularExpressions.Regex.Split(Role1.Module_Access, @"\D+").Contains("8") == true)
                                {
                                    // Convert.ToInt32 on the Tag throws for text that is not a
                                    // number, and the catch then shows the not-found message. A
                                    // null Tag converts to 0, which finds no bill and leads to the
                                    // "no longer exists" message.
                                    int Id_No = Convert.ToInt32(p.Tag);
                                    // Only a Yes answer continues. Any other answer leaves the
                                    // bill and its rows untouched and shows nothing more.
                                    MessageBoxResult Result = System.Windows.MessageBox.Show("Xóa Dữ Liệu Hóa Đơn Này...\n Sau Khi Xóa Chúng Tôi Cũng Không Lấy Lại Dữ Liệu Được ?", "Bạn Chắc Chứ ?", MessageBoxButton.YesNo, MessageBoxImage.Error);
                                    if (Result == MessageBoxResult.Yes)
                                    {
                                        // The bill is read by id in this command's context, so the
                                        // removals below are tracked by the same context that
                                        // saves them.
                                        Accumulate Current_Accumulates = db.Accumulates.Where(c => c.Id == Id_No).SingleOrDefault();
                                        if (Current_Accumulates != null)
                                        {
                                            // Only the part of Id_Game before the ':' is read.
                                            // Inside it, game ids come before a '/' and product
                                            // ids after it, each list separated by commas. For
                                            // "5,9/21,22:" followed by anything, games 5 and 9 and
                                            // products 21 and 22 are deleted. A bill whose Id_Game
                                            // has no ':' loses only its own row.
                                            if (Current_Accumulates.Id_Game.Contains(":"))
                                            {
                                                string[] Temp = Current_Accumulates.Id_Game.Split(':');
                                                // An empty part before the ':' skips both the game
                                                // loop and the product loop.
                                                if (Temp[0].Length != 0)
                                                {
                                                    string Temp1 = Temp[0];
                                                    string[] Temp2 = Temp1.Split('/');
                                                    // An empty game list skips straight to the products.
                                                    // Each id must parse as an int; otherwise
                                                    // Convert.ToInt32 throws into the catch, and since
                                                    // SaveChanges has not run, nothing is deleted.
                                                    if (Temp2[0].Length != 0)
                                                    {
                                                        string[] Temp3 = Temp2[0].Split(',');
                                                        foreach (string i in Temp3)
                                                        {
                                                            int Id_This_Game = Convert.ToInt32(i);
                                                            Game_Orders Current_Game = db.Game_Orders.Where(c => c.Id == Id_This_Game).SingleOrDefault();
                                                            if (Current_Game != null)
                                                            {
                                                                Current_Game.Paid_Date = null;

                                                                // Every output order recorded against this game is
                                                                // removed with it. The query is copied into a
                                                                // collection first, so the loop iterates an
                                                                // in-memory list while Remove is called on the set,
                                                                // not an open query.
                                                                var Items = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == Id_This_Game));
                                                                if (Items.Count > 0)
                                                                {
                                                                    foreach (var j in Items)
                                                                    {
                                                                        db.Ouput_Orders.Remove(j);
                                                                    }

                                                                }
                                                                db.Game_Orders.Remove(Current_Game);
                                                            }
                                                        }
                                                    }
                                                    // Temp2[1] exists only when the part before the ':'
                                                    // contains a '/'. Without one, this index throws,
                                                    // the catch shows the not-found message, and no
                                                    // removal is saved.
                                                    if (Temp2[1].Length != 0)
                                                    {
                                                        // Products listed after the '/' are deleted by their
                                                        // own ids. An id that matches no row is skipped
                                                        // silently.
                                                        string[] Temp4 = Temp2[1].Split(',');
                                                        foreach (string i in Temp4)
                                                        {
                                                            int Id_This_Product = Convert.ToInt32(i);
                                                            Ouput_Orders Current_Product = db.Ouput_Orders.Where(c => c.Id == Id_This_Product).SingleOrDefault();
                                                            if (Current_Product != null)
                                                            {
                                                                db.Ouput_Orders.Remove(Current_Product);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // The bill row is removed in every case, even when
                                            // Id_Game had no ':'. The one SaveChanges then commits
                                            // all removals together; Entity Framework runs it in a
                                            // single transaction, so a failure there keeps every
                                            // row.
                                            db.Accumulates.Remove(Current_Accumulates);
                                            db.SaveChanges();
                                            // The notification receives the bill object after its
                                            // row is gone; its property values are still readable
                                            // in memory. It also gets the deleting user's
                                            // Real_Name.
                                            NotificationEvents.InvoiceDeleted(Current_Accumulates, Current_User.Real_Name);

                                            // The revenue lists and totals are not reloaded here,
                                            // so the screen keeps showing the bill until the user
                                            // reopens the revenue view, as the message asks.
                                            System.Windows.MessageBox.Show("Xóa Thành Công ! Vào Lại DOANH THU Để Làm Mới Dữ Liệu !");
                                        }
                                        else
                                        {
                                            System.Windows.MessageBox.Show("Hóa Đơn Này Không Còn Tồn Tại Nữa !");
                                        }
                                    }
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show("Bạn Chưa Có Quyền Xóa HĐ, Doanh Thu");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Every exception in this command ends here with the same not-found
                        // message, whether it comes from the Tag, the Id_Game text or the
                        // database. The exception's own text is not shown.
                        System.Windows.MessageBox.Show("Không tìm thấy nội dung đã chọn !");
                    }
                }
            });


            // Recreates the electronic invoice for one bill through DetailTableNewVersionViewModel
            // after a Yes/No confirmation. It reads no user or role first. The lambda is async, so
            // the command hands control back to the dispatcher at the await and finishes the body
            // when the invoice call completes.
            Recreate_EasyInvoice = new RelayCommand<Button>((p) => { if (p == null) return false; return true; }, async (p) =>
            {
                // The context stays open across the await and is disposed only after
                // RecreateEasyInvoiceFromAccumulate has finished with the loaded bill.
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        int Id_No = Convert.ToInt32(p.Tag);
                        MessageBoxResult Result = System.Windows.MessageBox.Show("Tạo Hóa Đơn Khởi Tạo Từ Máy Tính Tiền...\n Sau Khi Tạo Xong Bạn Vui Lòng Vào Website Hệ Thống EasyInvoice Và Kiểm Tra Lại Nhé ?", "Bạn Chắc Chứ ?", MessageBoxButton.YesNo, MessageBoxImage.Error);
                        if (Result == MessageBoxResult.Yes)
                        {
                            // The bill is loaded by the id in the button's Tag. A bill that no
                            // longer exists only produces a message, and no invoice call is made.
                            Accumulate Current_Accumulates = db.Accumulates.Where(c => c.Id == Id_No).SingleOrDefault();
                            if (Current_Accumulates != null)
                            {
                                // A new DetailTableNewVersionViewModel is created only to run the
                                // recreate call on this bill. Because the await sits inside the
                                // try, an exception from the call is caught below.
                                DetailTableNewVersionViewModel vm = new DetailTableNewVersionViewModel();
                                await vm.RecreateEasyInvoiceFromAccumulate(Current_Accumulates);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Hóa Đơn Này Không Còn Tồn Tại Nữa !");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures from the Tag conversion, the query or the awaited invoice call
                        // all show this same not-found message.
                        System.Windows.MessageBox.Show("Không tìm thấy nội dung đã chọn !");
                    }
                }
            });

            // Reopens a bill so it can be paid again. Its games, their output orders and its
            // listed products keep their rows but lose their Paid_Date, and only the bill row is
            // deleted. Everything goes through DataProvider.Ins.Data rather than a local context.
            // There is no try/catch, so an exception from parsing or the database leaves the
            // command without a message.
            Re_Payment_This_Bill = new RelayCommand<Button>((p) => { if (p == null) return false; return true; }, (p) =>
            {
                LoginWindow Acc = new LoginWindow();
                LoginWindowViewModels VM = Acc.DataContext as LoginWindowViewModels;
                int? Id_Staff = VM.Id_Login;
                // The user and role are read through DataProvider.Ins.Data, the same context whose
                // SaveChanges later commits the reopening.
                User Current_User = DataProvider.Ins.Data.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();
                if (Current_User != null)
                {
                    UserRole Role1 = DataProvider.Ins.Data.UserRoles.Where(c => c.Id == Current_User.Role).SingleOrDefault();
                    if (Role1 != null)
                    {
                        // The same module 8 test as the delete command. Without module 8 the user
                        // gets the no-permission message, and a null Module_Access makes
                        // Regex.Split throw.
                        if (System.Text.RegularExpressions.Regex.Split(Role1.Module_Access, @"\D+").Contains("8") == true)
                        {
                            int Id_No = Convert.ToInt32(p.Tag);
                            MessageBoxResult Result = System.Windows.MessageBox.Show("Sau Khi Nhấn Thanh Toán Lại...\n Bạn Quay Về 'Trang Chủ' và Thanh Toán Lại Hóa Đơn Này Nhé.", "Bạn Chắc Chứ ?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                            if (Result == MessageBoxResult.Yes)
                            {
                                Accumulate Current_Accumulates = DataProvider.Ins.Data.Accumulates.Where(c => c.Id == Id_No).SingleOrDefault();
                                if (Current_Accumulates != null)
                                {
                                    // Same Id_Game layout as the single-bill delete: game ids
                                    // before the '/', product ids after it, both before the ':'.
                                    if (Current_Accumulates.Id_Game.Contains(":"))
                                    {
                                        string[] Temp = Current_Accumulates.Id_Game.Split(':');
                                        if (Temp[0].Length != 0)
                                        {
                                            string Temp1 = Temp[0];
                                            string[] Temp2 = Temp1.Split('/');
                                            if (Temp2[0].Length != 0)
                                            {
                                                string[] Temp3 = Temp2[0].Split(',');
                                                foreach (string i in Temp3)
                                                {
                                                    int Id_This_Game = Convert.ToInt32(i);
                                                    Game_Orders Current_Game = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Id_This_Game).SingleOrDefault();
                                                    if (Current_Game != null)
                                                    {
                                                        // Clearing Paid_Date on the game and on each of its
                                                        // output orders marks them unpaid again instead of
                                                        // deleting them. This is what lets the table be
                                                        // checked out once more from the home screen.
                                                        Current_Game.Paid_Date = null;

                                                        var Items = new ObservableCollection<Ouput_Orders>(DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id_Game == Id_This_Game));
                                                        if (Items.Count > 0)
                                                        {
                                                            foreach (var j in Items)
                                                            {
                                                                j.Paid_Date = null;
                                                            }

                                                        }
                                                    }
                                                }
                                            }
                                            // As in the delete command, Temp2[1] needs a '/'
                                            // before the ':'. Without one this index throws, and
                                            // here nothing catches it.
                                            if (Temp2[1].Length != 0)
                                            {
                                                string[] Temp4 = Temp2[1].Split(',');
                                                foreach (string i in Temp4)
                                                {
                                                    int Id_This_Product = Convert.ToInt32(i);
                                                    Ouput_Orders Current_Product = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Id_This_Product).SingleOrDefault();
                                                    if (Current_Product != null)
                                                    {
                                                        // Listed products are reopened the same way; an id
                                                        // with no row is skipped.
                                                        Current_Product.Paid_Date = null;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Only the bill row is removed. SaveChanges commits that
                                    // removal and every Paid_Date change made above in one call.
                                    DataProvider.Ins.Data.Accumulates.Remove(Current_Accumulates);
                                    DataProvider.Ins.Data.SaveChanges();
                                    // The notification gets the removed bill object and the
                                    // Real_Name of the user who reopened it.
                                    NotificationEvents.InvoiceReopened(Current_Accumulates, Current_User.Real_Name);

                                    System.Windows.MessageBox.Show("Thanh Toán Lại Thành Công ! \n Quay Về TRANG CHỦ và VÀO ĐÚNG BÀN Để Thanh Toán Lại !");
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show("Hóa Đơn Này Không Còn Tồn Tại Nữa !");
                                }
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("Bạn Chưa Có Quyền Xóa HĐ, Doanh Thu");
                        }
                    }
                }
            });


            // Deletes every bill that matches the stored date range and the table, game and event
            // selections, together with the games and products those bills list. The command is
            // always executable, checks module 8 itself and has no try/catch, so an exception from
            // the query or SaveChanges leaves the command.
            Delete_All_Bill = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    LoginWindow Acc = new LoginWindow();
                    LoginWindowViewModels VM = Acc.DataContext as LoginWindowViewModels;
                    int? Id_Staff = VM.Id_Login;
                    // With no matching user, Role1 stays null, and the permission test below
                    // treats that like a role without module 8.
                    User Current_User = db.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();
                    UserRole Role1 = null;
                    if (Current_User != null)
                    {
                        Role1 = db.UserRoles.Where(c => c.Id == Current_User.Role).SingleOrDefault();
                    }
                    // A null role, a null Module_Access and a list without 8 all end with the
                    // no-permission message. Testing for null first, with short-circuit ||, keeps
                    // Regex.Split from ever receiving null.
                    if (Role1 == null || Role1.Module_Access == null || System.Text.RegularExpressions.Regex.Split(Role1.Module_Access, @"\D+").Contains("8") != true)
                    {
                        System.Windows.MessageBox.Show("Bạn Chưa Có Quyền Xóa HĐ, Doanh Thu");
                        return;
                    }
                    // Paging in the order control restarts at page 1, as in the filter commands.
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    int Recorde_Write_To_DB;
                    // An id of 0 means "no filter" for that field. Each Where below passes every
                    // row when its id is 0. A bill's Id_Game is "games/products:price", and the game
                    // filter looks for the id among the games before the "/".
                    int Table_Id = 0, Game_Id = 0, Event_Discount_Id = 0;
                    // The selections are copied into plain ints before the query is built. A null
                    // selection leaves its id at 0, which disables that filter.
                    if (Selected_Table_Item != null) Table_Id = Selected_Table_Item.Id;
                    if (Selected_Game_Item != null) Game_Id = Selected_Game_Item.Id;
                    if (Selected_Event_Discount != null) Event_Discount_Id = Selected_Event_Discount.Id;

                    DoubleConfirmTutorialWindow f = new DoubleConfirmTutorialWindow();

                    MessageBoxResult Result = System.Windows.MessageBox.Show("Xóa hóa đơn theo bộ lọc đang dùng." +
                        "\n Sau Khi Xóa Chúng Tôi Cũng Không Lấy Lại Dữ Liệu Được ?", "Cảnh Báo Xóa Dữ Liệu Hóa Đơn",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Only a Yes answer to the warning continues; No leaves every bill untouched.
                    if (Result == MessageBoxResult.Yes)
                    {
                        // Created_Date must lie between Start_Date and End_Date, with both ends
                        // included. The game test wraps the list before the '/' in commas. For
                        // "5,19/..." and game 9 it looks for ",9," in ",5,19," and finds nothing,
                        // while game 19 matches. The collection is filled before the loop, so
                        // bills can be removed while iterating it.
                        var Items = new ObservableCollection<Accumulate>(db.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date <= End_Date)
                            .Where(c => c.Id_Table == Table_Id || Table_Id == 0)
                            .Where(c => Game_Id == 0 || ("," + c.Id_Game.Substring(0, c.Id_Game.IndexOf("/")) + ",").Contains("," + Game_Id + ","))
                            .Where(c => c.Id_Event == Event_Discount_Id || Event_Discount_Id == 0));
                        // With no matching bill, nothing is saved and no message is shown.
                        if (Items.Count > 0)
                        {
                            // Declared outside the loop, so after the loop they still hold the
                            // lists split from a bill; the final message reads their lengths.
                            string[] Temp3 = null, Temp4 = null;
                            foreach (var i in Items)
                            {
                                // For each bill, games before the '/' and products after it are
                                // removed by id, and ids with no row are skipped. Output orders
                                // are removed only when they are listed after the '/'.
                                if (i.Id_Game.Contains(":"))
                                {
                                    string[] Temp = i.Id_Game.Split(':');
                                    if (Temp[0].Length != 0)
                                    {
                                        string Temp1 = Temp[0];
                                        string[] Temp2 = Temp1.Split('/');
                                        if (Temp2[0].Length != 0)
                                        {
                                            Temp3 = Temp2[0].Split(',');

                                            foreach (string j in Temp3)
                                            {
                                                int Id_This_Game = Convert.ToInt32(j);
                                                Game_Orders Current_Game = db.Game_Orders.Where(c => c.Id == Id_This_Game).SingleOrDefault();
                                                if (Current_Game != null)
                                                {
                                                    db.Game_Orders.Remove(Current_Game);
                                                }
                                            }
                                        }
                                        // Temp2[1] exists only when the part before the ':' has a
                                        // '/'. Without one this index throws, and since nothing
                                        // catches it, none of the removals are saved.
                                        if (Temp2[1].Length != 0)
                                        {
                                            Temp4 = Temp2[1].Split(',');

                                            foreach (string j in Temp4)
                                            {
                                                int Id_This_Product = Convert.ToInt32(j);
                                                Ouput_Orders Current_Product = db.Ouput_Orders.Where(c => c.Id == Id_This_Product).SingleOrDefault();
                                                if (Current_Product != null)
                                                {
                                                    db.Ouput_Orders.Remove(Current_Product);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Each matched bill row is removed whether or not its Id_Game
                                // contained a ':'.
                                db.Accumulates.Remove(i);
                            }
                            // A single SaveChanges commits every removal for all matched bills.
                            // Its return value, the number of entries written, is kept in
                            // Recorde_Write_To_DB.
                            Recorde_Write_To_DB = db.SaveChanges();
                            // Temp3 and Temp4 are overwritten bill by bill, so the message shows
                            // the game and product counts of the last bill that had each list, or
                            // 0 when none had one. For bills "5,9/21:" and then "7/:", it shows
                            // (1/1): one game from the second bill and one product from the first.
                            System.Windows.MessageBox.Show("(" + (Temp3?.Length ?? 0) + "/" + (Temp4?.Length ?? 0) + ") Xóa Thành Công ! Vào Lại DOANH THU Để Làm Mới Dữ Liệu !");
                        }
                    }
                }
            });

            // Filtered deletion is handled by Delete_Bill_By_Filter_Click; this command only wires it to
            // the view.
            Delete_Bill_By_Filter = new RelayCommand<object>((p) => { return true; }, Delete_Bill_By_Filter_Click);

            // Exports the detailed report through Export_Excel_Click while a borderless topmost
            // window shows status text. The range passed on is the stored dates joined with the
            // time filters.
            Order_Filter_Detail_Excel_V2 = new RelayCommand<object>((p) => true, async (p) =>
            {
                string filePath = "";
                // The filter offers .xlsx first. The default name carries a yyyyMMdd_HHmmss
                // timestamp, so exports made in different seconds get different names.
                var dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "Excel | *.xlsx | Excel 2003 | *.xls",
                    FileName = $"BaoCao_ChiTiet_Flat_{DateTime.Now:yyyyMMdd_HHmmss}"
                };

                // A cancelled dialog and an empty file name both end with the warning before the
                // progress window is created.
                if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
                {
                    System.Windows.MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!", "Thông báo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                filePath = dialog.FileName;
                // EPPlus needs a license context set before any package is created. Otherwise the
                // first ExcelPackage constructor throws.
                // ExcelPackage.LicenseContext = LicenseContext.NonCommercial; (EPPlus 4.5 has no licence context)

                // Progress Window đơn giản
                var progressWindow = new Window
                {
                    Title = "Đang xuất Excel...",
                    Width = 450,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Background = System.Windows.Media.Brushes.White,
                    Topmost = true
                };

                // The window is built in code: a bold title, a bar from 0 to 100 and a grey status
                // line, stacked in that order.
                var progressContent = new StackPanel { Margin = new Thickness(20) };
                var titleText = new TextBlock
                {
                    Text = "Đang xử lý dữ liệu...",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var progressBar = new ProgressBar
                {
                    Height = 25,
                    IsIndeterminate = false,
                    Minimum = 0,
                    Maximum = 100
                };

                var statusText = new TextBlock
                {
                    Text = "Đang khởi tạo...",
                    FontSize = 12,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.Gray
                };

                progressContent.Children.Add(titleText);
                progressContent.Children.Add(progressBar);
                progressContent.Children.Add(statusText);
                progressWindow.Content = progressContent;
                // Show is non-modal, so the command keeps running. The window stays on top until
                // one of the Close calls below.
                progressWindow.Show();

                try
                {
                    // Each end of the export window is the calendar date of Start_Date or End_Date
                    // plus the time of day of the matching time filter. With Start_Date 4 March
                    // 10:00 and Start_Time_Filter 08:30, the start is 4 March 08:30.
                    var Temp_Start_Time = Start_Time_Filter.TimeOfDay;
                    var Temp_End_Time = End_Time_Filter.TimeOfDay;

                    DateTime Temp_Start_Date = Convert.ToDateTime(Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_Start_Time;
                    DateTime Temp_End_Date = Convert.ToDateTime(End_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_End_Time;

                    // The command runs on the UI thread, so this Invoke updates the status line at
                    // once.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        statusText.Text = "Đang lấy dữ liệu từ cơ sở dữ liệu...";
                    });

                    // Xuất Excel ở background thread
                    // The range is copied into the fields that Export_Excel_Click reads; it builds the
                    // workbook on a worker thread.
                    this.Temp_Start_Date = Temp_Start_Date; this.Temp_End_Date = Temp_End_Date;
                    // While this await is pending the dispatcher is free, so the progress window
                    // can repaint during the export.
                    bool written = await Export_Excel_Click(filePath);

                    // The window is closed before the result is checked, so it closes whether or
                    // not a file was written.
                    progressWindow.Close();
                    // With no bill in the range the export has said so and written no file.
                    if (!written) return;

                    System.Windows.MessageBox.Show(
                        $"✅ Xuất Excel thành công!\n\n" +
                        $"📁 Đường dẫn:\n{filePath}",
                        "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Process.Start opens the file with the program registered for its extension.
                    // Any failure to open it is ignored because the file has already been written.
                    try { Process.Start(filePath); } catch { }
                }
                catch (Exception ex)
                {
                    // On any exception the window is closed before the error box appears, so it
                    // does not stay on screen over the message.
                    progressWindow.Close();
                    System.Windows.MessageBox.Show(
                        $"❌ Lỗi xuất Excel:\n\n{ex.Message}",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Detailed export in two awaited stages. Get_Game_Orders_By_Date_SQLCE_Ultimate first
            // loads the bills for the window with 0 as the table argument.
            // ExportDataToExcelFlat_WithProgress then writes them on a worker thread. Both stages
            // move the same bar and status line.
            Order_Filter_Detail_Excel = new RelayCommand<object>((p) => { return true; }, async (p) =>
            {
                string filePath = "";
                var dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "Excel | *.xlsx | Excel 2003 | *.xls",
                    FileName = $"BaoCao_ChiTiet_{DateTime.Now:yyyyMMdd_HHmmss}"
                };
                // The path is used only when the dialog returns true and the chosen name is not
                // empty.
                if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.FileName))
                    filePath = dialog.FileName;
                else
                {
                    System.Windows.MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ExcelPackage.LicenseContext = LicenseContext.NonCommercial; (EPPlus 4.5 has no licence context)

                // ✅ Progress Window với Progress Bar
                var progressWindow = new Window
                {
                    Title = "Đang xuất Excel...",
                    Width = 450,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Background = System.Windows.Media.Brushes.White,
                    Topmost = true
                };

                var progressContent = new StackPanel { Margin = new Thickness(20) };

                var titleText = new TextBlock
                {
                    Text = "Đang xử lý dữ liệu...",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var progressBar = new ProgressBar
                {
                    Height = 25,
                    IsIndeterminate = false,  // ❌ Vô hiệu hóa Indeterminate
                    Minimum = 0,
                    Maximum = 100
                };

                var statusText = new TextBlock
                {
                    Text = "Đang khởi tạo...",
                    FontSize = 12,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.Gray
                };

                progressContent.Children.Add(titleText);
                progressContent.Children.Add(progressBar);
                progressContent.Children.Add(statusText);

                progressWindow.Content = progressContent;
                // Show is non-modal, so the window stays up while the awaits below run and is
                // closed on every exit path.
                progressWindow.Show();

                try
                {
                    var Temp_Start_Time = Start_Time_Filter.TimeOfDay;
                    var Temp_End_Time = End_Time_Filter.TimeOfDay;

                    DateTime Temp_Start_Date = Convert.ToDateTime(Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_Start_Time;
                    DateTime Temp_End_Date = Convert.ToDateTime(End_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_End_Time;

                    // ===== SỬ DỤNG PROGRESS REPORTING =====
                    var progress = new Progress<(double percent, string message)>(report =>
                    {
                        // Progress<T> posts each report to the context it was created on, here the
                        // UI thread, so this Invoke runs the update directly there. The bar's
                        // range is 0 to 100, and WPF clamps any value outside it.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            progressBar.Value = report.percent;
                            statusText.Text = report.message;
                        });
                    });

                    ObservableCollection<Models.CheckoutOrderNumbers> data = null;
                    // Nothing in this command cancels cts. The OperationCanceledException branch
                    // below handles that exception only if the loader throws it.
                    System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
                    data = await Get_Game_Orders_By_Date_SQLCE_Ultimate(
                    Temp_Start_Date,
                    Temp_End_Date,
                    0,
                    progress,
                    cts.Token);
                    // A null or empty result closes the window and shows the no-data notice; no
                    // file is written.
                    if (data == null || data.Count == 0)
                    {
                        progressWindow.Close();
                        System.Windows.MessageBox.Show("Không có dữ liệu để xuất!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    // ✅ Xuất Excel ở background thread
                    await Task.Run(() =>
                    {
                        // This callback runs on the worker thread, so each update is marshalled
                        // with Dispatcher.Invoke. The worker waits until the UI thread has applied
                        // it.
                        ExportDataToExcelFlat_WithProgress(data, filePath, (percent, message) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                progressBar.Value = percent;
                                statusText.Text = message;
                            });
                        });
                    });

                    progressWindow.Close();

                    // data stays in memory after the export, so the summary can count the bills
                    // and sum their Total_Money. Both are formatted with N0, which adds group
                    // separators in the current culture.
                    System.Windows.MessageBox.Show($"✅ Xuất Excel thành công!\n\n" +
                        $"📊 Tổng số hóa đơn: {data.Count:N0}\n" +
                        $"💰 Tổng thành tiền: {data.Sum(x => x.Total_Money):N0}đ\n\n" +
                        $"📁 Đường dẫn:\n{filePath}",
                        "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);

                    try { Process.Start(filePath); } catch { }
                }
                catch (OperationCanceledException)
                {
                    progressWindow.Close();
                    System.Windows.MessageBox.Show("Đã hủy xuất Excel!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    progressWindow.Close();
                    // The stack trace is cut to its first 500 characters; a null trace leaves that
                    // part of the message empty.
                    System.Windows.MessageBox.Show($"❌ Lỗi xuất Excel:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace?.Substring(0, Math.Min(500, ex.StackTrace?.Length ?? 0))}", 
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Writes a revenue report on the UI thread with one row per business day in the
            // current window and a totals row. Each row's figures come from
            // RevenueInsights.Figures over that day's bills and from
            // Get_Total_Input_Orders_By_Date. The report must finish before the screen responds
            // again.
            Order_Filter_Excel = new RelayCommand<object>((p) => { return true; }, (p) =>
            {

                string filePath = "";
                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = "Excel | *.xlsx | Excel 2003 | *.xls";
                dialog.FileName = "BaoCao_DoanhThu_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Cancelling the dialog leaves filePath empty, and the next check turns that into
                // the invalid-path message.
                if (dialog.ShowDialog() == true)
                    filePath = dialog.FileName;

                if (String.IsNullOrEmpty(filePath))
                {
                    System.Windows.MessageBox.Show("Đường Dẫn Không Hợp Lệ !!!");
                }
                else
                {
                    // OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.NonCommercial; (EPPlus 4.5 has no licence context)
                    try
                    {
                        // The package is built in memory. File.WriteAllBytes later replaces any
                        // existing file at the path.
                        using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage())
                        {
                            // Setting Workbook Properties
                            package.Workbook.Properties.Author = "BilBo";
                            package.Workbook.Properties.Title = "Báo Cáo Thống Kê";

                            // Adding WorkSheet
                            package.Workbook.Worksheets.Add("Báo Cáo Doanh Thu");
                            OfficeOpenXml.ExcelWorksheet ws = package.Workbook.Worksheets[0];
                            ws.Name = "Báo Cáo Doanh Thu";
                            // Font settings on ws.Cells apply to the whole sheet, and the styles
                            // set on single cells below override them.
                            ws.Cells.Style.Font.Size = 11;
                            ws.Cells.Style.Font.Name = "Times New Roman";

                            // Tiêu đề
                            ws.Cells[1, 1].Value = "BÁO CÁO DOANH THU THEO NGÀY";
                            // The title and the period row are merged across columns 1 to 9, one
                            // column per header below.
                            ws.Cells[1, 1, 1, 9].Merge = true;
                            ws.Cells[1, 1].Style.Font.Bold = true;
                            ws.Cells[1, 1].Style.Font.Size = 14;
                            ws.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            ws.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            ws.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);

                            // Thông tin ngày
                            ws.Cells[2, 1].Value = $"Từ {Start_Time_Filter:dd/MM/yyyy HH:mm} đến {End_Time_Filter:dd/MM/yyyy HH:mm}";
                            // The period row above prints Start_Time_Filter and End_Time_Filter,
                            // which carry full dates as well as times.
                            ws.Cells[2, 1, 2, 9].Merge = true;
                            ws.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            ws.Cells[2, 1].Style.Font.Italic = true;

                            // Header của bảng
                            string[] headers = new string[] { "STT", "Ngày Bắt Đầu", "Ngày Kết Thúc", "Tiền Giờ", "Tiền Đồ", "Giảm Giá Game", "Giảm Giá Đồ", "Mua Đồ", "Thực Thu" };
                            // Row 3 stays empty. Headers go on row 4 and day rows start on row 5.
                            int headerRow = 4;

                            for (int i = 0; i < headers.Length; i++)
                            {
                                ws.Cells[headerRow, i + 1].Value = headers[i];
                                ws.Cells[headerRow, i + 1].Style.Font.Bold = true;
                                ws.Cells[headerRow, i + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws.Cells[headerRow, i + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                                ws.Cells[headerRow, i + 1].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                ws.Cells[headerRow, i + 1].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                                ws.Cells[headerRow, i + 1].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                ws.Cells[headerRow, i + 1].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                ws.Cells[headerRow, i + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                ws.Cells[headerRow, i + 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                            }

                            // Dữ liệu
                            int dataRow = headerRow + 1;
                            int stt = 1;

                            // The report window is built as in the detail exports: the date of
                            // Start_Date or End_Date plus the time of day of the matching time
                            // filter.
                            TimeSpan Temp_Start_Time = Start_Time_Filter.TimeOfDay;
                            TimeSpan Temp_End_Time = End_Time_Filter.TimeOfDay;

                            DateTime Temp_Start_Date = Convert.ToDateTime(Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_Start_Time;
                            DateTime Temp_End_Date = Convert.ToDateTime(End_Date.ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_End_Time;

                            //Tổng từng cột
                            int Days = (int)Math.Round((Temp_End_Date - Temp_Start_Date).TotalDays);

                            // Column totals are kept in longs and added to as each day row is
                            // written; the totals row reads them at the end.
                            long sumGame = 0, sumProduct = 0, sumDiscGame = 0, sumDiscProduct = 0, sumInput = 0, sumActual = 0;

                            // The row count Days is the window length in days, rounded. 1 March
                            // 10:00 to 1 April 02:00 is 30.67 days, which gives 31 rows, and 4th
                            // 10:00 to 5th 02:00 is 0.67, which gives 1. Math.Round sends halves
                            // to the even number, so 1.5 days gives 2 rows and 0.5 gives 0.
                            for (int i = 0; i < Days; i++)
                            {
                                // Row i starts i days after the window start, at the start time.
                                DateTime C_Start_Date = Temp_Start_Date.AddDays(i);
                                // Each row runs from the start date plus i days, at the start
                                // time, to the next calendar date at the end time, or to the same
                                // date when the end time is 23:59 or later than the start time.
                                // With start 10:00 and end 02:00, row 0 covers 1st 10:00 to 2nd 02:00.
                                DateTime C_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(Temp_End_Time == new TimeSpan(23, 59, 0) || Temp_End_Time > Temp_Start_Time ? i : i + 1).ToShortDateString(), Current_Culture.DateTimeFormat) + Temp_End_Time;
                                int col = 1;
                                // Ghi dữ liệu
                                ws.Cells[dataRow, col++].Value = (i + 1).ToString();
                                ws.Cells[dataRow, col].Value = C_Start_Date;
                                // The date cells store DateTime values; only the number format
                                // decides how they display.
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                                col++;

                                ws.Cells[dataRow, col].Value = C_End_Date;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                                col++;

                                RevenueInsights.RevenueFigures Items_Music;
                                // A new context is opened for each row. The query is handed to
                                // RevenueInsights.Figures inside the using, so it has to be read
                                // there, and the returned figures are used after the context is
                                // disposed. Bills count when Created_Date is at or after the row
                                // start and before the row end.
                                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                                {
                                    Items_Music = RevenueInsights.Figures(db.Accumulates.Where(c => c.Created_Date >= C_Start_Date && c.Created_Date < C_End_Date));
                                }

                                var Temp_Collected_Game_Money = Items_Music.Game;
                                ws.Cells[dataRow, col].Value = Temp_Collected_Game_Money;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                sumGame += Temp_Collected_Game_Money;
                                col++;

                                var Temp_Collected_Product_Money = Items_Music.Product;
                                ws.Cells[dataRow, col].Value = Temp_Collected_Product_Money;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                sumProduct += Temp_Collected_Product_Money;
                                col++;

                                var Temp_Total_Disc_Game = Items_Music.DiscGame;
                                ws.Cells[dataRow, col].Value = Temp_Total_Disc_Game;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                sumDiscGame += Temp_Total_Disc_Game;
                                col++;

                                var Temp_Total_Disc_Product = Items_Music.DiscProduct;
                                ws.Cells[dataRow, col].Value = Temp_Total_Disc_Product;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                sumDiscProduct += Temp_Total_Disc_Product;
                                col++;

                                // Input orders for the same row interval are summed with 0 as the
                                // last argument, the value the screen uses for "all".
                                var Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(C_Start_Date, C_End_Date, 0);
                                ws.Cells[dataRow, col].Value = Temp_Total_Input_Money;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                sumInput += Temp_Total_Input_Money;
                                col++;

                                // Actual money is Collected minus the row's input money. For
                                // example, collected 2,400,000 and input 300,000 give 2,100,000,
                                // written in bold.
                                var Temp_Sum_Actual_Money = Items_Music.Collected - Temp_Total_Input_Money;
                                ws.Cells[dataRow, col].Value = Temp_Sum_Actual_Money;
                                ws.Cells[dataRow, col].Style.Numberformat.Format = "#,##0";
                                ws.Cells[dataRow, col].Style.Font.Bold = true;
                                sumActual += Temp_Sum_Actual_Money;

                                // Border cho các ô
                                for (int k = 1; k <= headers.Length; k++)
                                {
                                    // BorderAround on each single cell draws all four of its thin
                                    // edges.
                                    ws.Cells[dataRow, k].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                                }
                                dataRow++;
                            }

                            // dataRow already points one past the last day row, so the totals row
                            // follows directly under the data.
                            ws.Cells[dataRow, 1].Value = "TỔNG CỘNG";
                            ws.Cells[dataRow, 1, dataRow, 3].Merge = true;
                            ws.Cells[dataRow, 1].Style.Font.Bold = true;
                            ws.Cells[dataRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                            ws.Cells[dataRow, 4].Value = sumGame;
                            ws.Cells[dataRow, 4].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 4].Style.Font.Bold = true;
                            ws.Cells[dataRow, 5].Value = sumProduct;
                            ws.Cells[dataRow, 5].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 5].Style.Font.Bold = true;
                            ws.Cells[dataRow, 6].Value = sumDiscGame;
                            ws.Cells[dataRow, 6].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 6].Style.Font.Bold = true;
                            ws.Cells[dataRow, 7].Value = sumDiscProduct;
                            ws.Cells[dataRow, 7].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 7].Style.Font.Bold = true;
                            ws.Cells[dataRow, 8].Value = sumInput;
                            ws.Cells[dataRow, 8].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 8].Style.Font.Bold = true;
                            ws.Cells[dataRow, 9].Value = sumActual;
                            ws.Cells[dataRow, 9].Style.Numberformat.Format = "#,##0";
                            ws.Cells[dataRow, 9].Style.Font.Bold = true;

                            // Border và khung cho dòng tổng
                            for (int k = 1; k <= headers.Length; k++)
                            {
                                ws.Cells[dataRow, k].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ws.Cells[dataRow, k].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Yellow);
                                ws.Cells[dataRow, k].Style.Border.BorderAround(ExcelBorderStyle.Medium);
                            }

                            // Auto-fit columns
                            ws.Cells.AutoFitColumns();
                            // The fixed widths are set after AutoFitColumns, so they replace the
                            // fitted widths of the two date columns.
                            ws.Column(2).Width = 18; // Ngày Bắt Đầu
                            ws.Column(3).Width = 18; // Ngày Kết Thúc

                            // Lưu file
                            byte[] bin = package.GetAsByteArray();
                            // GetAsByteArray serialises the whole workbook. The success message is
                            // shown only after the bytes are on disk.
                            File.WriteAllBytes(filePath, bin);

                            System.Windows.MessageBox.Show("Xuất Excel thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        try
                        {
                            // Opening the written file is best effort; a failure here does not
                            // reach the error message below.
                            Process.Start(filePath);
                        }
                        catch { }
                    }
                    catch (Exception e)
                    {
                        // Any failure while building or saving the workbook ends here with the
                        // exception text.
                        System.Windows.MessageBox.Show("Lỗi: " + e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            });
            // Moves the window one business day forward. Count_Days is incremented and added to
            // today's business-day range, and then the lists and totals are reloaded for the new
            // range.
            Order_Filter_Next_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // Paging in the bound order control restarts from page 1.
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Count_Days++;
                    Count_Month = 0;
                    // The totals are cleared before any query. If a later step throws, the catch
                    // shows the message and the cleared figures stay at zero instead of showing
                    // the old range.
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Card_Money = 0;
                    Total_Cash_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    // Reset_Header_Value and the new empty List_Checkout_OrderNumbers clear the
                    // rest of the display before reloading.
                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    // The club row must exist with both times set. With no row, the next access
                    // fails on null; with more than one row, SingleOrDefault throws; and a null
                    // time makes .Value throw. Each of these ends in the catch.
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // Before opening time the business day is still the previous date. With
                    // opening 10:00 at 01:30 on the 5th, the day is taken as the 4th.
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                    // These round trips keep only the date: Temp_ReDate is midnight of the
                    // business day and Temp_End_Date midnight of the next date.
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    // An end time of 23:59, or one later than the start time, means the business
                    // day ends on the same calendar date. Any other end time is taken to fall on
                    // the next date. For example, start 10:00 and end 02:00 give 4th 10:00 to 5th
                    // 02:00, while end 23:59 gives 4th 10:00 to 4th 23:59.
                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }
                    // The range runs from the business-day date plus the opening time to the end
                    // date plus the closing time.
                    Start_Date = Temp_ReDate + Temp_Start;
                    End_Date = Temp_End_Date + Temp_End;

                    // Shifting both ends by Count_Days keeps the hours. After three presses of
                    // next from Today, Count_Days is 3, and a 4th 10:00 to 5th 02:00 day becomes
                    // 7th 10:00 to 8th 02:00.
                    Start_Date = Start_Date.AddDays(this.Count_Days);
                    End_Date = End_Date.AddDays(this.Count_Days);

                    // The time pickers are set to the new range, so Order_Filter and the exports
                    // start from it.
                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    // The "all" entry with Id 0 is appended after the database tables.
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    // Each helper is called with 0 for every filter argument, the value the screen
                    // uses for "all", so the day figures cover every table.
                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    // Like the other day commands, this one reloads List_Accumulates.
                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);
                    List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    // Lost and excess money are summed over each history's CheckOut, and null
                    // amounts count as 0. CheckOut itself must not be null, or the catch reports
                    // the failure.
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    // Total_Money loses the input money only when config.isMinusInputMoney is set,
                    // while Total_DoanhThu keeps the full figure. For revenue 5,000,000 and input
                    // 1,200,000, Total_Money is 3,800,000 and Total_DoanhThu is 5,000,000.
                    Total_Money = Temp_Calculated_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    // Total_Card_Money was set to 0 at the top of this command and is not set
                    // again here, so cash equals the revenue before any input deduction.
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    // The exception text is shown as it is, and the totals keep whatever values
                    // had been assigned before the failure.
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Moves the month window one month back. The current date is shifted by Count_Month
            // months, and the range then covers the whole month containing the business date found
            // that way.
            Order_Filter_Prev_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // Count_Month accumulates: two presses give -2, which AddMonths applies to
                    // today's date.
                    this.Count_Month--;
                    this.Count_Days = 0;

                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;

                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                    // Clearing the table selection makes the scroll loader ask for all tables
                    // again.
                    Selected_Table_Item = null;

                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // The month shift comes first and the early-morning check second. At 01:00 on
                    // 1 March, with opening 10:00 and Count_Month 0, the date becomes 28 February
                    // and the February window is shown. AddMonths clamps the day, so 31 March
                    // minus one month lands on the last day of February.
                    Temp_Start_Date = Temp_Start_Date.AddMonths(this.Count_Month);
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = Temp_Start_Date.AddDays(-1);
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }

                    // The month window starts on day 1 at opening time and ends on the day after
                    // the last day at closing time, or on the last day itself when closing is
                    // 23:59 or later than opening. For example, March with hours 10:00–02:00 runs
                    // from 1 March 10:00 to 1 April 02:00.
                    DateTime firstDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, 1);
                    // The round trips through the short date string keep firstDate and lastDate at
                    // midnight before the opening and closing times are added.
                    firstDate = Convert.ToDateTime(firstDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime lastDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, DateTime.DaysInMonth(Temp_ReDate.Year, Temp_ReDate.Month));
                    lastDate = Convert.ToDateTime(lastDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    lastDate = lastDate.AddDays(1);
                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        lastDate = lastDate.AddDays(-1);
                    }

                    firstDate += Temp_Start;
                    lastDate += Temp_End;

                    Start_Time_Filter = firstDate;
                    End_Time_Filter = lastDate;

                    Start_Date = firstDate;
                    End_Date = lastDate;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    // Every list and total for the month is loaded with the month bounds and 0 for
                    // each filter argument.
                    List_Accumulates = Get_Accumulates_By_Date(firstDate, lastDate, 0);

                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0, 0);

                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(firstDate, lastDate);

                    List_Input_Orders = Get_Input_Orders_By_Date(firstDate, lastDate, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(firstDate, lastDate, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    // This command does not clear Total_Card_Money, so the cash figure subtracts
                    // whatever card total the property still holds.
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Returns to the month that contains today's business date by resetting both offsets.
            // The window and totals are then worked out exactly as in the other month commands.
            Order_Filter_Current_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Count_Month = 0;
                    Count_Days = 0;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;

                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();

                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // Before opening time the business date is the previous day, which on the
                    // first of a month selects the previous month.
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = Temp_Start_Date.AddDays(-1);
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }

                    // With hours 08:00 to 22:00, April runs from 1 April 08:00 to 30 April 22:00,
                    // because a closing time later than the opening time keeps lastDate on the
                    // month's last day.
                    DateTime firstDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, 1);
                    firstDate = Convert.ToDateTime(firstDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime lastDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, DateTime.DaysInMonth(Temp_ReDate.Year, Temp_ReDate.Month));
                    lastDate = Convert.ToDateTime(lastDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    lastDate = lastDate.AddDays(1);
                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        lastDate = lastDate.AddDays(-1);
                    }
                    firstDate += Temp_Start;
                    lastDate += Temp_End;

                    Start_Time_Filter = firstDate;
                    End_Time_Filter = lastDate;

                    Start_Date = firstDate;
                    End_Date = lastDate;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    List_Accumulates = Get_Accumulates_By_Date(firstDate, lastDate, 0);

                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0, 0);

                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(firstDate, lastDate);

                    List_Input_Orders = Get_Input_Orders_By_Date(firstDate, lastDate, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(firstDate, lastDate, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    // Cash is the revenue before deduction minus whatever Total_Card_Money
                    // currently holds, since this command does not reset it.
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);

                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Moves the month window one month forward. From the current month, one press gives
            // Count_Month 1 and the window covers the next month.
            Order_Filter_Next_Months = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    this.Count_Month++;
                    this.Count_Days = 0;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Selected_Table_Item = null;

                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();

                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // With today 31 January, AddMonths(1) gives 28 or 29 February, so the window
                    // becomes February rather than skipping into March.
                    Temp_Start_Date = Temp_Start_Date.AddMonths(this.Count_Month);
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = Temp_Start_Date.AddDays(-1);
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }
                    DateTime firstDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, 1);
                    firstDate = Convert.ToDateTime(firstDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime lastDate = new DateTime(Temp_ReDate.Year, Temp_ReDate.Month, DateTime.DaysInMonth(Temp_ReDate.Year, Temp_ReDate.Month));
                    lastDate = Convert.ToDateTime(lastDate.ToShortDateString(), Current_Culture.DateTimeFormat);
                    // For February 2024 with hours 10:00 to 02:00, the last day, 29 February,
                    // becomes 1 March, and after the closing time is added the end is 1 March
                    // 02:00.
                    lastDate = lastDate.AddDays(1);
                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        lastDate = lastDate.AddDays(-1);
                    }
                    firstDate += Temp_Start;
                    lastDate += Temp_End;

                    Start_Time_Filter = firstDate;
                    End_Time_Filter = lastDate;

                    Start_Date = firstDate;
                    End_Date = lastDate;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    List_Accumulates = Get_Accumulates_By_Date(firstDate, lastDate, 0);

                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(firstDate, lastDate);
                    List_Input_Orders = Get_Input_Orders_By_Date(firstDate, lastDate, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(firstDate, lastDate, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(firstDate, lastDate, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Mirror of the next-day command. Count_Days decreases by one, so one press from Today
            // shows the previous business day.
            Order_Filter_Prev_Days = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Count_Days--;
                    Count_Month = 0;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Card_Money = 0;
                    Total_Cash_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // At 01:30 on the 5th, with opening 10:00 and Count_Days -1, the base day is
                    // the 4th and the day shown is the 3rd.
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }
                    Start_Date = Temp_ReDate + Temp_Start;
                    End_Date = Temp_End_Date + Temp_End;

                    // A negative Count_Days moves both ends back by the same number of days and
                    // keeps the opening and closing hours.
                    Start_Date = Start_Date.AddDays(this.Count_Days);
                    End_Date = End_Date.AddDays(this.Count_Days);

                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);

                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);
                    List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Resets both offsets and shows the current business day, the same range the screen
            // gets when the window loads.
            Order_Filter_Today = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Count_Days = 0;
                    Count_Month = 0;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Card_Money = 0;
                    Total_Cash_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Reset_Header_Value();
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Start
                    DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                    DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                    DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                    TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                    if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                    {
                        Temp_End_Date = Temp_End_Date.AddDays(-1);
                    }
                    // With opening 10:00 and closing 02:00, at 15:00 on the 4th, Start_Date is 4th
                    // 10:00 and End_Date is 5th 02:00. With closing 22:00, End_Date is 4th 22:00.
                    Start_Date = Temp_ReDate + Temp_Start;
                    End_Date = Temp_End_Date + Temp_End;

                    Start_Time_Filter = Start_Date;
                    End_Time_Filter = End_Date;

                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);

                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0, 0);
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);

                    List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    // Total_Card_Money was zeroed at the top of this command, so cash equals the
                    // revenue before any input deduction.
                    Total_Cash_Money = Temp_Total_Money - Total_Card_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Loads one more page of bills into the order list when it scrolls. The control sent
            // with the scroll is stored in This_OrderUC, which the filter and delete commands
            // later reset to page 1. Any exception, including one from a null p, is caught and
            // ignored without a message.
            Scroll_Order_Load_More = new RelayCommand<Passing_Scroll>((p) => { return true; }, (p) =>
            {
                try
                {
                    // The selected game order is cleared before the next page is loaded.
                    Selected_Game_Orders_Item = null;

                    This_OrderUC = p.OrderUC_Control;
                    int Page = p.Page;
                    // Pages hold 30 bills. Bills with Play_Paid from Start_Date inclusive to
                    // End_Date exclusive are counted: 61 bills give 61 / 30 = 2.03, rounded up to
                    // 3 pages. A request past the last page loads nothing, and the count ignores
                    // the table selection.
                    var Acc = DataProvider.Ins.Data.Accumulates.Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date);
                    var Nx = Convert.ToInt32(Math.Ceiling(Acc.Count() / 30f));
                    if (Page <= Nx)
                    {
                        // With no table selected, the loader gets table id 0, the "all" value.
                        if (Selected_Table_Item == null)
                        {
                            Get_Game_Orders_By_Date_Limit_Skip(Start_Date, End_Date, 0, Page);
                        }
                        else
                        {
                            Get_Game_Orders_By_Date_Limit_Skip(Start_Date, End_Date, Selected_Table_Item.Id, Page);
                        }
                    }
                }
                catch (Exception e)
                {

                }
            });

            //Windows Loaded Action
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Initial load of the screen. Besides the current business-day range and its
                // totals, it builds the lookup lists for invoice status, events, users and tables.
                // It uses a local context for Club_Info and the lists, while the totals come from
                // the Get_* helpers.
                try
                {
                    using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                    {
                        // config is loaded here, and each range command reads
                        // config.isMinusInputMoney from it.
                        config = ConfigManager.LoadConfig();
                        if (This_OrderUC != null) This_OrderUC.Page = 1;
                        Count_Days = 0;
                        Count_Month = 0;
                        Total_DoanhThu = 0;
                        Total_Money = 0;
                        Total_Game_Money = 0;
                        // The status list has a fixed "all" entry with Id 0 and two statuses with
                        // Ids 1 and -1.
                        List_Status_Invoice = new ObservableCollection<Status_Invoice>
                        {
                            new Status_Invoice { Id = 0, Status_Name = "Tất Cả" },
                            new Status_Invoice { Id = 1, Status_Name = "Đã Tạo HĐĐT" },
                            new Status_Invoice { Id = -1, Status_Name = "Chưa Tạo HĐĐT" }
                        };
                        Total_Product_Money = 0;
                        Total_Discount_Games = 0;
                        Total_Discount_Products = 0;
                        Total_Minus_Accumulates = 0;
                        Total_Lost_Money = 0;
                        Total_Card_Money = 0;
                        Total_Cash_Money = 0;
                        Total_Excess_Money = 0;
                        Total_Input_Product_Money = 0;
                        Total_Count_Minutes = 0;
                        Reset_Header_Value();
                        List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
                        //Check Start Times
                        Lorrovan.Models.Club_Info Current_Club_Info = db.Club_Info.SingleOrDefault();
                        // The club row is read through the local context and must exist with both
                        // times set; otherwise the catch shows the error.
                        TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                        TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                        //Start
                        DateTime Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Current_Club_Info.Start_Time.Value.TimeOfDay) Temp_Start_Date = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                        DateTime Temp_ReDate = Convert.ToDateTime(Temp_Start_Date.ToShortDateString(), Current_Culture.DateTimeFormat);
                        DateTime Temp_End_Date = Convert.ToDateTime(Temp_Start_Date.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat);
                        TimeSpan OneHalfDone = new TimeSpan(23, 59, 0);

                        if (Temp_End == OneHalfDone || Temp_End > Temp_Start)
                        {
                            Temp_End_Date = Temp_End_Date.AddDays(-1);
                        }
                        Start_Date = Temp_ReDate + Temp_Start;
                        End_Date = Temp_End_Date + Temp_End;

                        Start_Time_Filter = Start_Date;
                        End_Time_Filter = End_Date;

                        //Get All Events
                        List_Events_Discount = new ObservableCollection<Event_Discounts>();
                        // The "all" entry goes first, and the events follow with the newest
                        // Create_Date first and ties in name order.
                        List_Events_Discount.Add(new Event_Discounts { Id = 0, Event_Name = "Tất Cả" });
                        var List_Event_Discounts_Sortby_Create_Time_And_Name = db.Event_Discounts.OrderByDescending(x => x.Create_Date).ThenBy(x => x.Event_Name).ToList();
                        foreach (var i in List_Event_Discounts_Sortby_Create_Time_And_Name)
                        {
                            List_Events_Discount.Add(i);
                        }

                        //Get All Users
                        List_Users = new ObservableCollection<User>(db.Users);
                        // For users and tables, the "all" entry with Id 0 is appended after the
                        // database rows.
                        List_Users.Add(new User { Id = 0, Real_Name = "Tất Cả" });

                        //Get All Tables
                        List_Table = new ObservableCollection<Table>(db.Tables);
                        List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất Cả" });

                        List_Accumulates = Get_Accumulates_By_Date(Start_Date, End_Date, 0);

                        long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0, 0);
                        List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);

                        List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                        long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, 0, 0, 0);
                        long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                        foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                        {
                            if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                            if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                        }
                        long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);

                        long Temp_Calculated_Money = Temp_Total_Money;

                        //Remove Input Money if the configuration says so
                        if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                        Total_Money = Temp_Calculated_Money;
                        Total_DoanhThu = Temp_Total_Money;
                        // Here cash is taken from Total_Money, which is after the optional input
                        // deduction, and Total_Card_Money was set to 0 above.
                        Total_Cash_Money = Total_Money - Total_Card_Money;
                        Total_Count_Minutes = Temp_Total_Minutes;
                        Total_Product_Money = Temp_Product_Money;
                        Total_Discount_Games = Temp_Discount_Game;
                        Total_Discount_Products = Temp_Discount_Product;
                        Total_Minus_Accumulates = Temp_Minus_Accumulate;
                        Total_Plus_Accumulates = Temp_Plus_Accumulate;
                        Total_Lost_Money = Temp_Lost_Money;
                        Total_Excess_Money = Temp_Excess_Money;
                        Total_Input_Product_Money = Temp_Total_Input_Money;

                        int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                        int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                    }
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

            // Applies the date and time pickers and the table and event selections. The totals are
            // recomputed for that range without changing the offsets, which are reset to 0.
            Order_Filter = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    if (This_OrderUC != null) This_OrderUC.Page = 1;
                    Count_Days = 0;
                    Count_Month = 0;
                    Total_Money = 0;
                    Total_Game_Money = 0;
                    Total_Product_Money = 0;
                    Total_Discount_Games = 0;
                    Total_Discount_Products = 0;
                    Total_Minus_Accumulates = 0;
                    Total_Lost_Money = 0;
                    Total_Card_Money = 0;
                    Total_Cash_Money = 0;
                    Total_Excess_Money = 0;
                    Total_Input_Product_Money = 0;
                    Total_Count_Minutes = 0;
                    Reset_Header_Value();
                    int EventId = 0, Table_Id = 0;
                    if (Selected_Event_Discount != null) EventId = Selected_Event_Discount.Id;
                    if (Selected_Table_Item != null) Table_Id = Selected_Table_Item.Id;
                    // Each end keeps its date from Start_Date or End_Date and takes its time from
                    // the matching time filter. End_Date 5 March 02:00 with End_Time_Filter 03:00
                    // becomes 5 March 03:00.
                    Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                    End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                    List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();

                    //Check Club Inos
                    Lorrovan.Models.Club_Info Current_Club_Info = DataProvider.Ins.Data.Club_Info.SingleOrDefault();
                    // These reads still require a single Club_Info row with both times set;
                    // otherwise the catch reports the error before any total is computed.
                    TimeSpan Temp_Start = Current_Club_Info.Start_Time.Value.TimeOfDay;
                    TimeSpan Temp_End = Current_Club_Info.End_Time.Value.TimeOfDay;
                    //Get All Tables
                    List_Table = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                    List_Table.Add(new Table { Id = 0, Vn_Table_Name = "Tất cả" });

                    //Get Total Money From Accumulates
                    long Temp_Total_Money = Get_Total_Money_From_Accumulates_By_Date(Start_Date, End_Date, Table_Id, 0, EventId, 0);

                    //Query to Check Out Historys
                    List_CheckOut_Historys = Get_CheckOut_Historys_By_Date(Start_Date, End_Date);

                    // EventId goes only to the total-money call. The other helpers get Table_Id
                    // and zeros, and the checkout histories and input orders cover the whole range
                    // without the table or event filter.
                    List_Input_Orders = Get_Input_Orders_By_Date(Start_Date, End_Date, 0);
                    long Temp_Total_Minutes = Get_Total_Count_Minutes_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Product_Money = Get_Total_Product_Money_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Discount_Game = Get_Total_Discount_Game_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Discount_Product = Get_Total_Discount_Product_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Minus_Accumulate = Get_Total_Minus_Accumulates_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Plus_Accumulate = Get_Total_Plus_Accumulates_By_Date(Start_Date, End_Date, Table_Id, 0, 0);
                    long Temp_Lost_Money = 0, Temp_Excess_Money = 0;
                    foreach (Lorrovan.Models.Cus_Checkout_Historys vm in List_CheckOut_Historys)
                    {
                        if (vm.CheckOut.Lost_Money != null) Temp_Lost_Money += vm.CheckOut.Lost_Money.Value;
                        if (vm.CheckOut.Excess_Money != null) Temp_Excess_Money += vm.CheckOut.Excess_Money.Value;
                    }
                    long Temp_Total_Input_Money = Get_Total_Input_Orders_By_Date(Start_Date, End_Date, 0);

                    long Temp_Calculated_Money = Temp_Total_Money;

                    //Remove Input Money if the configuration says so
                    if (config.isMinusInputMoney) Temp_Calculated_Money -= Temp_Total_Input_Money;

                    Total_Money = Temp_Calculated_Money;
                    Total_DoanhThu = Temp_Total_Money;
                    // Cash is derived from Total_Money, after the optional input deduction, minus
                    // a card total that was set to 0 above.
                    Total_Cash_Money = Total_Money - Total_Card_Money;
                    Total_Count_Minutes = Temp_Total_Minutes;
                    Total_Product_Money = Temp_Product_Money;
                    Total_Discount_Games = Temp_Discount_Game;
                    Total_Discount_Products = Temp_Discount_Product;
                    Total_Minus_Accumulates = Temp_Minus_Accumulate;
                    Total_Plus_Accumulates = Temp_Plus_Accumulate;
                    Total_Lost_Money = Temp_Lost_Money;
                    Total_Excess_Money = Temp_Excess_Money;
                    Total_Input_Product_Money = Temp_Total_Input_Money;

                    int Temp_Fixed_Costs_Month = Get_Total_Fixed_Cost_In_Month();
                    int Temp_Salary_Month = Get_Total_Salary(Start_Date, End_Date);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            });

        }
    }
}
