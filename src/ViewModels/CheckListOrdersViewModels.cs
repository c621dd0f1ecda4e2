/*
 * Builds stock-movement statistics for products and ingredients over a business-day window, and
 * the hours each table was played over a second window, for a WPF window bound to this view model.
 * WindowLoaded builds the type dropdown, derives both default windows from the club's start and
 * end times, and fills both product and ingredient lists. Order_Filter joins each date with its
 * time filter and reloads one or both lists depending on the selected type. The Excel export and
 * the printed slip do not query again; they read whatever the last load left in
 * List_Cust_Check_List_Orders and List_Cust_Check_List_Ingredients. Order_Filter_Table works only
 * on the second date pair and fills List_Table_Used.
 */
#pragma warning disable CS0169 // Trường hoặc sự kiện chưa được sử dụng
using Lorrovan.Models;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Windows.Media;
using System.Windows.Controls;
using System.Printing;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Animation;

using Table = Lorrovan.Models.Table;
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Each loader replaces a whole collection through its property setter, so bound views get a
    /// new collection and a change notification rather than item-by-item updates.
    /// </summary>
    internal class CheckListOrdersViewModels : BaseViewModels
    {
        #region INotifyPropertyChanged
        /// <summary>
        /// These fields back Start_Date and End_Date: the main report window used by the product
        /// and ingredient queries, the export file name, the sheet titles and the printed slip.
        /// </summary>
        DateTime _Start_Date;
        DateTime _End_Date;
        /// <summary>
        /// Holds the type dropdown choices; WindowLoaded fills it with two entries, Id_Type 1 for
        /// products and Id_Type 2 for ingredients.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Product_Or_Ingredient> List_Product_Or_Ingredient
        {
            get => _List_Product_Or_Ingredient;
            set
            {
                _List_Product_Or_Ingredient = value;
                OnPropertyChanged("List_Product_Or_Ingredient");
            }
        }
        /// <summary>
        /// Decides which loader Order_Filter runs and which list CreateFlowDocument prints; when it
        /// is null, Order_Filter loads both lists and the slip prints products.
        /// </summary>
        public Product_Or_Ingredient Selected_Product_Or_Ingredient_Item
        {
            get => _Selected_Product_Or_Ingredient_Item;
            set
            {
                _Selected_Product_Or_Ingredient_Item = value;
                OnPropertyChanged("Selected_Product_Or_Ingredient_Item");
            }
        }


        /// <summary>
        /// These fields back Start_Date2 and End_Date2, a second window read only by
        /// Filter_Table_Usage and kept apart from the product report window.
        /// </summary>
        DateTime _Start_Date2;
        DateTime _End_Date2;
        System.Collections.ObjectModel.ObservableCollection<Product_Or_Ingredient> _List_Product_Or_Ingredient;
        Product_Or_Ingredient _Selected_Product_Or_Ingredient_Item;

        /// <summary>
        /// Only the TimeOfDay of this value is used: Order_Filter keeps the date part of Start_Date
        /// and replaces its time with this one.
        /// </summary>
        public DateTime Start_Time_Filter
        {
            get => _Start_Time_Filter;
            set
            {
                _Start_Time_Filter = value;
                OnPropertyChanged("Start_Time_Filter");
            }
        }
        /// <summary>
        /// Only the TimeOfDay of this value is used, and it is joined with the date of Start_Date2
        /// in Filter_Table_Usage.
        /// </summary>
        public DateTime Start_Time_Filter2
        {
            get => _Start_Time_Filter2;
            set
            {
                _Start_Time_Filter2 = value;
                OnPropertyChanged("Start_Time_Filter2");
            }
        }

        /// <summary>
        /// Gives the time part of End_Date2 when the table filter runs.
        /// </summary>
        public DateTime End_Time_Filter2
        {
            get => _End_Time_Filter2;
            set
            {
                _End_Time_Filter2 = value;
                OnPropertyChanged("End_Time_Filter2");
            }
        }
        /// <summary>
        /// Gives the time part of End_Date when Order_Filter runs.
        /// </summary>
        public DateTime End_Time_Filter
        {
            get => _End_Time_Filter;
            set
            {
                _End_Time_Filter = value;
                OnPropertyChanged("End_Time_Filter");
            }
        }

        DateTime _Start_Time_Filter;
        DateTime _End_Time_Filter;

        DateTime _Start_Time_Filter2;
        DateTime _End_Time_Filter2;
        /// <summary>
        /// Result of Filter_Table_Usage: one row per table, ordered by played hours with the
        /// largest first, and numbered in that order.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TableGameInfo> List_Table_Used
        {
            get => _List_Table_Used;
            set
            {
                _List_Table_Used = value;
                OnPropertyChanged("List_Table_Used");
            }
        }

        /// <summary>
        /// Product rows from the last load; the Excel export reads them through the default
        /// collection view, and the slip reads them directly.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Cus_Check_List_Orders> List_Cust_Check_List_Orders
        {
            get => _List_Cust_Check_List_Orders;
            set
            {
                _List_Cust_Check_List_Orders = value;
                OnPropertyChanged("List_Cust_Check_List_Orders");
            }
        }
        /// <summary>
        /// Ingredient rows from the last load; Order_Filter replaces this with an empty collection
        /// when only products are chosen.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Cus_Check_List_Ingredients> List_Cust_Check_List_Ingredients
        {
            get => _List_Cust_Check_List_Ingredients;
            set
            {
                _List_Cust_Check_List_Ingredients = value;
                OnPropertyChanged("List_Cust_Check_List_Ingredients");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Cus_Product_Category> List_Cus_Product_Category
        {
            get => _List_Cus_Product_Category;
            set
            {
                _List_Cus_Product_Category = value;
                OnPropertyChanged("List_Cus_Product_Category");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Cus_Checkout_Historys> List_CheckOut_Historys
        {
            get => _List_CheckOut_Historys;
            set
            {
                _List_CheckOut_Historys = value;
                OnPropertyChanged("List_CheckOut_Historys");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Cus_Accumulates> List_Accumulates
        {
            get => _List_Accumulates;
            set
            {
                _List_Accumulates = value;
                OnPropertyChanged("List_Accumulates");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Cus_Ouput_Orders> List_Output_Orders
        {
            get => _List_Output_Orders;
            set
            {
                _List_Output_Orders = value;
                OnPropertyChanged("List_Output_Orders");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Cus_Game_Orders> List_Game_Orders
        {
            get => _List_Game_Orders;
            set
            {
                _List_Game_Orders = value;
                OnPropertyChanged("List_Game_Orders");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Table> List_Table
        {
            get => _List_Table;
            set
            {
                _List_Table = value;
                OnPropertyChanged("List_Table");
            }
        }
        /// <summary>
        /// Start of the product and ingredient window; the queries include rows with Created_Date
        /// equal to this value.
        /// </summary>
        public DateTime Start_Date
        {
            get => _Start_Date;
            set
            {
                _Start_Date = value;
                OnPropertyChanged("Start_Date");
            }
        }
        public DateTime Start_Date2
        {
            get => _Start_Date2;
            set
            {
                _Start_Date2 = value;
                OnPropertyChanged("Start_Date2");
            }
        }
        public DateTime End_Date2
        {
            get => _End_Date2;
            set
            {
                _End_Date2 = value;
                OnPropertyChanged("End_Date2");
            }
        }
        /// <summary>
        /// End of the product and ingredient window; the queries exclude rows with Created_Date
        /// equal to it, so the window is half-open.
        /// </summary>
        public DateTime End_Date
        {
            get => _End_Date;
            set
            {
                _End_Date = value;
                OnPropertyChanged("End_Date");
            }
        }
        #endregion
        #region ICommand - Action Button
        /// <summary>
        /// Reloads the statistics for the selected type over Start_Date..End_Date after joining in
        /// the time filters.
        /// </summary>
        public ICommand Order_Filter { get; set; }
        /// <summary>
        /// Recomputes table usage hours over Start_Date2..End_Date2.
        /// </summary>
        public ICommand Order_Filter_Table { get; set; }
        public ICommand WindowLoaded { get; set; }
        /// <summary>
        /// Writes both statistic lists as they are now into a two-sheet workbook.
        /// </summary>
        public ICommand Order_Filter_Excel { get; set; }
        /// <summary>
        /// Prints the list for the selected type as a narrow slip.
        /// </summary>
        public ICommand Print_Order_Check_List { get; set; }
        public ICommand Open_Inventory { get; set; }
        // Lưu current culture khi khởi tạo class
        private System.Globalization.CultureInfo Current_Culture = System.Globalization.CultureInfo.CurrentCulture;
        #endregion

        System.Collections.ObjectModel.ObservableCollection<TableGameInfo> _List_Table_Used;

        System.Collections.ObjectModel.ObservableCollection<Table> _List_Table;
        System.Collections.ObjectModel.ObservableCollection<Cus_Game_Orders> _List_Game_Orders;
        System.Collections.ObjectModel.ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        System.Collections.ObjectModel.ObservableCollection<Cus_Accumulates> _List_Accumulates;
        System.Collections.ObjectModel.ObservableCollection<Cus_Checkout_Historys> _List_CheckOut_Historys;
        System.Collections.ObjectModel.ObservableCollection<Cus_Product_Category> _List_Cus_Product_Category;
        System.Collections.ObjectModel.ObservableCollection<Cus_Check_List_Orders> _List_Cust_Check_List_Orders;
        System.Collections.ObjectModel.ObservableCollection<Cus_Check_List_Ingredients> _List_Cust_Check_List_Ingredients;

        /// <summary>
        /// Only wires the commands here; no data is loaded until the view runs WindowLoaded.
        /// </summary>
        public CheckListOrdersViewModels()
        {
            // Lệnh mở sổ kiểm kê
            Open_Inventory = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // The dialog blocks until it is closed, and nothing is reloaded afterwards, so the
                // shown figures stay as they were until a filter runs again.
                var inventoryWindow = new StocktakeWindow();
                inventoryWindow.ShowDialog();
            });

            #region Action - WindowLoaded
            // Sets the dropdown, both date windows and the first data load in one pass; everything
            // runs inside one context that is disposed when the block ends.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    // A new context is created per command and disposed at the end of it, so
                    // entities loaded here are detached once the command returns.
                    using (var Database = new BilliardsDatabaseEntities())
                    {
                        // Initialize dropdown list
                        List_Product_Or_Ingredient = new System.Collections.ObjectModel.ObservableCollection<Product_Or_Ingredient>();
                        // The dropdown offers only types 1 and 2; with Product_Item selected
                        // first, the initial selection shows products while the initial load below
                        // fills both lists.
                        Product_Or_Ingredient Product_Item = new Product_Or_Ingredient();
                        Product_Item.Id_Type = 1; // Product
                        Product_Item.Name_Type = "Sản Phẩm";
                        List_Product_Or_Ingredient.Add(Product_Item);

                        Product_Or_Ingredient Ingredient_Item = new Product_Or_Ingredient();
                        Ingredient_Item.Id_Type = 2; // Ingredient
                        Ingredient_Item.Name_Type = "Nguyên Vật Liệu";
                        List_Product_Or_Ingredient.Add(Ingredient_Item);

                        Selected_Product_Or_Ingredient_Item = Product_Item;


                        // SingleOrDefault expects at most one Club_Info row and throws if there
                        // are more; the outer catch shows that message.
                        Club_Info Info = Database.Club_Info.SingleOrDefault();

                        // Get current time (đã được đồng bộ chính xác)
                        var now = PreciseClockService.Instance.CurrentTime.DateTime;
                        
                        // Lấy giờ bắt đầu và giờ kết thúc từ Club_Info
                        TimeSpan Start_Time = Info.Start_Time.Value.TimeOfDay;
                        // Start_Time and End_Time must both have values, because .Value throws
                        // when either is null; only their time of day is used.
                        TimeSpan End_Time = Info.End_Time.Value.TimeOfDay;
                        
                        // Nếu giờ hiện tại < giờ bắt đầu → ngày làm việc bắt đầu từ hôm qua
                        // Nếu giờ hiện tại >= giờ bắt đầu → ngày làm việc bắt đầu từ hôm nay
                        DateTime lastStartTimeReference = now;
                        
                        // Picks the business day. With Start_Time 08:00 and End_Time 02:00, a
                        // clock of 01:30 belongs to the day that began yesterday, so the window is
                        // yesterday 08:00 to today 02:00. At 09:00 it is today 08:00 to tomorrow
                        // 02:00.
                        if (PreciseClockService.Instance.CurrentTime.DateTime.TimeOfDay < Info.Start_Time.Value.TimeOfDay)
                        {
                            // Stepping back one day makes 01:30 fall inside the window that opened
                            // at 08:00 the previous day.
                            lastStartTimeReference = PreciseClockService.Instance.CurrentTime.DateTime.AddDays(-1);
                        }
                        
                        // Ngày bắt đầu và ngày kết thúc (ngày tiếp theo)
                        string lastStartDateString = Convert.ToDateTime(lastStartTimeReference.ToShortDateString(), Current_Culture.DateTimeFormat).ToShortDateString();
                        // Formatting as a short date and parsing it back with the same culture
                        // drops the time and leaves midnight of that day. The end is always the
                        // following day, so a 08:00 start with a 23:00 end gives a window of 39
                        // hours.
                        string lastStartDateEndString = Convert.ToDateTime(lastStartTimeReference.AddDays(1).ToShortDateString(), Current_Culture.DateTimeFormat).ToShortDateString();

                        // Tính giờ bắt đầu: Ngày bắt đầu + Start_Time
                        Start_Date = Convert.ToDateTime(lastStartDateString, Current_Culture.DateTimeFormat) + Start_Time;
                        // Tính giờ kết thúc: Ngày tiếp theo + End_Time
                        End_Date = Convert.ToDateTime(lastStartDateEndString, Current_Culture.DateTimeFormat) + End_Time;

                        // Filter fields controlled
                        Start_Time_Filter = Start_Date;
                        // The time pickers start from the same instants as the dates, so the first
                        // filter run reproduces this window.
                        End_Time_Filter = End_Date;

                        // The table window starts out the same as the product window, but each is
                        // changed and filtered on its own after that.
                        Start_Date2 = Convert.ToDateTime(lastStartDateString, Current_Culture.DateTimeFormat) + Start_Time;
                        End_Date2 = Convert.ToDateTime(lastStartDateEndString, Current_Culture.DateTimeFormat) + End_Time;
                        Start_Time_Filter2 = Start_Date2;
                        End_Time_Filter2 = End_Date2;

                        try
                        {
                            // The filters were just copied from these dates, so this leaves the
                            // values unchanged here; it mirrors the step Order_Filter does before
                            // loading.
                            Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                            End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;

                            // Load products on window load
                            LoadProductStatistics(Database, Start_Date, End_Date);
                        }
                        catch (Exception ex)
                        {
                            // This inner catch reports load errors while the dropdown and both
                            // windows set above stay in place.
                            System.Windows.MessageBox.Show(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            #endregion

            #region Action - Order_Filter_Excel
            // Exports the lists already in memory, so the file matches the last filter run rather
            // than what the pickers show now. The name carries both window ends as yyyyMMdd_HHmm.
            Order_Filter_Excel = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    SaveFileDialog sfd = new SaveFileDialog
                    {
                        Filter = "Excel (*.xlsx)|*.xlsx",
                        DefaultExt = ".xlsx",
                        FileName = $"ThongKe_{Start_Date:yyyyMMdd_HHmm}_{End_Date:yyyyMMdd_HHmm}.xlsx"
                    };

                    // Cancelling the dialog returns before any workbook is built or written.
                    if (sfd.ShowDialog() != true) return;

                    string fileName = sfd.FileName;


                    // The package is built in memory, and its bytes are written to disk only after
                    // both sheets are complete.
                    using (var excelPackage = new OfficeOpenXml.ExcelPackage())
                    {
                        excelPackage.Workbook.Properties.Author = "BilBo";
                        excelPackage.Workbook.Properties.Title = "Thống Kê Đồ";

                        // Sheet Sản Phẩm
                        var wsProduct = excelPackage.Workbook.Worksheets.Add("Sản Phẩm");
                        // Both sheets are always written whatever type is selected, so a list that
                        // Order_Filter emptied gives a sheet with only the title and header rows.
                        ExportProductsToExcel(wsProduct, "Thống Kê Sản Phẩm");

                        // Sheet Nguyên Vật Liệu
                        var wsIngredient = excelPackage.Workbook.Worksheets.Add("Nguyên Vật Liệu");
                        ExportIngredientsToExcel(wsIngredient, "Thống Kê Nguyên Vật Liệu");

                        // Any existing file with that name is replaced; if another program holds
                        // it open, the IOException goes to the dedicated message below.
                        File.WriteAllBytes(fileName, excelPackage.GetAsByteArray());
                    }

                    // UseShellExecute opens the saved workbook in whatever application the system
                    // links to .xlsx files.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fileName,
                        UseShellExecute = true
                    });

                }
                catch (IOException)
                {
                    // Handles write failures on their own, so the user is asked to close the file
                    // rather than shown the raw exception text.
                    System.Windows.MessageBox.Show("Không thể ghi file. Có thể file đang được mở, hãy đóng file Excel rồi thử lại.");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Action - Print_Order_Check_List
            // The slip lists products or ingredients depending on the dropdown; it reads the lists
            // from the last load and does not query them again.
            Print_Order_Check_List = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    using (var Database = new BilliardsDatabaseEntities())
                    {
                        var List_Fixed_Cost = Database.Fixed_Cost.ToList();
                        // The printer name comes from the first Fixed_Cost row whose Reason_Price
                        // is 2, taken from its Reason_Name; with no such row the name is empty.
                        var SelectedPrintingMachine = List_Fixed_Cost.FirstOrDefault(c => c.Reason_Price == 2)?.Reason_Name ?? "";

                        // CreateFlowDocument reads the current selection, Start_Date, End_Date and
                        // both statistic lists.
                        FlowDocument flowDocument = CreateFlowDocument();
                        flowDocument.Name = "FlowDoc";

                        IDocumentPaginatorSource idpSource = flowDocument;
                        PrintDialog printDialog = new PrintDialog();

                        if (!string.IsNullOrEmpty(SelectedPrintingMachine))
                        {
                            // The queue is looked up by name on the local print server; a name
                            // that does not exist throws, and the catch below shows that message.
                            PrintServer myPrintServer = new PrintServer();
                            PrintQueue pq = new PrintQueue(myPrintServer, SelectedPrintingMachine);
                            printDialog.PrintQueue = pq;
                        }

                        // Sends the document straight to the queue without showing the dialog;
                        // with no stored name, the dialog's default queue is used.
                        printDialog.PrintDocument(idpSource.DocumentPaginator, "");
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Action - Order_Filter
            // The statistics are always recomputed from the database; nothing is cached between
            // runs.
            Order_Filter = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                try
                {
                    using (var Database = new BilliardsDatabaseEntities())
                    {

                        // Filter fields controlled
                        Start_Date = Start_Date.Date + Start_Time_Filter.TimeOfDay;
                        // Together with the line above, this keeps the date chosen for each end
                        // and takes the time from the time picker. For example, a start on day D
                        // at 08:00 with a filter time of 10:30 becomes D 10:30.
                        End_Date = End_Date.Date + End_Time_Filter.TimeOfDay;
                        
                        // Filter based on selected type
                        if (Selected_Product_Or_Ingredient_Item != null)
                        {
                            // Case 0, any other value and a null selection all load both lists.
                            // Cases 1 and 2 load one list and empty the other, because the export
                            // and the slip read both collections.
                            switch (Selected_Product_Or_Ingredient_Item.Id_Type)
                            {
                                case 0: // All
                                    LoadProductStatistics(Database, Start_Date, End_Date);
                                    break;
                                case 1: // Product only
                                    LoadProductStatisticsOnly(Database, Start_Date, End_Date);
                                    // Replacing the list with an empty collection rather than null
                                    // lets the export's view and the slip's Count check both see
                                    // zero rows.
                                    List_Cust_Check_List_Ingredients = new ObservableCollection<Cus_Check_List_Ingredients>();
                                    break;
                                case 2: // Ingredient only
                                    LoadIngredientStatistics(Database, Start_Date, End_Date);
                                    List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders>();
                                    break;
                                default:
                                    LoadProductStatistics(Database, Start_Date, End_Date);
                                    break;
                            }
                        }
                        else
                        {
                            LoadProductStatistics(Database, Start_Date, End_Date);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
            #endregion
            #region Action - Order_Filter_Table
            // Delegates to Filter_Table_Usage, which takes the command parameter without using it.
            Order_Filter_Table = new RelayCommand<object>((p) => { return true; }, Filter_Table_Usage);
            #endregion
        }

        /// <summary>
        /// Lays out the fixed top of a sheet: row 1 holds the title with the window merged across
        /// one cell per header, and row 2 holds the headers. Callers write data from row 3 on.
        /// </summary>
        private void WriteSheetHeader(ExcelWorksheet ws, string title, string[] headers, System.Drawing.Color headerColor)
        {
            // Font chung toàn sheet
            ws.Cells.Style.Font.Name = "Times New Roman";
            // Setting the font on ws.Cells applies it to the whole sheet, including the data cells
            // written later.
            ws.Cells.Style.Font.Size = 11;

            // The number of headers sets the merge width; for example, six headers merge A1
            // through F1.
            int colCount = headers.Length;

            // Dòng tiêu đề chính
            ws.Cells[1, 1].Value = $"{title} từ {Start_Date:HH:mm dd/MM/yyyy} đến {End_Date:HH:mm dd/MM/yyyy}";
            var titleRange = ws.Cells[1, 1, 1, colCount];
            titleRange.Merge = true;
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.Size = 13;
            titleRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Dòng header cột
            for (int c = 0; c < colCount; c++)
            {
                // EPPlus cells are 1-based, so header c goes into column c + 1 of row 2.
                var cell = ws.Cells[2, c + 1];
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(headerColor);
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                cell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                cell.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                cell.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Writes one row per product in six columns: position, name, category, bought, sold and
        /// the product's current stock.
        /// </summary>
        private void ExportProductsToExcel(ExcelWorksheet ws, string title)
        {
            string[] headers = { "STT", "Tên Sản Phẩm", "Danh Mục", "Số Lượng Mua", "Số Lượng Bán", "Số Lượng Hiện Tại" };
            WriteSheetHeader(ws, title, headers, System.Drawing.Color.LightBlue);

            // Starts at the header row so the first increment writes row 3; afterwards, row holds
            // the last data row.
            int row = 2;
            // Reading through the default view keeps the order and filtering a bound grid has
            // applied. A null list gives a null view, and that case becomes an empty sequence.
            ICollectionView view = CollectionViewSource.GetDefaultView(List_Cust_Check_List_Orders);
            var rows = (view != null ? view.Cast<Cus_Check_List_Orders>() : Enumerable.Empty<Cus_Check_List_Orders>()).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                row++;
                var order = rows[i];
                int col = 1;
                // The position number follows the view's order and starts at 1.
                ws.Cells[row, col++].Value = i + 1;
                ws.Cells[row, col++].Value = order.Product_Categorys.Vn_Product_Name;
                ws.Cells[row, col++].Value = order.Category_Name;
                ws.Cells[row, col++].Value = order.Sum_Input;
                ws.Cells[row, col++].Value = order.Sum_Ouput;
                // A product with no stored quantity is written as 0.
                ws.Cells[row, col++].Value = order.Product_Categorys.Quantity ?? 0;
            }

            // row reaches 3 only when at least one data row was written, so the borders are drawn
            // only for an actual data block.
            if (row >= 3)
            {
                var dataRange = ws.Cells[3, 1, row, headers.Length];
                dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            }

            // Math.Max keeps the range valid when there are no data rows; without it, row 2 would
            // make the range run backwards from row 3.
            ws.Cells[3, 1, Math.Max(row, 3), 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Cells[ws.Dimension.Address].AutoFitColumns();
            // Column 1 is set to a fixed width after the autofit so the narrow position column
            // does not take its width from the autofit pass.
            ws.Column(1).Width = 6; // STT đủ hiển thị "1"
            // Freezing at row 3, column 1 keeps the title and header rows in view while the data
            // scrolls.
            ws.View.FreezePanes(3, 1);
        }

        /// <summary>
        /// Writes one row per ingredient in five columns: position, name, bought, used and stock,
        /// with the same header layout as the product sheet.
        /// </summary>
        private void ExportIngredientsToExcel(ExcelWorksheet ws, string title)
        {
            string[] headers = { "STT", "Tên Nguyên Vật Liệu", "Số Lượng Mua", "Số Lượng Tiêu Thụ", "Số Lượng Tồn Kho" };
            WriteSheetHeader(ws, title, headers, System.Drawing.Color.LightGreen);

            int row = 2;
            ICollectionView view = CollectionViewSource.GetDefaultView(List_Cust_Check_List_Ingredients);
            var rows = (view != null ? view.Cast<Cus_Check_List_Ingredients>() : Enumerable.Empty<Cus_Check_List_Ingredients>()).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                row++;
                var ingredient = rows[i];
                int col = 1;
                ws.Cells[row, col++].Value = i + 1;
                ws.Cells[row, col++].Value = ingredient.Ingredient.Name_Ingredient;
                ws.Cells[row, col++].Value = ingredient.Sum_Input;
                ws.Cells[row, col++].Value = ingredient.Sum_Output;
                ws.Cells[row, col++].Value = ingredient.Current_Quantity;
            }

            if (row >= 3)
            {
                var dataRange = ws.Cells[3, 1, row, headers.Length];
                dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                // Columns 3 to 5 may hold fractions from unit conversion and recipe use; the
                // format shows 1234.5 as 1,234.5 and adds no trailing zeros.
                ws.Cells[3, 3, row, 5].Style.Numberformat.Format = "#,##0.##";
            }

            // The same Math.Max guard as the product sheet keeps the range valid when there are no
            // ingredient rows.
            ws.Cells[3, 1, Math.Max(row, 3), 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Cells[ws.Dimension.Address].AutoFitColumns();
            ws.Column(1).Width = 6;
            ws.View.FreezePanes(3, 1);
        }

        /// <summary>
        /// Produces the same product rows as LoadProductStatistics but leaves the ingredient list
        /// alone; Order_Filter uses it for the products-only choice.
        /// </summary>
        private void LoadProductStatisticsOnly(BilliardsDatabaseEntities db, DateTime startDate, DateTime endDate)
        {
            var allProducts = db.Product_Categorys.ToList();
            var categoryDict = db.Menu_Categorys.ToDictionary(c => c.Id, c => c.Vn_Category_Name);
            
            // Load config để biết có chỉ tính sản phẩm đã thanh toán không
            var config = ConfigManager.LoadConfig();
            
            // Lấy output orders theo Created_Date
            // Nếu allowMinusProduct = true: chỉ tính đã thanh toán (Paid_Date != null)
            // Nếu allowMinusProduct = false: tính tất cả
            Dictionary<int, int> outputStats;
            
            // When allowMinusProduct is true, only output orders with a Paid_Date count as sold;
            // otherwise every output order in the window counts.
            if (config.allowMinusProduct)
            {
                // Chỉ tính đã thanh toán
                var outputStatsQuery = db.Ouput_Orders
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate)
                    .Where(o => o.Id_Product != null)
                    .Where(o => o.Paid_Date != null)
                    .GroupBy(o => o.Id_Product.Value)
                    .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
                // The grouping and summing run in the database; a null Product_Quantity adds 0,
                // and each product id appears once as a key.
                outputStats = outputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);
            }
            else
            {
                // Tính tất cả
                var outputStatsQuery = db.Ouput_Orders
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate && o.Id_Product != null)
                    .GroupBy(o => o.Id_Product.Value)
                    .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
                outputStats = outputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);
            }

            // Lấy input orders
            var inputStatsQuery = db.Input_Orders
                .Where(i => i.Created_Date >= startDate && i.Created_Date < endDate && i.Id_Product != null)
                .GroupBy(i => i.Id_Product.Value)
                .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
            // Purchases are counted whether paid or not; rows without Id_Product, such as
            // ingredient purchases, are left out.
            var inputStats = inputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);

            // Every product gets a row, with zeros when nothing moved. Rows are sorted by quantity
            // sold with the largest first, and a missing or unknown category shows the fallback
            // label.
            var productResults = allProducts.Select(product => new Cus_Check_List_Orders
            {
                Product_Categorys = product,
                Sum_Ouput = outputStats.ContainsKey(product.Id) ? outputStats[product.Id] : 0,
                Sum_Input = inputStats.ContainsKey(product.Id) ? inputStats[product.Id] : 0,
                Category_Name = product.Category_Id != null && categoryDict.ContainsKey(product.Category_Id.Value)
                    ? categoryDict[product.Category_Id.Value]
                    : "Chưa phân loại"
            }).OrderByDescending(c => c.Sum_Ouput).ToList();

            // Assigning a new collection raises the change notification, and the grid rebinds to
            // it.
            List_Cust_Check_List_Orders = new System.Collections.ObjectModel.ObservableCollection<Cus_Check_List_Orders>(productResults);
        }

        /// <summary>
        /// Builds ingredient rows. Purchases are converted into one common unit, and use is derived
        /// from products sold multiplied by each recipe's Use_Quantity. Every ingredient gets a
        /// row, sorted by use with the largest first.
        /// </summary>
        private void LoadIngredientStatistics(BilliardsDatabaseEntities db, DateTime startDate, DateTime endDate)
        {
            // Get all ingredients
            var allIngredients = db.Ingredients.ToList();

            // Map tên đơn vị → id để so sánh khi tính quy đổi
            var unitDict = db.Unit_Product.ToDictionary(u => u.Unit_Name, u => u.Id);

            // Get input orders (purchase in)
            var inputOrders = db.Input_Orders.Where(i => i.Created_Date >= startDate && i.Created_Date < endDate && i.Id_Ingredients != null).ToList();
            // Purchases are summed per ingredient id as doubles, because the conversion below can
            // multiply by a fractional Quantity_Charge.
            var inputStats = new Dictionary<int, double>();
            foreach (var input in inputOrders)
            {
                var ingredientId = input.Id_Ingredients.Value;
                // The ingredient is found by a linear search over the list already loaded;
                // purchase rows whose ingredient is missing are skipped entirely.
                var ingredient = allIngredients.FirstOrDefault(ing => ing.Id == ingredientId);
                if (ingredient == null) continue;

                double inputQty = 0;
                // A null Product_Quantity counts as 0.
                int rawQty = input.Product_Quantity ?? 0;
                
                int? inputUnitId = null;
                // An input order stores its unit as a name, so the name is mapped to a unit id
                // before it is compared with the ingredient's two unit ids.
                if (!string.IsNullOrEmpty(input.Unit_Product) && unitDict.ContainsKey(input.Unit_Product))
                    inputUnitId = unitDict[input.Unit_Product];
                
                if (inputUnitId.HasValue)
                {
                    // Purchases in Id_Unit_Ingredient are scaled by Quantity_Charge, or by 1 when
                    // it is null. For example, 3 units with Quantity_Charge 24 count as 72, while
                    // 72 bought in Id_Unit_Charge count as 72 unchanged.
                    if (inputUnitId.Value == ingredient.Id_Unit_Ingredient)
                    {
                        // Input theo Id_Unit_Ingredient → nhân với Quantity_Charge
                        inputQty = rawQty * (ingredient.Quantity_Charge ?? 1);
                    }
                    else if (inputUnitId.Value == ingredient.Id_Unit_Charge)
                    {
                        // Input theo Id_Unit_Charge → giữ nguyên
                        inputQty = rawQty;
                    }
                    else
                    {
                        // Đơn vị lạ - giữ nguyên nhưng log warning
                        inputQty = rawQty;
                        // Debug.WriteLine is compiled in only for debug builds, so in release
                        // builds a unit mismatch passes without any trace.
                        System.Diagnostics.Debug.WriteLine($"[WARNING] Ingredient '{ingredient.Name_Ingredient}' (ID={ingredientId}) - " +
                            $"Unit '{input.Unit_Product}' (ID={inputUnitId}) không khớp với " +
                            $"Id_Unit_Ingredient={ingredient.Id_Unit_Ingredient} hoặc Id_Unit_Charge={ingredient.Id_Unit_Charge}. " +
                            $"Tính theo đơn vị nhỏ: {rawQty}");
                    }
                }
                else
                {
                    // Không tìm thấy unit → giữ nguyên nhưng log warning
                    inputQty = rawQty;
                    // Purchases with an empty or unknown unit name are counted at the raw
                    // quantity, the same as a match on Id_Unit_Charge.
                    System.Diagnostics.Debug.WriteLine($"[WARNING] Ingredient '{ingredient.Name_Ingredient}' (ID={ingredientId}) - " +
                        $"Không tìm thấy Unit '{input.Unit_Product}' trong Unit_Product. Tính theo đơn vị nhỏ: {rawQty}");
                }
                
                // Adds the quantity to any earlier purchase of the same ingredient in the window,
                // or starts a new total.
                if (inputStats.ContainsKey(ingredientId)) inputStats[ingredientId] += inputQty; else inputStats[ingredientId] = inputQty;
            }

            // Lấy config để biết có chỉ tính sản phẩm đã thanh toán không
            var config = ConfigManager.LoadConfig();
            
            // Get sold products (outputs)
            // Nếu allowMinusProduct = true: chỉ tính đã thanh toán (Paid_Date != null)
            // Nếu allowMinusProduct = false: tính tất cả
            var soldProducts = (config.allowMinusProduct
                ? db.Ouput_Orders.Where(o => o.Created_Date >= startDate && o.Created_Date < endDate && o.Id_Product != null && o.Paid_Date != null)
                : db.Ouput_Orders.Where(o => o.Created_Date >= startDate && o.Created_Date < endDate && o.Id_Product != null))
                .GroupBy(o => o.Id_Product.Value)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Product_Quantity ?? 0));

            // Get product ingredient usage
            var productIngredients = db.ProductIngredients
                .Where(pi => soldProducts.Keys.Contains(pi.Id_Product))
                .ToList();

            // Calculate ingredient output based on product usage
            var outputStats = new Dictionary<int, double>();
            // Use is computed only for products sold in the window under the same paid rule as the
            // product list; soldProducts maps product id to units sold.
            foreach (var pi in productIngredients)
            {
                // Recipe rows without an ingredient id are skipped.
                if (soldProducts.ContainsKey(pi.Id_Product) && pi.Id_Ingredient.HasValue)
                {
                    var ingredientId = pi.Id_Ingredient.Value;
                    var productSold = soldProducts[pi.Id_Product];
                    // For example, a product sold 5 times with Use_Quantity 2.5 uses 12.5;
                    // products sharing an ingredient add their amounts into one total.
                    var ingredientUsed = pi.Use_Quantity * productSold; // Number of ingredients used
                    if (outputStats.ContainsKey(ingredientId)) outputStats[ingredientId] += ingredientUsed; else outputStats[ingredientId] = ingredientUsed;
                }
            }

            // Create ingredient statistics
            var ingredientResults = allIngredients.Select(ingredient => new Cus_Check_List_Ingredients
            {
                Ingredient = ingredient,
                Sum_Input = inputStats.ContainsKey(ingredient.Id) ? inputStats[ingredient.Id] : 0,
                Sum_Output = outputStats.ContainsKey(ingredient.Id) ? outputStats[ingredient.Id] : 0,
                Current_Quantity = ingredient.Current_Quantity ?? 0
            }).OrderByDescending(c => c.Sum_Output).ToList();

            // The stock column is the ingredient's Current_Quantity at load time, not a figure
            // computed from the window, with null shown as 0.
            List_Cust_Check_List_Ingredients = new ObservableCollection<Cus_Check_List_Ingredients>(ingredientResults);
        }

        /// <summary>
        /// Fills the product list and then the ingredient list from the same context and window;
        /// WindowLoaded and the "all" choice of Order_Filter use this.
        /// </summary>
        private void LoadProductStatistics(BilliardsDatabaseEntities db, DateTime startDate, DateTime endDate)
        {
            // Get all products
            var allProducts = db.Product_Categorys.ToList();

            // Get category names map (Menu_Categorys)
            var categoryDict = db.Menu_Categorys.ToDictionary(c => c.Id, c => c.Vn_Category_Name);

            // Lấy config để biết có chỉ tính sản phẩm đã thanh toán không
            var config = ConfigManager.LoadConfig();

            Dictionary<int, int> outputStats;
            // The paid-only rule is read from config on every load, so a config change applies at
            // the next filter run.
            if (config.allowMinusProduct)
            {
                // Chỉ tính đã thanh toán
                var outputStatsQuery = db.Ouput_Orders
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate)
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate
                        && o.Id_Product != null)
                    .Where(o => o.Paid_Date != null)
                    .GroupBy(o => o.Id_Product.Value)
                    .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
                // Output quantities are summed per product in the database and keyed by product
                // id.
                outputStats = outputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);
            }
            else
            {
                // Tính tất cả
                var outputStatsQuery = db.Ouput_Orders
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate)
                    .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate
                        && o.Id_Product != null)
                    .GroupBy(o => o.Id_Product.Value)
                    .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
                outputStats = outputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);
            }

            // Get input order statistics
            var inputStatsQuery = db.Input_Orders
                .Where(i => i.Created_Date >= startDate && i.Created_Date < endDate)
                .Where(i => i.Created_Date >= startDate && i.Created_Date < endDate && i.Id_Product != null)
                .GroupBy(i => i.Id_Product.Value)
                .Select(g => new { ProductId = g.Key, TotalQuantity = g.Sum(x => x.Product_Quantity ?? 0) });
            // Only rows with Id_Product are grouped here; ingredient purchases are handled in
            // LoadIngredientStatistics.
            var inputStats = inputStatsQuery.ToDictionary(x => x.ProductId, x => x.TotalQuantity);

            // Combine all data with products
            var productResults = allProducts.Select(product => new Cus_Check_List_Orders
            {
                Product_Categorys = product,
                Sum_Ouput = outputStats.ContainsKey(product.Id) ? outputStats[product.Id] : 0,
                Sum_Input = inputStats.ContainsKey(product.Id) ? inputStats[product.Id] : 0,
                Category_Name = product.Category_Id != null && categoryDict.ContainsKey(product.Category_Id.Value)
                    ? categoryDict[product.Category_Id.Value]
                    : "Chưa phân loại"
            }).OrderByDescending(c => c.Sum_Ouput).ToList(); // Sort by sold quantity

            // Sets the product list before the ingredient load, so an exception in the ingredient
            // load still leaves the new product rows in place.
            List_Cust_Check_List_Orders = new ObservableCollection<Cus_Check_List_Orders>(productResults);

            // Also load ingredients
            LoadIngredientStatistics(db, startDate, endDate);
        }

        /// <summary>
        /// Builds the slip from the club details, the window, the selected list and a footer. Any
        /// exception is shown in a message box, and the method then returns null.
        /// </summary>
        private FlowDocument CreateFlowDocument()
        {
            FlowDocument doc = new FlowDocument();
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // A missing club row gives empty strings and the large paper layout instead of
                    // an error.
                    var clubInfo = db.Club_Info.SingleOrDefault();
                    string clubName = clubInfo?.Club_Name ?? "";
                    string clubAddress = clubInfo?.Club_Address ?? "";
                    string clubHotline = clubInfo?.Club_Hotline ?? "";
                    string clubWebsite = clubInfo?.Club_Website ?? "";

                    // Lấy cấu hình in (Club_Logo: 0 = khổ lớn, khác 0 = khổ nhỏ)
                    int printType = clubInfo?.Club_Logo != null ? Convert.ToInt32(clubInfo.Club_Logo) : 0;
                    // Widths are in device-independent units of 1/96 inch: 270 is about 71 mm and
                    // 165 about 44 mm. The break lines are 44 or 32 characters long to match.
                    double pageWidth = (printType == 0) ? 270 : 165;
                    int totalLineWidth = (printType == 0) ? 44 : 32;

                    // Setting page, column and maximum widths to the same value keeps the content
                    // in one column as wide as the paper.
                    doc.PageWidth = pageWidth;
                    doc.ColumnWidth = pageWidth;
                    doc.MaxPageWidth = pageWidth;
                    // The semibold weight applies to the whole document; single runs override it,
                    // such as the bold header and the normal-weight time.
                    doc.FontWeight = FontWeights.SemiBold;
                    doc.PagePadding = new Thickness(3);
                    doc.ColumnGap = 0;
                    // A monospaced font is needed for the PadRight column layout in the list
                    // sections to line up on paper.
                    doc.FontFamily = new System.Windows.Media.FontFamily("Courier New");

                    Section sec = new Section();

                    // Title based on Id_Type
                    string title = "PHIẾU THỐNG KÊ ";
                    // The title matches the printed list: type 2 gives ingredients, type 1 gives
                    // products, and null or any other value gives the general title.
                    if (Selected_Product_Or_Ingredient_Item != null)
                    {
                        switch (Selected_Product_Or_Ingredient_Item.Id_Type)
                        {
                            case 1:
                                title += "SẢN PHẨM";
                                break;
                            case 2:
                                title += "NGUYÊN VẬT LIỆU";
                                break;
                            default:
                                title += "ĐỒ";
                                break;
                        }
                    }
                    else
                    {
                        title += "ĐỒ";
                    }

                    Paragraph pInfo = new Paragraph
                    {
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    pInfo.Inlines.Add(new Run(clubName.ToUpper()));
                    pInfo.Inlines.Add(new LineBreak());
                    pInfo.Inlines.Add(new Run(title) { FontSize = 14 });
                    pInfo.Inlines.Add(new LineBreak());
                    // The printed time comes from the clock service at print time, not from the
                    // report window.
                    pInfo.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm")) { FontSize = 11, FontWeight = FontWeights.Normal });

                    // Contact info
                    Paragraph pContact = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };
                    // Address and hotline lines are always printed, even when empty; the third
                    // line appears only when clubWebsite has text.
                    pContact.Inlines.Add("Địa chỉ: " + clubAddress);
                    pContact.Inlines.Add(new LineBreak());
                    pContact.Inlines.Add("Hotline: " + clubHotline);
                    pContact.Inlines.Add(new LineBreak());
                    if (!string.IsNullOrEmpty(clubWebsite))
                    {
                        pContact.Inlines.Add("STK: " + clubWebsite);
                        pContact.Inlines.Add(new LineBreak());
                    }
                    pContact.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    // Time filter
                    Paragraph pTimeFilter = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 2),
                        TextAlignment = TextAlignment.Left
                    };
                    // The range printed is Start_Date and End_Date as they stand now.
                    pTimeFilter.Inlines.Add($"Từ   : {Start_Date:dd/MM/yyyy HH:mm}");
                    pTimeFilter.Inlines.Add(new LineBreak());
                    pTimeFilter.Inlines.Add($"Đến  : {End_Date:dd/MM/yyyy HH:mm}");
                    pTimeFilter.Inlines.Add(new LineBreak());
                    pTimeFilter.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    // Print data based on selected type
                    if (Selected_Product_Or_Ingredient_Item != null && Selected_Product_Or_Ingredient_Item.Id_Type == 2)
                    {
                        // Print ingredients only
                        var ingredientSection = CreateIngredientsPrintSection(printType, totalLineWidth);

                        // Both branches add blocks in the same order: club heading, contact,
                        // window, list header and list body.
                        sec.Blocks.Add(pInfo);
                        sec.Blocks.Add(pContact);
                        sec.Blocks.Add(pTimeFilter);
                        sec.Blocks.Add(ingredientSection.Item1);
                        sec.Blocks.Add(ingredientSection.Item2);
                    }
                    else
                    {
                        // Print products (default or Id_Type = 0 or 1)
                        var productSection = CreateProductsPrintSection(printType, totalLineWidth);

                        sec.Blocks.Add(pInfo);
                        sec.Blocks.Add(pContact);
                        sec.Blocks.Add(pTimeFilter);
                        sec.Blocks.Add(productSection.Item1);
                        sec.Blocks.Add(productSection.Item2);
                    }

                    // The footer is added after the list in both layouts.
                    Paragraph pFoot = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    pFoot.Inlines.Add("Hẹn gặp lại quý khách!");
                    pFoot.Inlines.Add(new LineBreak());
                    pFoot.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                    pFoot.Inlines.Add(new LineBreak());
                    pFoot.Inlines.Add(new Run("http://vendor.example - 0000.00.000") { FontSize = 10 });

                    sec.Blocks.Add(pFoot);

                    doc.Blocks.Add(sec);
                    return doc;
                }
            }
            catch (Exception ex)
            {
                // Writes to the console as well as showing the message box, then returns null.
                Console.WriteLine("[CreateFlowDocument] Error: " + ex.Message);
                System.Windows.MessageBox.Show($"Lỗi tạo phiếu thống kê: {ex.Message}\nVui lòng kiểm tra lại thông tin CLB", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns a header paragraph and a body paragraph for products. Large paper uses a
        /// 24-character name then 5-wide sold and bought slots, with the stock after them; small
        /// paper uses a 14-character name and the same slots.
        /// </summary>
        private (Paragraph, Paragraph) CreateProductsPrintSection(int printType, int totalLineWidth)
        {
            // Header
            Paragraph pProductHeader = new Paragraph
            {
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 2),
                TextAlignment = TextAlignment.Left
            };

            pProductHeader.Inlines.Add(new Run("DANH SÁCH SẢN PHẨM") { FontWeight = FontWeights.Bold });
            pProductHeader.Inlines.Add(new LineBreak());
            pProductHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            if (printType == 0)
            {
                // The header labels are padded to the same widths as the data rows so the columns
                // line up in Courier New.
                pProductHeader.Inlines.Add("Tên sản phẩm".PadRight(24) + "Bán".PadRight(5) + "Mua".PadRight(5) + "H.Tại");
            }
            else
            {
                pProductHeader.Inlines.Add("Tên SP".PadRight(14) + "Bán".PadRight(5) + "Mua".PadRight(5) + "HT");
            }
            pProductHeader.Inlines.Add(new LineBreak());
            pProductHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            // Products list
            Paragraph pItemProduct = new Paragraph
            {
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2),
                TextAlignment = TextAlignment.Left
            };

            if (List_Cust_Check_List_Orders != null && List_Cust_Check_List_Orders.Count > 0)
            {
                foreach (var item in List_Cust_Check_List_Orders)
                {
                    string productName = item.Product_Categorys.Vn_Product_Name ?? "";
                    // Sold is printed before bought, matching the header order Bán then Mua.
                    int quantitySell = item.Sum_Ouput;
                    int quantityBought = item.Sum_Input;
                    int quantityCurrent = item.Product_Categorys.Quantity ?? 0;

                    if (printType == 0)
                    {
                        // Names longer than 24 characters are cut to 24, and shorter ones are
                        // padded, so "Coca" takes 4 characters plus 20 spaces.
                        string shortName = productName.Length > 24 ? productName.Substring(0, 24) : productName.PadRight(24);
                        pItemProduct.Inlines.Add($"{shortName}{quantitySell.ToString().PadRight(5)}{quantityBought.ToString().PadRight(5)}{quantityCurrent}");
                    }
                    else
                    {
                        // On small paper the name slot is 14 characters, which leaves the three
                        // numbers the rest of the 32-character line.
                        string shortName = productName.Length > 14 ? productName.Substring(0, 14) : productName.PadRight(14);
                        pItemProduct.Inlines.Add($"{shortName}{quantitySell.ToString().PadRight(5)}{quantityBought.ToString().PadRight(5)}{quantityCurrent}");
                    }
                    pItemProduct.Inlines.Add(new LineBreak());
                }
            }
            else
            {
                // An empty or null list prints a grey italic placeholder instead of rows.
                pItemProduct.Inlines.Add(new Run("  (Chưa có sản phẩm nào)") { FontStyle = FontStyles.Italic, Foreground = System.Windows.Media.Brushes.Gray });
                pItemProduct.Inlines.Add(new LineBreak());
            }

            pItemProduct.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            return (pProductHeader, pItemProduct);
        }

        /// <summary>
        /// Returns a header paragraph and a body paragraph for ingredients. Large paper uses a
        /// 20-character name and 8-wide bought and used slots; small paper uses 12 and 6. Stock
        /// follows with no padding.
        /// </summary>
        private (Paragraph, Paragraph) CreateIngredientsPrintSection(int printType, int totalLineWidth)
        {
            // Header
            Paragraph pIngredientHeader = new Paragraph
            {
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 2),
                TextAlignment = TextAlignment.Left
            };

            pIngredientHeader.Inlines.Add(new Run("DANH SÁCH NGUYÊN VẬT LIỆU") { FontWeight = FontWeights.Bold });
            pIngredientHeader.Inlines.Add(new LineBreak());
            pIngredientHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            if (printType == 0)
            {
                pIngredientHeader.Inlines.Add("Tên NVL".PadRight(20) + "Mua".PadRight(8) + "Dùng".PadRight(8) + "Tồn");
            }
            else
            {
                pIngredientHeader.Inlines.Add("NVL".PadRight(12) + "Mua".PadRight(6) + "Dùng".PadRight(6) + "Tồn");
            }
            pIngredientHeader.Inlines.Add(new LineBreak());
            pIngredientHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            // Ingredients list
            Paragraph pItemIngredient = new Paragraph
            {
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2),
                TextAlignment = TextAlignment.Left
            };

            if (List_Cust_Check_List_Ingredients != null && List_Cust_Check_List_Ingredients.Count > 0)
            {
                foreach (var item in List_Cust_Check_List_Ingredients)
                {
                    string ingredientName = item.Ingredient.Name_Ingredient ?? "";
                    // N0 rounds to a whole number and adds the current culture's group separator;
                    // for example, in en-US 1234.4 prints as "1,234".
                    string quantityBought = item.Sum_Input.ToString("N0");
                    string quantityUsed = item.Sum_Output.ToString("N0");
                    string quantityInStock = item.Current_Quantity.ToString("N0");

                    if (printType == 0)
                    {
                        // Names are cut or padded to exactly 20 characters so the number columns
                        // start at the same position on every row.
                        string shortName = ingredientName.Length > 20 ? ingredientName.Substring(0, 20) : ingredientName.PadRight(20);
                        pItemIngredient.Inlines.Add($"{shortName}{quantityBought.PadRight(8)}{quantityUsed.PadRight(8)}{quantityInStock}");
                    }
                    else
                    {
                        string shortName = ingredientName.Length > 12 ? ingredientName.Substring(0, 12) : ingredientName.PadRight(12);
                        pItemIngredient.Inlines.Add($"{shortName}{quantityBought.PadRight(6)}{quantityUsed.PadRight(6)}{quantityInStock}");
                    }
                    pItemIngredient.Inlines.Add(new LineBreak());
                }
            }
            else
            {
                // This placeholder is shown when the ingredient list is null or empty, as it is
                // after a products-only filter.
                pItemIngredient.Inlines.Add(new Run("  (Chưa có nguyên vật liệu nào)") { FontStyle = FontStyles.Italic, Foreground = System.Windows.Media.Brushes.Gray });
                pItemIngredient.Inlines.Add(new LineBreak());
            }

            pItemIngredient.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

            return (pIngredientHeader, pItemIngredient);
        }

        /// <summary>
        /// Loads every product into a list before the context is disposed, so the returned entities
        /// are detached.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Product_Categorys> Get_All_Product_Category()
        {
            using (var Database = new BilliardsDatabaseEntities())
            {
                return new System.Collections.ObjectModel.ObservableCollection<Product_Categorys>(Database.Product_Categorys.ToList());
            }
        }
        /// <summary>
        /// Returns output orders whose Created_Date falls in the half-open window. An Id_Table of 0
        /// means all tables; rows are numbered from 1 in query order and given the customer's name.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Cus_Ouput_Orders> Get_Output_Orders_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            using (var Database = new BilliardsDatabaseEntities())
            {
                var query = Database.Ouput_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);

                // 0 disables the table filter; any other value keeps only that table's orders.
                if (Id_Table != 0)
                {
                    query = query.Where(c => c.Id_Table == Id_Table);
                }

                var list = query.ToList();

                // Lấy danh sách customer names một lần
                var customerIds = list.Where(o => o.Id_Customer.HasValue).Select(o => o.Id_Customer.Value).Distinct().ToList();
                // All customer names are fetched in one query using the distinct ids; orders with
                // no customer, or an unknown one, get a null name.
                var customerDict = Database.Customers
                    .Where(c => customerIds.Contains(c.Id))
                    .ToDictionary(c => c.Id, c => c.Real_Name);

                // Map Customer names
                var result = list.Select((item, index) => new Cus_Ouput_Orders
                {
                    Stt = index + 1,
                    Output_Order = item,
                    Customer_Name = item.Id_Customer.HasValue && customerDict.ContainsKey(item.Id_Customer.Value)
                        ? customerDict[item.Id_Customer.Value]
                        : null
                }).ToList();

                return new ObservableCollection<Cus_Ouput_Orders>(result);
            }
        }
        /// <summary>
        /// Same pattern as the output orders, but it resolves both staff names from Users and
        /// customer names from Customers, each in one query.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Cus_Accumulates> Get_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            using (var Database = new BilliardsDatabaseEntities())
            {
                var query = Database.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);

                if (Id_Table != 0)
                {
                    query = query.Where(c => c.Id_Table == Id_Table);
                }

                var list = query.ToList();

                // Lấy danh sách staff names một lần
                var staffIds = list.Where(a => a.Id_Staff.HasValue).Select(a => a.Id_Staff.Value).Distinct().ToList();
                // Staff ids are looked up in Users; an id not found there leaves Staff_Name null.
                var staffDict = Database.Users
                    .Where(u => staffIds.Contains(u.Id))
                    .ToDictionary(u => u.Id, u => u.Real_Name);

                // Lấy danh sách customer names một lần
                var customerIds = list.Where(a => a.Id_Customer.HasValue).Select(a => a.Id_Customer.Value).Distinct().ToList();
                var customerDict = Database.Customers
                    .Where(c => customerIds.Contains(c.Id))
                    .ToDictionary(c => c.Id, c => c.Real_Name);

                // Map Staff và Customer names
                var result = list.Select((item, index) => new Cus_Accumulates
                {
                    Stt = index + 1,
                    Accumulate = item,
                    Staff_Name = item.Id_Staff.HasValue && staffDict.ContainsKey(item.Id_Staff.Value)
                        ? staffDict[item.Id_Staff.Value]
                        : null,
                    Customer_Name = item.Id_Customer.HasValue && customerDict.ContainsKey(item.Id_Customer.Value)
                        ? customerDict[item.Id_Customer.Value]
                        : null
                }).ToList();

                return new ObservableCollection<Cus_Accumulates>(result);
            }
        }
        /// <summary>
        /// Numbers checkout history rows from 1 in query order over the half-open window.
        /// </summary>
        ObservableCollection<Cus_Checkout_Historys> Get_CheckOut_Historys_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            using (var Database = new BilliardsDatabaseEntities())
            {
                var CheckOut_Historys_Collection = new ObservableCollection<Cus_Checkout_Historys>();

                var query = Database.CheckOut_Historys.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
                int Stt = 0;
                // Enumeration happens inside the using block, so the rows are read while the
                // context is still open.
                foreach (var item in query)
                {
                    Stt++;
                    var Cus_CheckOut_Historys_Item = new Cus_Checkout_Historys();
                    Cus_CheckOut_Historys_Item.Stt = Stt;
                    Cus_CheckOut_Historys_Item.CheckOut = item;
                    CheckOut_Historys_Collection.Add(Cus_CheckOut_Historys_Item);
                }
                return CheckOut_Historys_Collection;
            }
        }
        /// <summary>
        /// Copies input orders in the half-open window into a new collection while the context is
        /// open.
        /// </summary>
        ObservableCollection<Input_Orders> Get_Input_Orders_By_Date(DateTime Start_Date, DateTime End_Date)
        {
            using (var Database = new BilliardsDatabaseEntities())
            {
                var Output_Orders_Collection = new ObservableCollection<Input_Orders>();

                var Query = Database.Input_Orders.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
                foreach (var item in Query)
                {
                    Output_Orders_Collection.Add(item);
                }
                return Output_Orders_Collection;
            }
        }
        /// <summary>
        /// Sums Count_Minutes of the game orders whose Start_Time falls in the table window, for
        /// each table. A table with no games still gets a row with 0 hours; a game is counted in
        /// full even if it runs past End_Date2.
        /// </summary>
        private void Filter_Table_Usage(object p)
        {
            try
            {
                using (var Database = new BilliardsDatabaseEntities())
                {
                    // Filter fields controlled
                    Start_Date2 = Start_Date2.Date + Start_Time_Filter2.TimeOfDay;
                    // As in Order_Filter, the date of each end is kept and its time comes from the
                    // matching time picker.
                    End_Date2 = End_Date2.Date + End_Time_Filter2.TimeOfDay;

                    // Calc used time of table in long period
                    List<TableGameInfo> List_Table_Info = Database
                            .Tables
                        .GroupJoin(
                            Database.Game_Orders.Where(go => go.Start_Time >= Start_Date2 && go.Start_Time < End_Date2),
                            t => (int?)t.Id,
                            g => g.Id_Table,
                            (t, gj) => new TableGameInfo
                            {
                                Vn_Table_Name = t.Vn_Table_Name,
                                TotalHours = Math.Round(
                                    (gj.Sum(x => (int?)x.Count_Minutes) ?? 0) / 60.0, 2)
                            })
                        .OrderByDescending(x => x.TotalHours)
                        .ToList();

                    // Numbers follow the descending-hours order; for example, tables with 95, 30
                    // and 0 minutes show 1.58, 0.5 and 0 hours and get numbers 1, 2 and 3.
                    for (int i = 0; i < List_Table_Info.Count; i++)
                    {
                        List_Table_Info[i].Stt = i + 1;
                    }

                    // Replacing the collection raises the change notification for the bound
                    // table-usage grid.
                    List_Table_Used = new ObservableCollection<TableGameInfo>(List_Table_Info);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
