/*
 * Computes report totals for a date window and deletes the invoices that match the screen's
 * filters. The sum helpers filter rows with Created_Date in the half-open range [start, end) and
 * treat an Id of 0 as no filter on that column. The three database sum helpers each open their own
 * context and store the sum in a view-model property before returning it, while the fixed-cost and
 * salary helpers read through the shared DataProvider context. The delete handler checks
 * permission, counts the matches and asks twice for confirmation on the UI thread. It then hands
 * the deletion to a background thread that runs inside one database transaction, reports progress
 * through the dispatcher and reloads through Order_Filter on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data.Entity;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
  internal partial class NewOrderViewModels : BaseViewModels
  {
    /// <summary>
    /// Choice in the invoice-status filter; the delete handler reads only Id from the selection,
    /// where 1 and -1 pick a status and any other value leaves status unfiltered.
    /// </summary>
    public class Status_Invoice
    {
      public int Id { get; set; }
      public string Status_Name { get; set; }
    }
    private class EventDiscountInfo
    {
      public string Event_Name { get; set; }
      public int? Event_Type { get; set; }
      public int? Discount_Product { get; set; }
      public int? Id_Staff { get; set; }
    }
    /// <summary>
    /// Id_Customer is text here, as on Game_Orders, whereas ProductData holds it as int?.
    /// </summary>
    private class GameData
    {
      public int Id { get; set; }
      public int? Id_Table { get; set; }
      public int? Id_Staff { get; set; }
      public string Id_Customer { get; set; }
      public int? Price_Game { get; set; }
    }
    private class ProductData
    {
      public int Id { get; set; }
      public int? Id_Table { get; set; }
      public int? Id_Staff { get; set; }
      public int? Id_Customer { get; set; }
      public int? Product_Price { get; set; }
    }
    /// <summary>
    /// Sums A_Plus over Accumulates in [Start_Date, End_Date), and each Id argument of 0 skips its
    /// filter. The nullable Sum yields null when no row matches, which becomes 0, and the result is
    /// also written to Total_Plus_Accumulates.
    /// </summary>
    public long Get_Total_Plus_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
    {
      using (var context = new BilliardsDatabaseEntities())
      {
        IQueryable<Accumulate> Query_All = context.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);

        if (Id_Table != 0)
          Query_All = Query_All.Where(c => c.Id_Table == Id_Table);
        if (Id_Paid_Staff != 0)
          Query_All = Query_All.Where(c => c.Id_Staff == Id_Paid_Staff);
        if (Id_Event != 0)
          Query_All = Query_All.Where(c => c.Id_Event == Id_Event);
        Total_Plus_Accumulates = Query_All.Sum(c => c.A_Plus) ?? 0;
        return Total_Plus_Accumulates;
      }
    }
    /// <summary>
    /// Uses the same filters as Get_Total_Plus_Accumulates_By_Date but sums Discount_Product
    /// instead, storing the result in Total_Discount_Products.
    /// </summary>
    public long Get_Total_Discount_Product_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
    {
      using (var context = new BilliardsDatabaseEntities())
      {
        IQueryable<Accumulate> Query_All = context.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);

        if (Id_Table != 0)
          Query_All = Query_All.Where(c => c.Id_Table == Id_Table);
        if (Id_Paid_Staff != 0)
          Query_All = Query_All.Where(c => c.Id_Staff == Id_Paid_Staff);
        if (Id_Event != 0)
          Query_All = Query_All.Where(c => c.Id_Event == Id_Event);
        Total_Discount_Products = Query_All.Sum(c => c.Discount_Product) ?? 0;
        return Total_Discount_Products;
      }
    }
    /// <summary>
    /// Wraps each checkout history in the window with a running Stt starting at 1, in whatever
    /// order the database returns the rows, since the query has no ordering.
    /// </summary>
    private ObservableCollection<Cus_Checkout_Historys> Get_CheckOut_Historys_By_Date(DateTime Start_Date, DateTime End_Date)
    {
      ObservableCollection<Cus_Checkout_Historys> customListCheckoutHistorys = new ObservableCollection<Cus_Checkout_Historys>();
      using (var context = new BilliardsDatabaseEntities())
      {
        var All = context.CheckOut_Historys.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date).ToList();
        int count_stt = 0;
        foreach (var item in All)
        {
          count_stt += 1;
          customListCheckoutHistorys.Add(new Cus_Checkout_Historys
          {
            Stt = count_stt,
            CheckOut = item
          });
        }
      }
      return customListCheckoutHistorys;
    }
    /// <summary>
    /// Returns input orders in the window, limited to one staff member unless Id_Paid_Staff is 0;
    /// the list is materialized before the context is disposed.
    /// </summary>
    private ObservableCollection<Input_Orders> Get_Input_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Paid_Staff)
    {
      using (var context = new BilliardsDatabaseEntities())
      {
        IQueryable<Input_Orders> Orders = context.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
        if (Id_Paid_Staff != 0)
          Orders = Orders.Where(c => c.Id_Staff == Id_Paid_Staff); // Lọc NV thu

        return new ObservableCollection<Input_Orders>(Orders.ToList());
      }
    }
    /// <summary>
    /// Sums Price_Order with the same filters as Get_Input_Orders_By_Date; an empty match gives 0,
    /// which is stored in Total_Input_Product_Money.
    /// </summary>
    private long Get_Total_Input_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Paid_Staff)
    {
      using (var context = new BilliardsDatabaseEntities())
      {
        IQueryable<Input_Orders> Orders = context.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);

        if (Id_Paid_Staff != 0)
          Orders = Orders.Where(c => c.Id_Staff == Id_Paid_Staff);
        Total_Input_Product_Money = Orders.Sum(c => c.Price_Order) ?? 0;
        return Total_Input_Product_Money;
      }
    }
    /// <summary>
    /// Adds Reason_Price over every Fixed_Cost row in the shared DataProvider context, skipping
    /// nulls, with no date filter applied; for example 500, null and 300 give 800.
    /// </summary>
    private int Get_Total_Fixed_Cost_In_Month()
    {
      int total_Fixed_Price = 0;
      var Fixed_Costs = DataProvider.Ins.Data.Fixed_Cost;
      foreach (var item in Fixed_Costs)
        if (item.Reason_Price != null)
          total_Fixed_Price += (int)item.Reason_Price;
      return total_Fixed_Price;
    }
    /// <summary>
    /// For each user with Active == 0, sums Salary_Day from that user's check-ins in [Start_Date,
    /// End_Date), then adjusts by error entries in the same window: Type 1 amounts are subtracted
    /// and all other types are added. Example: days of 200 and 200, a Type 1 entry of 50 and a Type
    /// 2 entry of 30 give 400 - 50 + 30 = 380.
    /// </summary>
    private int Get_Total_Salary(DateTime Start_Date, DateTime End_Date)
    {
      int Start_Date_Month = Start_Date.Month;
      int End_Date_Month = End_Date.Month;
      int Total_Salary = 0;
      var Employers = DataProvider.Ins.Data.Users.Where(c => c.Active == 0);
      foreach (var Employer in Employers)
      {
        int subsidies = 0;
        if (Employer.Salary != null)
          subsidies = (int)Employer.Salary;
        int staffSalary = 0;
        var staff_Checks = DataProvider.Ins.Data.User_Check_Times.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date && c.Id_Staff == Employer.Id);
        foreach (var item in staff_Checks)
          if (item.Salary_Day != null)
            staffSalary += (int)item.Salary_Day;
        int totalDamerces = 0;
        int totalAllowance = 0;
        var User_Check_Errors = DataProvider.Ins.Data.User_Check_Errors.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date && c.Id_Staff == Employer.Id);
        foreach (var item in User_Check_Errors)
        {
          if (item.Type == 1)
            totalAllowance += (int)item.Error_Price;
          else
            totalDamerces += (int)item.Error_Price;
        }
        Total_Salary += staffSalary - totalAllowance + totalDamerces;
      }
      return Total_Salary;
    }
    /// <summary>
    /// Zeroes the header totals so the next query starts from empty sums.
    /// </summary>
    private void Reset_Header_Value()
    {
      Total_Discount_Games = 0;
      Total_Count_Minutes = 0;
      Total_Discount_Products = 0;
      Total_Excess_Money = 0;
      Total_Game_Money = 0;
      Total_Input_Product_Money = 0;
      Total_Lost_Money = 0;
      Total_Plus_Accumulates = 0;
      Total_Minus_Accumulates = 0;
      Total_Money = 0;
      Total_Minus_Accumulates = 0;
      Total_Product_Money = 0;
      Total_Card_Money = 0;
      Total_Cash_Money = 0;
    }
    /// <summary>
    /// Works in two phases: on the calling UI thread it checks permission, builds the filter,
    /// counts matches and asks twice for confirmation, then a worker thread deletes inside a
    /// transaction. Any return before bgThread.Start leaves the database untouched.
    /// </summary>
    private void Delete_Bill_By_Filter_Click(object p)
    {
      try
      {
        User Current_User = null;
        using (var context = new BilliardsDatabaseEntities())
        {
          // The staff Id is read from Id_Login on the view model behind a newly created
          // LoginWindow; that window is never shown here.
          LoginWindow loinwindow = new LoginWindow(); var loinwindowvm = loinwindow.DataContext as LoginWindowViewModels;
          int? Id_Staff = loinwindowvm.Id_Login; Current_User = context.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();
          if (Current_User == null)
          {
            MessageBox.Show("Không tìm thấy thông tin người dùng!",
                           "Lỗi",
                           MessageBoxButton.OK,
                           MessageBoxImage.Error);
            return;
          }

          // Kiểm tra quyền 
          var Role = context.UserRoles.Where(c => c.Id == Current_User.Role).SingleOrDefault();
          // Access needs module 8 among the numbers of Module_Access. A null role is treated the
          // same as a missing permission.
          if (Role == null || !System.Text.RegularExpressions.Regex.Split(Role.Module_Access, @"\D+").Contains("8"))
          {
            // Because Module_Access is split on runs of non-digits, "3;8;10" passes while "18" or
            // "80" alone does not.
            MessageBox.Show("Bạn Chưa Có Quyền Xóa HĐ, Doanh Thu", "Không có quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
          }
        }
        // ============================================================
        // BƯỚC 2: LẤY THÔNG TIN LỌC
        // ============================================================
        DateTime startDate = Start_Date.Date + Start_Time_Filter.TimeOfDay;
        // Each bound joins the date part of the picker with the time of day from its time filter,
        // so a date at midnight with a time filter of 08:30 becomes that day at 08:30.
        DateTime endDate = End_Date.Date + End_Time_Filter.TimeOfDay;
        // A null selection maps to 0, which every query below treats as no filter on that column.
        int tableId = Selected_Table_Item?.Id ?? 0;
        int paidStaffId = Selected_Paid_Staff?.Id ?? 0;
        int eventId = Selected_Event_Discount?.Id ?? 0;
        int statusId = Selected_Status_Invoice?.Id ?? 0;

        // ============================================================
        // BƯỚC 3: ĐẾM SỐ LƯỢNG HÓA ĐƠN
        // ============================================================
        string tableName = Selected_Table_Item?.Vn_Table_Name ?? "Tất cả";
        string staffName = Selected_Paid_Staff?.Real_Name ?? "Tất cả";
        string eventName = Selected_Event_Discount?.Event_Name ?? "Tất cả";
        // These labels follow the status branches below: 1 and -1 are named, and any other value,
        // 0 included, means all statuses.
        string statusName = statusId == 1 ? "Đã Tạo HĐĐT" : statusId == -1 ? "Chưa Tạo HĐĐT" : "Tất cả";

        int checkoutCount = 0;
        using (var context = new BilliardsDatabaseEntities())
        {
          // Đếm tổng số checkout sẽ bị xóa
          var countQuery = context.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date < endDate);

          if (tableId != 0) countQuery = countQuery.Where(c => c.Id_Table == tableId);
          if (paidStaffId != 0) countQuery = countQuery.Where(c => c.Id_Staff == paidStaffId);
          if (eventId != 0) countQuery = countQuery.Where(c => c.Id_Event == eventId);

          // Filter theo trạng thái
          if (statusId == 1)
          {
            // Status 1 selects rows whose Customer_Status is null or 0, and status -1 selects
            // Customer_Status -1; rows with other status values match only when no status is
            // chosen.
            countQuery = countQuery.Where(c => c.Customer_Status == null || c.Customer_Status == 0);
          }
          else if (statusId == -1)
          {
            countQuery = countQuery.Where(c => c.Customer_Status == -1);
          }

          // This count runs in its own, separately disposed context, and it is the number shown in
          // both confirmations and in the final messages, even if rows change before the worker
          // reloads them.
          checkoutCount = countQuery.Count();
        }

        // With nothing matched, the handler stops before any confirmation or progress window.
        if (checkoutCount == 0)
        {
          MessageBox.Show(
              $"Không tìm thấy hóa đơn nào với điều kiện lọc này!",
              "Thông báo",
              MessageBoxButton.OK,
              MessageBoxImage.Information);
          return;
        }

        // ============================================================
        // BƯỚC 4: HIỂN THỊ CẢNH BÁO VỚI SỐ LƯỢNG
        // ============================================================
        var messageBuilder = new System.Text.StringBuilder();
        messageBuilder.AppendLine("BẠN ĐANG XÓA HÓA ĐƠN VỚI CÁC ĐIỀU KIỆN SAU:");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine($"📅 Thời gian: {startDate:dd/MM/yyyy HH:mm} → {endDate:dd/MM/yyyy HH:mm}");
        messageBuilder.AppendLine($"🏓 Bàn: {tableName}");
        messageBuilder.AppendLine($"👤 NV Thanh Toán: {staffName}");
        messageBuilder.AppendLine($"🎉 Sự Kiện: {eventName}");
        messageBuilder.AppendLine($"📋 Trạng Thái: {statusName}");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine($"⚠️ TỔNG SỐ HÓA ĐƠN SẼ BỊ XÓA: {checkoutCount:N0}");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine($"❌ SAU KHI XÓA, KHÔNG THỂ KHÔI PHỤC DỮ LIỆU!");

        var result = MessageBox.Show(
            messageBuilder.ToString(),
            "⚠️ CHÚ Ý - XÓA HÓA ĐƠN THEO BỘ LỌC",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer but Yes, including closing the box, cancels with nothing changed.
        if (result != MessageBoxResult.Yes)
          return;

        // ============================================================
        // BƯỚC 5: XÁC NHẬN LẦN 2 VỚI SỐ LƯỢNG
        // ============================================================
        var result2 = MessageBox.Show(
            $"BẠN THỰC SỰ CHẮC CHẮN MUỐN XÓA {checkoutCount:N0} HÓA ĐƠN?\n\n" +
            $"Thao tác này KHÔNG THỂ HOÀN TÁC!",
            "⛔ XÁC NHẬN LẦN CUỐI",
            MessageBoxButton.YesNo,
            MessageBoxImage.Error);

        if (result2 != MessageBoxResult.Yes)
          return;

        // ============================================================
        // BƯỚC 6: HIỂN THỊ CỬA SỔ PROGRESS
        // ============================================================
        Window progressWindow = new Window
        {
          Title = "Đang xóa hóa đơn...",
          Width = 450,
          Height = 180,
          WindowStartupLocation = WindowStartupLocation.CenterScreen,
          WindowStyle = WindowStyle.None,
          ResizeMode = ResizeMode.NoResize,
          Background = Brushes.White,
          Topmost = true
        };

        // The progress window is borderless, topmost and not resizable, and only the result step
        // on the dispatcher closes it.
        var panel = new StackPanel { Margin = new Thickness(20) };

        var titleText = new TextBlock
        {
          Text = $"Đang xóa {checkoutCount:N0} hóa đơn...",
          FontSize = 14,
          FontWeight = FontWeights.Bold,
          Margin = new Thickness(0, 0, 0, 10),
          HorizontalAlignment = HorizontalAlignment.Center
        };

        // The bar runs from 0 to 100 and is set to fixed steps (20, 50, 70, 75, 95) as stages
        // finish, not by row count.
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
          Foreground = Brushes.Gray
        };

        var warningText = new TextBlock
        {
          Text = "⚠️ KHÔNG đóng cửa sổ này!",
          FontSize = 11,
          Margin = new Thickness(0, 10, 0, 0),
          HorizontalAlignment = HorizontalAlignment.Center,
          Foreground = Brushes.Red,
          FontWeight = FontWeights.Bold
        };

        panel.Children.Add(titleText);
        panel.Children.Add(progressBar);
        panel.Children.Add(statusText);
        panel.Children.Add(warningText);

        progressWindow.Content = panel;
        // Show is non-modal and returns at once, so the handler goes on to start the worker while
        // the window stays open.
        progressWindow.Show();

        // ============================================================
        // BƯỚC 7: THỰC HIỆN XÓA VÀ HOÀN TIỀN (THREADING)
        // ============================================================
        Thread bgThread = new Thread(() =>
        {
          // These locals carry the outcome from the transaction block to the final dispatcher
          // call.
          bool deleteSuccess = false;
          string resultMessage = "";

          using (var context = new BilliardsDatabaseEntities())
          {
            // Tắt Auto DetectChanges để tăng tốc
            context.Configuration.AutoDetectChangesEnabled = false;

            // Both SaveChanges calls below run inside this transaction, so a failure at any step
            // undoes all of their writes.
            using (var transaction = context.Database.BeginTransaction())
            {
              // Any exception in the steps below rolls back the transaction and becomes
              // resultMessage instead of propagating.
              try
              {
                // CẬP NHẬT UI: Bắt đầu hoàn trả tiền
                Application.Current.Dispatcher.Invoke(() =>
                {
                  // The controls belong to the UI thread, so they are only changed through
                  // Dispatcher.Invoke, which blocks this worker until the update has run.
                  statusText.Text = "Đang lọc danh sách hóa đơn...";
                  progressBar.Value = 20;
                });

                // Lọc hóa đơn để xóa
                var queryToDelete = context.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date < endDate);

                // The filters are rebuilt here because the count query belonged to a context that
                // is already disposed.
                if (tableId != 0)
                  queryToDelete = queryToDelete.Where(c => c.Id_Table == tableId);

                if (paidStaffId != 0)
                  queryToDelete = queryToDelete.Where(c => c.Id_Staff == paidStaffId);

                if (eventId != 0)
                  queryToDelete = queryToDelete.Where(c => c.Id_Event == eventId);

                // Filter theo trạng thái
                if (statusId == 1)
                {
                  queryToDelete = queryToDelete.Where(c => c.Customer_Status == null || c.Customer_Status == 0);
                }
                else if (statusId == -1)
                {
                  queryToDelete = queryToDelete.Where(c => c.Customer_Status == -1);
                }

                // Loads the matching Accumulates into this context so they can be removed and
                // their Checkout_String, Game_Ids and Ouput_String values read below.
                var List_Checkout_Delete = queryToDelete.ToList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                  // Unlike the final messages, this text shows the count that was just reloaded.
                  statusText.Text = $"Đang xóa {List_Checkout_Delete.Count} hóa đơn...";
                  progressBar.Value = 50;
                });

                // ============================================================
                // XÓA CHECKOUT
                // ============================================================
                context.Accumulates.RemoveRange(List_Checkout_Delete);

                // XÓA CÁC BẢNG PHỤ THUỘC
                var checkoutString = List_Checkout_Delete.Select(c => c.Checkout_String).Where(s => s != null);
                // checkoutString is a lazy sequence over the loaded list with nulls dropped. Each
                // RemoveRange enumerates its query immediately, loading and marking the rows that
                // share a Checkout_String.
                context.CheckOut_Historys.RemoveRange(context.CheckOut_Historys.Where(c => checkoutString.Contains(c.Checkout_String)));
                context.Discount_Historys.RemoveRange(context.Discount_Historys.Where(c => checkoutString.Contains(c.Checkout_String)));
                context.Exchange_Histories.RemoveRange(context.Exchange_Histories.Where(c => checkoutString.Contains(c.Checkout_String)));

                Application.Current.Dispatcher.Invoke(() =>
                {
                  statusText.Text = "Đang hoàn lại khách...";
                  progressBar.Value = 70;
                });

                // ============================================================
                // CHUẨN BỊ DỮ LIỆU ĐỂ XÓA (Nhưng chưa xóa)
                // ============================================================

                // 1. Lấy danh sách checkout_string của checkout sẽ bị xóa
                var checkoutStringsToDelete = List_Checkout_Delete
                    .Select(c => c.Checkout_String)
                    .Where(s => s != null)
                    .ToList();

                // 2. Lấy Game_Ids từ checkout sẽ bị xóa (có giá trị)
                var gameIdsToDelete = List_Checkout_Delete
                    .Where(x => x.Game_Ids != null && x.Game_Ids != "")
                    .SelectMany(x => x.Game_Ids.Split(','))
                    .Where(x => int.TryParse(x.Trim(), out _))
                    .Select(x => int.Parse(x.Trim()))
                    .Distinct()
                    .ToList();

                // 3. Lấy Ouput_String từ checkout sẽ bị xóa (có giá trị)
                var ouputStringsToDelete = List_Checkout_Delete
                    .Where(x => !string.IsNullOrEmpty(x.Ouput_String))
                    .SelectMany(x => x.Ouput_String.Split(','))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();

                // 4. The checkouts removed above stay in the database until the save, so the
                // reference checks below skip them by Id.
                var checkoutIdsToDelete = List_Checkout_Delete.Select(c => c.Id).ToList();

                // ============================================================
                // BƯỚC 1: XÓA ORPHAN TRƯỚC (quan trọng!)
                // ============================================================

                // Lưu Id_Customer trước khi delete Game_Orders
                var customerIdsAffected = new List<int>();

                // 1.1. Lọc Game_Orders orphan cần xóa
                var gameOrdersToDelete = new List<Game_Orders>();

                // When any checkout to delete has a Checkout_String, Game_Orders are matched by it.
                // The Id branch is reached only when none has one.
                if (checkoutStringsToDelete.Count > 0)
                {
                  // Lọc theo checkout_string
                  var orphanByCheckout = context.Game_Orders
                      .Where(go => checkoutStringsToDelete.Contains(go.Checkout_String) || gameIdsToDelete.Contains(go.Id))
                      .Where(go => !context.Accumulates.Any(ac => ac.Game_Ids == go.Id.ToString() && !checkoutIdsToDelete.Contains(ac.Id)))
                      .ToList();

                  // A game order is left out of the delete list when any Accumulate outside this
                  // deletion has Game_Ids exactly equal to the order's Id as text. The comparison
                  // covers the whole string, so an Accumulate whose Game_Ids is "5,9" does not
                  // equal order 5's "5".
                  gameOrdersToDelete.AddRange(orphanByCheckout);
                }
                else
                {
                  // Lọc theo Id
                  var orphanById = context.Game_Orders
                      .Where(go => gameIdsToDelete.Contains(go.Id))
                      .Where(go => !context.Accumulates.Any(ac => ac.Game_Ids == go.Id.ToString() && !checkoutIdsToDelete.Contains(ac.Id)))
                      .ToList();

                  // gameIdsToDelete holds the values from each Game_Ids split on commas, trimmed,
                  // with non-numeric parts and repeats dropped, so "12, 7,x,12" gives 12 and 7; an
                  // empty list matches no order.
                  gameOrdersToDelete.AddRange(orphanById);
                }
                // Thu thập Customer affected để tính toán điểm sạch sẽ sau
                foreach (var go in gameOrdersToDelete)
                {
                  // Id_Customer is text, so values that do not parse as an int are skipped, and
                  // one customer can be added several times, once for each of their game orders
                  // being deleted.
                  if (int.TryParse(go.Id_Customer, out int idCustomer))
                  {
                    customerIdsAffected.Add(idCustomer);
                  }
                }

                // 1.2. Lọc Ouput_Orders orphan cần xóa
                var ouputOrdersToDelete = new List<Ouput_Orders>();

                // ouputStringsToDelete holds the comma-separated parts of each Ouput_String with
                // blanks and repeats dropped but no trimming, so "A1,,A2" gives "A1" and "A2".
                // When it is empty, no output order is deleted, and Output_Ids is compared to the
                // order's Id as text.
                if (ouputStringsToDelete.Count > 0)
                {
                  // Lọc theo ouput_string
                  var orphanByCheckout = context.Ouput_Orders
                      .Where(oo => ouputStringsToDelete.Contains(oo.Ouput_String))
                      .Where(oo => !context.Accumulates.Any(ac => ac.Output_Ids == oo.Id.ToString() && !checkoutIdsToDelete.Contains(ac.Id)))
                      .ToList();

                  ouputOrdersToDelete.AddRange(orphanByCheckout);
                }

                // ============================================================
                // BƯỚC 5: TÍNH TOÁN LẠI ĐIỂM TÍCH LŨY CHO CÁC KHÁCH HÀNG
                // ============================================================
                if (customerIdsAffected.Count > 0)
                {
                  // 5.1. Tính Total_Used từ Game_Orders còn lại
                  var customerIdStrings = customerIdsAffected.Select(i => i.ToString()).ToList(); // Game_Orders.Id_Customer là chuỗi
                  // The game orders picked above are removed only at the save, so they are left out here.
                  var gameOrderIdsToDelete = gameOrdersToDelete.Select(go => go.Id).ToList();
                  // Phân biệt: Discount_Point dùng Discount_Remaining, Accumulate_Point dùng Remaining
                  var usedByDiscountPoint = context.Game_Orders
                      .Where(go => go.Id_Customer != null && customerIdStrings.Contains(go.Id_Customer) && !gameOrderIdsToDelete.Contains(go.Id))
                      .Where(go => go.Discount_Point > 0 && go.Discount_Remaining.HasValue)
                      .Where(go => (go.Discount_Point - go.Discount_Remaining) > 0)
                      .Select(go => new
                      {
                        Id_Customer = go.Id_Customer,
                        Used = (go.Discount_Point - go.Discount_Remaining).Value
                      })
                      .ToList();

                  // Points used are counted in two disjoint ways: an order with a positive
                  // Discount_Point adds Discount_Point − Discount_Remaining, and an order with no
                  // Discount_Point adds Total_Point − Remaining. Only positive differences count,
                  // so Discount_Point 50 with 20 remaining adds 30.
                  var usedByAccumulatePoint = context.Game_Orders
                      .Where(go => go.Id_Customer != null && customerIdStrings.Contains(go.Id_Customer) && !gameOrderIdsToDelete.Contains(go.Id))
                      .Where(go => (go.Discount_Point == null || go.Discount_Point == 0) && go.Total_Point > 0 && go.Remaining.HasValue)
                      .Where(go => (go.Total_Point - go.Remaining) > 0)
                      .Select(go => new
                      {
                        Id_Customer = go.Id_Customer,
                        Used = (go.Total_Point - go.Remaining).Value
                      })
                      .ToList();

                  // Gộp lại và group by
                  var usedListAll = usedByDiscountPoint
                      .Concat(usedByAccumulatePoint)
                      .GroupBy(x => x.Id_Customer)
                      .Select(g => new
                      {
                        Id_Customer = g.Key,
                        TotalUsed = g.Sum(x => x.Used)
                      })
                      .ToList();

                  // Grouping by the Id_Customer string gives one summed TotalUsed per customer,
                  // and a customer whose remaining orders show no use gets no entry.
                  var usedList = usedListAll

                      .ToList();

                  // 5.2. Update từng Customer
                  foreach (var usedItem in usedList)
                  {
                    // int.Parse cannot fail here because every key came from an int's ToString
                    // through customerIdStrings.
                    var customer = context.Customers.Find(int.Parse(usedItem.Id_Customer));
                    if (customer != null)
                    {
                      // Tính sạch sẽ: (Tổng phát sinh + 0) - Đã sử dụng (tính ngược lại từ hệ quả thực tế)
                      int pureBalanceCalculated = (int)((customer.Total_Point ?? 0) + (customer.Used_Point ?? 0) - usedItem.TotalUsed);
                      // Nulls count as 0 and the balance is floored at 0: Total_Point 100,
                      // Used_Point 20 and TotalUsed 50 give 70, while a TotalUsed of 150 would
                      // give −30 and store 0.
                      customer.Pure_Point = pureBalanceCalculated < 0 ? 0 : pureBalanceCalculated;
                    }
                  }

                  // Reset TẤT CẢ khách hàng còn lại (không liên quan đến checkout bị xóa)
                  // Để đảm bảo đồng bộ triệt để không bị lệch số dư điểm
                  var usedCustomerIds = usedList.Select(u => u.Id_Customer).ToList();
                  // Loads and resets every customer not in usedList, including affected customers
                  // whose remaining orders show no use; this step runs only when some game order
                  // was picked for deletion.
                  var allOtherCustomers = context.Customers
                      .Where(c => !usedCustomerIds.Contains(c.Id.ToString()))
                      .ToList();

                  foreach (var customer in allOtherCustomers)
                  {
                    // For these customers, no usage is subtracted, so Total_Point 100 and
                    // Used_Point 20 give a Pure_Point of 120.
                    customer.Pure_Point = ((int)(customer.Total_Point ?? 0) + (int)(customer.Used_Point ?? 0));
                  }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                  statusText.Text = "Đang xóa OrderChit...";
                  progressBar.Value = 75;
                });

                Application.Current.Dispatcher.Invoke(() =>
                {
                  statusText.Text = $"Hoàn tất xóa... (Đã xóa {checkoutCount} Checkout)";
                  progressBar.Value = 95;
                });

                // Automatic change detection is off, so the Pure_Point edits above are found here.
                context.ChangeTracker.DetectChanges();
                // The first save writes the checkout and history removals and the Pure_Point
                // updates, which stay uncommitted until transaction.Commit.
                context.SaveChanges();

                // XÓA CÁC ORPHAN RECORD
                context.Game_Orders.RemoveRange(gameOrdersToDelete);
                context.Ouput_Orders.RemoveRange(ouputOrdersToDelete);

                // Game and output orders are removed in this second save, which also runs inside
                // the transaction.
                context.SaveChanges();
                // COMMIT TRANSACTION
                transaction.Commit();
                // deleteSuccess is set only after Commit returns, so a failing commit ends in the
                // rollback branch.
                deleteSuccess = true;
                resultMessage = $"Đã xóa {checkoutCount} hóa đơn thành công!";
              }
              catch (Exception ex)
              {
                // Rollback undoes both saves, and only the exception's Message text is kept for
                // the error dialog.
                transaction.Rollback();
                deleteSuccess = false;
                resultMessage = $"Lỗi khi xử lý: {ex.Message}";
              }
            }
          }

          // ============================================================
          // BƯỚC 8: HIỂN THỊ KẾT QUẢ VÀ RELOAD
          // ============================================================
          Application.Current.Dispatcher.Invoke(() =>
          {
            // Đóng cửa sổ progress
            progressWindow.Close();

            // The progress window is closed first, whatever the outcome, before either dialog
            // appears.
            if (deleteSuccess)
            {
              // Hiển thị thông báo thành công
              var successMessage = $"✅ ĐÃ XÓA THÀNH CÔNG!\n\n" +
                                 $"• Đã xóa: {checkoutCount} hóa đơn\n";

              // Order_Filter.Execute reloads the list only on success; on failure the screen keeps
              // its previous data.
              MessageBox.Show(
                  successMessage,
                  "✅ Thành Công",
                  MessageBoxButton.OK,
                  MessageBoxImage.Information);

              // Reload lại dữ liệu
              Order_Filter.Execute(null);
            }
            else
            {
              // Hiển thị lỗi
              MessageBox.Show(
                  $"❌ CÓ LỖI XẢY RA!\n\n{resultMessage}\n\nVui lòng kiểm tra lại!",
                  "❌ Lỗi",
                  MessageBoxButton.OK,
                  MessageBoxImage.Error);
            }
          });
        });

        // The handler returns as soon as the worker starts, and the outcome is reported later by
        // the dispatcher call inside the worker.
        bgThread.Start();
      }
      catch (Exception ex)
      {
        // This catch covers only the UI-thread steps up to starting the worker; an exception
        // thrown on the worker thread never reaches it.
        MessageBox.Show(
            $"❌ Lỗi không mong đợi:\n{ex.Message}",
            "Lỗi",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Writes the message and stack trace to the debug output as well as showing the dialog.
        System.Diagnostics.Debug.WriteLine($"[Delete_Bill_By_Filter] FATAL ERROR: {ex.Message}\n{ex.StackTrace}");
      }
    }
  }
}
