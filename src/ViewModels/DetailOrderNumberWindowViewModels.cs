/*
 * A view model behind a detail window for one saved bill (an Accumulates row chosen by Id_No),
 * with two commands. WindowLoaded resolves the bill's packed Id_Game string into game-time and
 * product rows, fills List_Oders for display and adds up the money fields. Print_Bill_Command
 * picks a printer from the Fixed_Cost rows and prints a reprint receipt that CreateFlowDocument
 * builds from a fresh database context. The commands share only Id_No: it must be set before
 * either runs. Loading uses the shared DataProvider context, while printing opens and disposes its
 * own BilliardsDatabaseEntities.
 */
using Lorrovan.Models;
using SocketIOClient;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Net.NetworkInformation;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WebSocketSharp;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Holds the selected bill id, the ids read from that bill, the running totals and the display
    /// rows. The properties raise OnPropertyChanged so bindings refresh; the plain int totals do
    /// not notify.
    /// </summary>
    class DetailOrderNumberWindowViewModels: BaseViewModels
    {
        /// <summary>
        /// Key of the Accumulates row to show and reprint; both commands read it when they run, so
        /// it has to be set before the window loads or the print button is used.
        /// </summary>
        private int? _Id_No;
        public int? Id_No { get => _Id_No; set { _Id_No = value; OnPropertyChanged("Id_No"); } }
        /// <summary>
        /// Copied from the loaded bill; stays null when no bill matches Id_No.
        /// </summary>
        private int? _Id_Table;
        public int? Id_Table { get => _Id_Table; set { _Id_Table = value; OnPropertyChanged("Id_Table"); } }
        private int? _Id_Customer;
        public int? Id_Customer { get => _Id_Customer; set { _Id_Customer = value; OnPropertyChanged("Id_Customer"); } }

        /// <summary>
        /// Recomputed from zero on every WindowLoaded run; the game and product sums come from the
        /// listed rows, while the discount and A_ fields are copied from the bill itself.
        /// </summary>
        public int Total_Game_Money = 0;
        public int Total_Product_Money = 0;
        public int Total_Discount_Game = 0;
        public int Total_Discount_Product = 0;
        public int A_Plus = 0;
        public int A_Minus = 0;

        /// <summary>
        /// Replaced with a new collection on each load, so the setter's change notification tells
        /// bound views to read the new list.
        /// </summary>
        private ObservableCollection<Display_Oder> _List_Oders;
        public ObservableCollection<Display_Oder> List_Oders { get => _List_Oders; set { _List_Oders = value; OnPropertyChanged("List_Oders"); } }

        public ICommand WindowLoaded { get; set; }
        public ICommand Print_Bill_Command { get; set; }
        public DetailOrderNumberWindowViewModels()
        {
            // The CanExecute part always returns true, so the button stays enabled; the async body
            // awaits the receipt build before it sends anything to a printer.
            Print_Bill_Command = new RelayCommand<object>((p) => { return true; }, async (p) =>
            {
            // Printer names are stored in Fixed_Cost: Reason_Name holds the queue name and
            // Reason_Price selects the role.
            ObservableCollection<Fixed_Cost> Check_List_Printer = new ObservableCollection<Fixed_Cost>(Models.DataProvider.Ins.Data.Fixed_Cost);
            string Printer_Bar = "";
            string Printer_Kitchen = "";
            string Printer_Cash = "";
            if (Check_List_Printer.Count != 0)
            {

                // Reason_Price 0 fills the bar printer, 1 the kitchen printer and any other value
                // the cash printer; when several rows share a role, the last one read wins.
                foreach (var Item in Check_List_Printer)
                {
                    if (Item.Reason_Price == 0)
                    {
                        Printer_Bar = Item.Reason_Name;
                    }
                    else if (Item.Reason_Price == 1)
                    {
                        Printer_Kitchen = Item.Reason_Name;
                    }
                    else
                    {
                        Printer_Cash = Item.Reason_Name;
                    }
                }
            }
            // With no Fixed_Cost rows the dialog's default print queue is used; no dialog is shown
            // because PrintDocument is called without ShowDialog.
            if (Check_List_Printer.Count == 0)
            {
                PrintDialog Print_Dialog = new PrintDialog();
                // Id_No is an int?, so a null id turns into an empty string here,
                // CreateFlowDocument finds no bill, shows its message and returns null.
                FlowDocument doc = await CreateFlowDocument("In Lại", Id_No.ToString(), "");
                // A null document means the build failed and the user has already been told, so
                // nothing is printed.
                if (doc == null)
                    return;
                doc.Name = "FlowDoc";
                IDocumentPaginatorSource idpSource = doc;
                Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
            }
            else if (Printer_Cash != null && Printer_Cash != "")
            {
                PrintDialog Print_Dialog = new PrintDialog();
                // The cash printer name must match a queue on the local print server. When
                // Fixed_Cost rows exist but none sets a cash printer, neither branch runs and
                // nothing prints.
                Print_Dialog.PrintQueue = new PrintQueue(new PrintServer(), Printer_Cash);
                FlowDocument doc = await CreateFlowDocument("In Lại", Id_No.ToString(), "");
                if (doc == null)
                    return;
                doc.Name = "FlowDoc";
                IDocumentPaginatorSource idpSource = doc;
                Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
            }
        });
            // Rebuilds every display value from the database each time the window loads, so
            // reopening the window does not add totals on top of old ones.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                Total_Game_Money = 0;
                Total_Product_Money = 0;
                Total_Discount_Game = 0;
                Total_Discount_Product = 0;
                A_Plus = 0;
                A_Minus = 0;
                // A fresh collection rather than Clear, so the list bound to the view is swapped
                // in one step.
                List_Oders = new ObservableCollection<Display_Oder>();
                // SingleOrDefault yields null when no row matches and throws if the key matches
                // more than one row.
                var Order = DataProvider.Ins.Data.Accumulates.Where(c => c.Id == Id_No).SingleOrDefault();
                // Order may be null here; Convert.ToInt32 of a null value returns 0, so a missing
                // bill leaves each total at 0 and skips the row building below.
                Total_Discount_Product = Convert.ToInt32(Order?.Discount_Product);
                Total_Discount_Game = Convert.ToInt32(Order?.Discount);
                A_Plus = Convert.ToInt32(Order?.A_Plus);
                A_Minus = Convert.ToInt32(Order?.A_Minus);
                Id_Table = Order?.Id_Table;
                Id_Customer = Order?.Id_Customer;
                // Running row number shared by the game rows and then the product rows, so product
                // numbering continues after the last game row.
                int Display_No = 0;
                if (Order != null)
                {

                    // Id_Game packs the bill's items as game ids, a slash, then product ids, each
                    // list comma separated, optionally followed by a colon and more text. Only the
                    // text before the first colon is read, e.g. "3,4/10,11:x" lists games 3 and 4
                    // and products 10 and 11.
                    if (Order.Id_Game.Contains(":"))
                    {
                        string[] demo_1 = Order.Id_Game.Split(':');
                        if (demo_1.Length != 0)
                        {
                            if (demo_1[0].Length != 0)
                            {
                                string s = demo_1[0];
                                // demo_2[0] holds the game ids; demo_2[1], when the slash is
                                // present, holds the product ids.
                                string[] demo_2 = s.Split('/');
                                if (demo_2[0].Length != 0)
                                {
                                    // Each comma-separated piece must be a whole number; a
                                    // non-numeric or empty piece makes Convert.ToInt32 throw, and
                                    // in this branch nothing catches it, so loading stops with the
                                    // rows added so far.
                                    string[] demo_3_1 = demo_2[0].Split(',');
                                    for (int i = 0; i < demo_3_1.Length; i++)
                                    {
                                        Display_No++;
                                        Display_Oder display_Oder = new Display_Oder();
                                        int D_Id_Game = Convert.ToInt32(demo_3_1[i]);
                                        // An id with no Game_Orders row still uses up a row number
                                        // but adds nothing to the list or the totals.
                                        var Order_Temp_1 = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == D_Id_Game).SingleOrDefault();
                                        if (Order_Temp_1 != null)
                                        {
                                            // Game time money is summed from the per-game
                                            // Price_Game values; a null price adds 0.
                                            Total_Game_Money += Convert.ToInt32(Order_Temp_1.Price_Game);
                                            display_Oder.StartTime = Order_Temp_1.Start_Time;
                                            display_Oder.EndTime = Order_Temp_1.End_Time;
                                            // For game rows the Quantity column holds the counted
                                            // minutes, not a count of items.
                                            display_Oder.Quantity = Order_Temp_1.Count_Minutes;
                                            display_Oder.PricePerUnit = Order_Temp_1.Price_Unit;
                                            display_Oder.Total_Money = Order_Temp_1.Price_Game;
                                            display_Oder.PaidDate = Order_Temp_1.Paid_Date;
                                            display_Oder.CreatedDate = Order_Temp_1.Created_Date;
                                            display_Oder.PaidDate = Order_Temp_1.Paid_Date;
                                            // Game rows have no product name, so a fixed label
                                            // marks them as time charges.
                                            display_Oder.OrderName = "Tiền Giờ";
                                            display_Oder.Stt = Display_No;
                                            int D_Id_Customer = 0;
                                            // A missing or unconvertible customer id falls back to
                                            // 0 for the customer lookup below.
                                            try { D_Id_Customer = Convert.ToInt32(Order_Temp_1.Id_Customer); } catch (Exception) { D_Id_Customer = 0; }
                                            // Each row makes its own table, staff and customer
                                            // lookups; a lookup that finds nothing leaves that
                                            // name empty on the row.
                                            var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Order_Temp_1.Id_Table).SingleOrDefault();
                                            if (Table != null)
                                            {
                                                display_Oder.TableName = Table.Vn_Table_Name;
                                            }
                                            var User = DataProvider.Ins.Data.Users.Where(c => c.Id == Order_Temp_1.Id_Staff).SingleOrDefault();
                                            if (User != null)
                                            {
                                                display_Oder.StaffName = User.Real_Name;
                                            }
                                            var Customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == D_Id_Customer).SingleOrDefault();
                                            if (Customer != null)
                                            {
                                                display_Oder.CustomerName = Customer.Real_Name;
                                            }

                                            List_Oders.Add(display_Oder);
                                        }
                                    }
                                }
                                // The Length check keeps ids with no slash from reading past the
                                // end of the array; an empty product part after the slash is
                                // skipped.
                                if (demo_2.Length > 1 && demo_2[1].Length != 0)
                                {
                                    string[] demo_3_2 = demo_2[1].Split(',');
                                    for (int i = 0; i < demo_3_2.Length; i++)
                                    {
                                        Display_No++;
                                        int D_Id_Product = Convert.ToInt32(demo_3_2[i]);
                                        // Product lines come from Ouput_Orders, keyed by the ids
                                        // after the slash.
                                        var Order_Temp_1 = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == D_Id_Product).SingleOrDefault();
                                        Display_Oder display_Oder_1 = new Display_Oder();
                                        if (Order_Temp_1 != null)
                                        {

                                            // Product money adds the line total Product_Price, not
                                            // the unit price.
                                            Total_Product_Money += Convert.ToInt32(Order_Temp_1.Product_Price);
                                            display_Oder_1.Quantity = Order_Temp_1.Product_Quantity;
                                            display_Oder_1.PricePerUnit = Order_Temp_1.Price_Unit;
                                            display_Oder_1.Total_Money = Order_Temp_1.Product_Price;
                                            display_Oder_1.PaidDate = Order_Temp_1.Paid_Date;
                                            display_Oder_1.CreatedDate = Order_Temp_1.Created_Date;
                                            // Product rows show the product name where game rows
                                            // show the fixed time label.
                                            display_Oder_1.OrderName = Order_Temp_1.Product_Name;
                                            display_Oder_1.PaidDate = Order_Temp_1.Paid_Date;
                                            display_Oder_1.Stt = Display_No;
                                            int D_Id_Customer = 0;
                                            try { D_Id_Customer = Convert.ToInt32(Order_Temp_1.Id_Customer); } catch (Exception) { D_Id_Customer = 0; }
                                            var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Order_Temp_1.Id_Table).SingleOrDefault();
                                            if (Table != null)
                                            {
                                                display_Oder_1.TableName = Table.Vn_Table_Name;
                                            }
                                            var User = DataProvider.Ins.Data.Users.Where(c => c.Id == Order_Temp_1.Id_Staff).SingleOrDefault();
                                            if (User != null)
                                            {
                                                display_Oder_1.StaffName = User.Real_Name;
                                            }
                                            var Customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == D_Id_Customer).SingleOrDefault();
                                            if (Customer != null)
                                            {
                                                display_Oder_1.CustomerName = Customer.Real_Name;
                                            }

                                            // Only ids that resolve to a row reach the list; the
                                            // others just consumed a row number.
                                            List_Oders.Add(display_Oder_1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same item layout as the colon branch but without a colon suffix, e.g.
                        // "5/7" means game 5 and product 7, and "5" alone means game 5 with no
                        // products.
                        string[] demo_1_1 = Order.Id_Game.Split('/');
                        // In this branch a parsing or lookup exception is swallowed, so the window
                        // shows whatever rows and totals were built before the failure.
                        try
                        {
                            // An empty Id_Game means the bill has no items and the list stays
                            // empty.
                            if (Order.Id_Game != "")
                            {
                                if (demo_1_1[0].Length != 0)
                                {
                                    string[] demo_2_1 = demo_1_1[0].Split(',');
                                    for (int i = 0; i < demo_2_1.Length; i++)
                                    {
                                        Display_No++;
                                        Display_Oder display_Oder_2 = new Display_Oder();
                                        // Game ids are parsed and looked up one by one, exactly as
                                        // in the colon branch.
                                        int D_Id_Game = Convert.ToInt32(demo_2_1[i]);
                                        var Order_Temp_2 = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == D_Id_Game).SingleOrDefault();
                                        if (Order_Temp_2 != null)
                                        {
                                            Total_Game_Money += Convert.ToInt32(Order_Temp_2.Price_Game);
                                            display_Oder_2.StartTime = Order_Temp_2.Start_Time;
                                            display_Oder_2.EndTime = Order_Temp_2.End_Time;
                                            display_Oder_2.Quantity = Order_Temp_2.Count_Minutes;
                                            display_Oder_2.PricePerUnit = Order_Temp_2.Price_Unit;
                                            display_Oder_2.Total_Money = Order_Temp_2.Price_Game;
                                            display_Oder_2.PaidDate = Order_Temp_2.Paid_Date;
                                            display_Oder_2.CreatedDate = Order_Temp_2.Created_Date;
                                            display_Oder_2.PaidDate = Order_Temp_2.Paid_Date;
                                            display_Oder_2.OrderName = "Tiền Giờ";
                                            display_Oder_2.Stt = Display_No;
                                            int D_Id_Customer = 0;
                                            try { D_Id_Customer = Convert.ToInt32(Order_Temp_2.Id_Customer); } catch (Exception) { D_Id_Customer = 0; }
                                            var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Order_Temp_2.Id_Table).SingleOrDefault();
                                            if (Table != null)
                                            {
                                                display_Oder_2.TableName = Table.Vn_Table_Name;
                                            }
                                            var User = DataProvider.Ins.Data.Users.Where(c => c.Id == Order_Temp_2.Id_Staff).SingleOrDefault();
                                            if (User != null)
                                            {
                                                display_Oder_2.StaffName = User.Real_Name;
                                            }
                                            var Customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == D_Id_Customer).SingleOrDefault();
                                            if (Customer != null)
                                            {
                                                display_Oder_2.CustomerName = Customer.Real_Name;
                                            }

                                            List_Oders.Add(display_Oder_2);

                                        }
                                    }
                                }
                                // A single element means there was no slash, so the bill has no
                                // product part.
                                if (demo_1_1.Length != 1)
                                {
                                    if (demo_1_1[1].Length != 0)
                                    {
                                        Display_No++;
                                        string[] demo_2_2 = demo_1_1[1].Split(',');
                                        for (int i = 0; i < demo_2_2.Length; i++)
                                        {
                                            Display_No++;
                                            // Products are looked up in Ouput_Orders by id; a
                                            // missing row leaves no list entry.
                                            int D_Id_Product = Convert.ToInt32(demo_2_2[i]);
                                            var Order_Temp_2 = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == D_Id_Product).SingleOrDefault();
                                            Display_Oder display_Oder_3 = new Display_Oder();
                                            if (Order_Temp_2 != null)
                                            {
                                                Total_Product_Money += Convert.ToInt32(Order_Temp_2.Product_Price);
                                                display_Oder_3.Quantity = Order_Temp_2.Product_Quantity;
                                                display_Oder_3.PricePerUnit = Order_Temp_2.Price_Unit;
                                                display_Oder_3.Total_Money = Order_Temp_2.Product_Price;
                                                display_Oder_3.PaidDate = Order_Temp_2.Paid_Date;
                                                display_Oder_3.CreatedDate = Order_Temp_2.Created_Date;
                                                display_Oder_3.OrderName = Order_Temp_2.Product_Name;
                                                display_Oder_3.PaidDate = Order_Temp_2.Paid_Date;
                                                display_Oder_3.Stt = Display_No;
                                                int D_Id_Customer = 0;
                                                try { D_Id_Customer = Convert.ToInt32(Order_Temp_2.Id_Customer); } catch (Exception) { D_Id_Customer = 0; }
                                                var Table = DataProvider.Ins.Data.Tables.Where(c => c.Id == Order_Temp_2.Id_Table).SingleOrDefault();
                                                if (Table != null)
                                                {
                                                    display_Oder_3.TableName = Table.Vn_Table_Name;
                                                }
                                                var User = DataProvider.Ins.Data.Users.Where(c => c.Id == Order_Temp_2.Id_Staff).SingleOrDefault();
                                                if (User != null)
                                                {
                                                    display_Oder_3.StaffName = User.Real_Name;
                                                }
                                                var Customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == D_Id_Customer).SingleOrDefault();
                                                if (Customer != null)
                                                {
                                                    display_Oder_3.CustomerName = Customer.Real_Name;
                                                }
                                                List_Oders.Add(display_Oder_3);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
        );
        }

        /// <summary>
        /// Builds the receipt text for one bill as a FlowDocument, or returns null after showing a
        /// message box when the bill is missing or any step throws. Printer_Name is printed as the
        /// cashier label, Id_No selects the bill by its string form, and the paper layout (wide or
        /// narrow) comes from the club settings. The method is async only because the payment QR
        /// image is fetched with await.
        /// </summary>
        private async Task<FlowDocument> CreateFlowDocument(string Printer_Name, string Id_No, string Type_Paid)
        {
            FlowDocument doc = new FlowDocument();
            try
            {
                // A context of its own that is disposed when the document is done; the returned
                // FlowDocument keeps only copied strings and the QR image, not database entities.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The id is matched as text against Id.ToString(), so callers pass the number
                    // already converted to a string.
                    var myOrder = db.Accumulates.FirstOrDefault(c => c.Id.ToString() == Id_No);
                    if (myOrder == null)
                    {
                        MessageBox.Show("Không tìm thấy hóa đơn!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }

                    // SingleOrDefault expects at most one Club_Info row; with none, every header
                    // field below falls back to an empty string.
                    var clubInfo = db.Club_Info.SingleOrDefault();
                    var detailTableCheck = db.Tables.FirstOrDefault(c => c.Id == myOrder.Id_Table);
                    string clubName = clubInfo?.Club_Name ?? "";
                    string clubAddress = clubInfo?.Club_Address ?? "";
                    string clubHotline = clubInfo?.Club_Hotline ?? "";
                    string clubSTK = clubInfo?.Club_Website ?? "";
                    // The Club_Logo field is read as the layout switch: null or 0 selects the wide
                    // layout, any other number the narrow one.
                    int printType = clubInfo?.Club_Logo == null ? 0 : Convert.ToInt32(clubInfo.Club_Logo);

                    // Wide layout is 270 units across with a 44 character rule, narrow is 165
                    // units with 32; the column sizes and formats below are all chosen to match
                    // these.
                    double pageWidth = printType == 0 ? 270 : 165;
                    int totalLineWidth = printType == 0 ? 44 : 32;

                    doc.PageWidth = pageWidth;
                    doc.ColumnWidth = pageWidth;
                    doc.MaxPageWidth = pageWidth;
                    doc.FontWeight = FontWeights.SemiBold;
                    doc.PagePadding = new Thickness(3);
                    doc.ColumnGap = 0;
                    // A fixed-pitch font is what lets the PadRight and string.Format field widths
                    // below line up into columns.
                    doc.FontFamily = new FontFamily("Courier New");

                    Section sec = new Section();
                    
                    Paragraph pHeader = new Paragraph
                    {
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    pHeader.Inlines.Add(new Run(clubName.ToUpper()));

                    Paragraph pHeaderInfo = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };
                    pHeaderInfo.Inlines.Add("SĐT: " + clubHotline);
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    pHeaderInfo.Inlines.Add("STK: " + clubSTK);
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    pHeaderInfo.Inlines.Add("Đ/C: " + clubAddress);
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    // CreateBreakLine gets the character count of the current layout so the
                    // divider spans the receipt width.
                    pHeaderInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                    pHeaderInfo.Inlines.Add(new LineBreak());

                    Paragraph pTitle = new Paragraph
                    {
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    pTitle.Inlines.Add("HÓA ĐƠN #" + Id_No);
                    pTitle.Inlines.Add(new LineBreak());
                    
                    // A bill with a Play_Paid time prints that time; otherwise the current time is
                    // printed instead.
                    string billTimeText = myOrder.Play_Paid.HasValue ? 
                        myOrder.Play_Paid.Value.ToString("dd/MM/yyyy HH:mm") : 
                        DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                    pTitle.Inlines.Add(new Run(billTimeText) { FontSize = 11, FontWeight = FontWeights.Normal });
                    pTitle.Inlines.Add(new LineBreak());

                    Paragraph pInfo = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };

                    // Missing table row or customer fall back to fixed placeholder text;
                    // customerId stays the walk-in label when the bill has no customer or the
                    // customer row is gone.
                    string tableName = detailTableCheck?.Vn_Table_Name ?? "Không xác định";
                    string customerId = "Lẻ";
                    string customerName = "";
                    
                    if (myOrder.Id_Customer != null)
                    {
                        var customer = db.Customers.FirstOrDefault(c => c.Id == myOrder.Id_Customer.Value);
                        if (customer != null)
                        {
                            customerId = customer.Id.ToString();
                            customerName = customer.Real_Name;
                        }
                    }

                    // Two-column info lines: the left text is padded to 24 characters on wide
                    // paper or 16 on narrow, and the right text is cut to fit the rest less two,
                    // giving 44-24-2 = 18 or 32-16-2 = 14 characters.
                    int leftColumnWidth = printType == 0 ? 24 : 16;
                    int maxRightLength = totalLineWidth - leftColumnWidth - 2;
                    
                    // Names are cut before building the lines, e.g. a 20 character table name
                    // keeps its first 12, so "Bàn: " plus the name is at most 17 characters and
                    // fits the 24 column left side.
                    string tableDisplay = tableName.Length > 12 ? tableName.Substring(0, 12) : tableName;
                    string customerDisplay = customerId.Length > 15 ? customerId.Substring(0, 15) : customerId;
                    
                    string line1Left = "Bàn: " + tableDisplay;
                    string line1Right = "KH: " + customerDisplay;
                    
                    // "KH: " plus a 15 character id is 19 characters, so the right side can still
                    // overflow; cutting to maxRightLength gives 18 on wide and 14 on narrow paper.
                    if (line1Right.Length > maxRightLength)
                        line1Right = line1Right.Substring(0, maxRightLength);
                        
                    pInfo.Inlines.Add(line1Left.PadRight(leftColumnWidth) + line1Right);
                    pInfo.Inlines.Add(new LineBreak());

                    // Labels longer than 12 characters are cut to 12; a null name prints the same
                    // text as the reprint label.
                    string cashierDisplay = (Printer_Name)?.Length > 12 ? Printer_Name.Substring(0, 12) : (Printer_Name ?? "In Lại");
                    // The type field is fixed to the reprint label regardless of the arguments.
                    string typeDisplay = "In Lại";
                    
                    string line2Left = "TN: " + cashierDisplay;
                    string line2Right = "TT: " + typeDisplay;
                    
                    if (line2Right.Length > maxRightLength)
                        line2Right = line2Right.Substring(0, maxRightLength);
                        
                    pInfo.Inlines.Add(line2Left.PadRight(leftColumnWidth) + line2Right);
                    pInfo.Inlines.Add(new LineBreak());
                    pInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                    pInfo.Inlines.Add(new LineBreak());
                    
                    pInfo.Inlines.Add("DỊCH VỤ SỬ DỤNG");

                    Paragraph pTableHeader = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 1),
                        TextAlignment = TextAlignment.Left,
                        FontWeight = FontWeights.Bold
                    };
                    // The header text is laid out to sit over the item columns formatted further
                    // down for each layout.
                    string headerLine = printType == 0 ? "Tên DV              |SL |  ĐG  |T.Tiền" : "Tên DV     |SL| ĐG |T.Tiền";
                    pTableHeader.Inlines.Add(headerLine);
                    pTableHeader.Inlines.Add(new LineBreak());
                    pTableHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    Paragraph pServices = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };

                    int totalGameMoneyCalculated = 0;
                    int totalProductMoneyCalculated = 0;

                    // Item lines are read from the same packed Id_Game layout as in window
                    // loading: game ids before the slash, product ids after it, all before the
                    // first colon.
                    if (myOrder.Id_Game.Contains(":"))
                    {
                        string[] parts = myOrder.Id_Game.Split(':');
                        if (parts.Length != 0 && !string.IsNullOrEmpty(parts[0]))
                        {
                            string[] gameAndProduct = parts[0].Split('/');
                            
                            if (gameAndProduct.Length != 0 && !string.IsNullOrEmpty(gameAndProduct[0]))
                            {
                                // Blank pieces such as the one left by a trailing comma are
                                // dropped; a non-numeric piece makes int.Parse throw, which the
                                // outer catch turns into the error message and a null result.
                                var gameIds = gameAndProduct[0].Split(',')
                                    .Where(x => !string.IsNullOrWhiteSpace(x))
                                    .Select(int.Parse)
                                    .ToList();

                                if (gameIds.Count > 0)
                                {
                                    // All listed games load in one query and print in start time
                                    // order.
                                    var games = db.Game_Orders
                                        .Where(g => gameIds.Contains(g.Id))
                                        .OrderBy(g => g.Start_Time)
                                        .ToList();

                                    foreach (var game in games)
                                    {
                                        // Missing times print as the current time and missing
                                        // minutes or price as 0, so a half-filled game row still
                                        // prints a line.
                                        DateTime startTime = game.Start_Time ?? DateTime.Now;
                                        DateTime endTime = game.End_Time ?? DateTime.Now;
                                        int minutes = game.Count_Minutes ?? 0;
                                        int priceGame = game.Price_Game ?? 0;
                                        // Integer division rounds down: 50,000 over 90 minutes
                                        // gives 555 per minute, shown as 33,300 per hour, while
                                        // the line total stays the stored 50,000.
                                        int pricePerMinute = minutes > 0 ? priceGame / minutes : 0;
                                        // The unit column for games shows this hourly rate rather
                                        // than the per-minute one.
                                        int pricePerHour = pricePerMinute * 60;
                                        totalGameMoneyCalculated += priceGame;

                                        // With both times the label is far longer than 16
                                        // characters, so narrow paper always falls back to the
                                        // short label.
                                        string fullTimeLabel = $"Tiền Giờ ({startTime:HH:mm}-{endTime:HH:mm})";
                                        int maxTimeLabelLength = printType == 0 ? 25 : 16;
                                        string displayTimeLabel = fullTimeLabel.Length > maxTimeLabelLength ? "Tiền Giờ" : fullTimeLabel;

                                        pServices.Inlines.Add(new Run(displayTimeLabel) { FontWeight = FontWeights.Bold });
                                        pServices.Inlines.Add(new LineBreak());

                                        // FormatToK turns the amounts into short text that fits
                                        // the narrow price columns.
                                        string priceFormatted = BillPrintingHelpers.FormatToK(pricePerHour);
                                        string totalFormatted = BillPrintingHelpers.FormatToK(priceGame);
                                        
                                        string line;
                                        // Wide game lines use a 20 character name column, then 3,
                                        // 5 and 7 character right-aligned fields for minutes, rate
                                        // and total; narrow lines use 8, 3, 4 and 6.
                                        if (printType == 0)
                                            line = string.Format("{0,-20}{1,3} {2,5} {3,7}", "Tổng", minutes, priceFormatted, totalFormatted);
                                        else
                                            line = string.Format("{0,-8}{1,3} {2,4} {3,6}", "Tổng", minutes, priceFormatted, totalFormatted);
                                        
                                        pServices.Inlines.Add(line);
                                        pServices.Inlines.Add(new LineBreak());
                                    }
                                }
                            }

                            if (gameAndProduct.Length > 1 && !string.IsNullOrEmpty(gameAndProduct[1]))
                            {
                                // Product ids are parsed the same way as game ids, with the same
                                // failure path on non-numeric text.
                                var productIds = gameAndProduct[1].Split(',')
                                    .Where(x => !string.IsNullOrWhiteSpace(x))
                                    .Select(int.Parse)
                                    .ToList();

                                // No ordering is applied here, so product lines follow the order
                                // the query returns.
                                var products = db.Ouput_Orders
                                    .Where(p => productIds.Contains(p.Id))
                                    .ToList();

                                foreach (var productOrder in products)
                                {
                                    string productName = productOrder.Product_Name;
                                    // Quantity, unit price and line price must be set; a null one
                                    // makes .Value throw and the whole receipt falls into the
                                    // error path.
                                    int quantity = productOrder.Product_Quantity.Value;
                                    int pricePerUnit = productOrder.Price_Unit.Value;
                                    int totalPrice = productOrder.Product_Price.Value;
                                    totalProductMoneyCalculated += totalPrice;

                                    string priceFormatted = BillPrintingHelpers.FormatToK(pricePerUnit);
                                    string totalFormatted = BillPrintingHelpers.FormatToK(totalPrice);

                                    // The name limits match the name column widths of the two
                                    // product formats: 20 characters wide, 11 narrow.
                                    int maxProductNameLength = printType == 0 ? 20 : 11;

                                    // A short name shares one line with its numbers, e.g. on wide
                                    // paper "Coca" is padded to 20 characters and followed by
                                    // quantity, unit price and total.
                                    if (productName.Length <= maxProductNameLength)
                                    {
                                        string productLine;
                                        if (printType == 0)
                                            productLine = string.Format("{0,-20}{1,3} {2,5} {3,7}", productName, quantity, priceFormatted, totalFormatted);
                                        else
                                            productLine = string.Format("{0,-11}{1,2} {2,4} {3,6}", productName, quantity, priceFormatted, totalFormatted);
                                        
                                        pServices.Inlines.Add(productLine);
                                        pServices.Inlines.Add(new LineBreak());
                                    }
                                    else
                                    {
                                        // A long name gets a line of its own, then the numbers go
                                        // on a second line whose blank first field keeps them
                                        // under the column headers.
                                        pServices.Inlines.Add(new Run(productName));
                                        pServices.Inlines.Add(new LineBreak());
                                        
                                        string productDetailsLine;
                                        if (printType == 0)
                                            productDetailsLine = string.Format("{0,20}{1,3} {2,5} {3,7}", "", quantity, priceFormatted, totalFormatted);
                                        else
                                            productDetailsLine = string.Format("{0,11}{1,2} {2,4} {3,6}", "", quantity, priceFormatted, totalFormatted);
                                        
                                        pServices.Inlines.Add(productDetailsLine);
                                        pServices.Inlines.Add(new LineBreak());
                                    }
                                }
                            }
                        }
                    }

                    // Closes the item list with a divider even when no item lines were written.
                    pServices.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    // Optional adjustments default to 0 so the checks below simply hide them; the
                    // grand total has to be present, since .Value on a null throws into the error
                    // path.
                    int discountGame = myOrder.Discount ?? 0;
                    int discountProduct = myOrder.Discount_Product ?? 0;
                    int aMinus = myOrder.A_Minus ?? 0;
                    int aPlus = myOrder.A_Plus ?? 0;
                    int totalMoney = myOrder.Total_Price.Value;

                    Paragraph pTotal = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 3),
                        TextAlignment = TextAlignment.Right
                    };

                    // The two subtotal lines show the amounts stored on the bill, formatted with
                    // thousand separators by n0.
                    pTotal.Inlines.Add($"Tổng Tiền Giờ: {myOrder.Total_Game:n0}");
                    pTotal.Inlines.Add(new LineBreak());
                    pTotal.Inlines.Add($"Tổng Tiền Đồ: {myOrder.Total_Product:n0}");
                    pTotal.Inlines.Add(new LineBreak());

                    // Each discount and accumulated-points line is printed only when its amount is
                    // above 0.
                    if (discountGame > 0)
                    {
                        pTotal.Inlines.Add($"Giảm Giờ: {discountGame:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }
                    if (discountProduct > 0)
                    {
                        pTotal.Inlines.Add($"Giảm Đồ: {discountProduct:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }
                    if (aMinus > 0)
                    {
                        pTotal.Inlines.Add($"SD Tích Lũy: {aMinus:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }
                    if (aPlus > 0)
                    {
                        pTotal.Inlines.Add($"Tích Lũy Mới: {aPlus:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }

                    // The final payable amount is the stored Total_Price, printed bold and larger
                    // than the lines above it.
                    pTotal.Inlines.Add(new Run($"Tổng Tiền: {totalMoney:n0}")
                    {
                        FontWeight = FontWeights.Bold,
                        FontSize = 12
                    });

                    // This paragraph is always placed in the receipt; it stays empty when no bank
                    // account exists or the QR image cannot be made.
                    Paragraph pQR = new Paragraph
                    {
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 10, 0, 10)
                    };

                    // Only the first stored banking account is used for the payment QR.
                    var listBankingAccount = DbCreator.selectBankingAccount("BankingAccount");
                    if (listBankingAccount.Count != 0)
                    {
                        // The QR asks for the full bill total, so a scan pays the amount printed
                        // above it.
                        int qrAmount = totalMoney;
                        string qrBankBin = listBankingAccount[0].accId;
                        string qrAccount = listBankingAccount[0].accountNum;
                        // The transfer note is a fixed prefix, the bill number and the truncated
                        // table name, linking an incoming payment back to this bill.
                        string qrAddInfo = "CK LORROVAN" + Id_No + " " + tableDisplay;
                        string qrAccountName = listBankingAccount[0].accountName;

                        try
                        {
                            // The bank bin, account number, amount, note and account name go to
                            // VietQrHelper, which returns the image to embed.
                            BitmapImage qrBitmap = await VietQrHelper.CreateVietQrBitmapAsync(
                                qrBankBin, qrAccount, qrAmount, qrAddInfo, qrAccountName, "compact"
                            );

                            // 150 units square scaled with Uniform, which still fits inside the
                            // narrow 165 unit page less its 3 unit padding.
                            var imgControl = new Image()
                            {
                                Source = qrBitmap,
                                Width = 150,
                                Height = 150,
                                Stretch = System.Windows.Media.Stretch.Uniform
                            };

                            // The caption and the closing divider are added only after the image
                            // is ready, so a failure leaves the paragraph fully empty.
                            pQR.Inlines.Clear();
                            pQR.Inlines.Add(imgControl);
                            pQR.Inlines.Add(new LineBreak());
                            pQR.Inlines.Add(new Run("Quét mã để thanh toán (VietQR)") { FontSize = 10 });
                            pQR.Inlines.Add(new LineBreak());
                            pQR.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                        }
                        catch (Exception ex)
                        {
                            // A QR failure is written to the console only; the receipt is still
                            // returned without the code.
                            Console.WriteLine("[VietQR] Error: " + ex.Message);
                        }
                    }

                    Paragraph pFooter = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    pFooter.Inlines.Add("Hẹn Gặp Lại Quý Khách");
                    pFooter.Inlines.Add(new LineBreak());
                    pFooter.Inlines.Add(new Run("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động") { FontSize = 10 });
                    pFooter.Inlines.Add(new LineBreak());
                    pFooter.Inlines.Add(new Run("http://pos.example - 0900.00.000") { FontSize = 10 });

                    // Blocks are added in top-to-bottom receipt order: header, contact details,
                    // title, bill info, column header, items, totals, QR and footer.
                    sec.Blocks.Add(pHeader);
                    sec.Blocks.Add(pHeaderInfo);
                    sec.Blocks.Add(pTitle);
                    sec.Blocks.Add(pInfo);
                    sec.Blocks.Add(pTableHeader);
                    sec.Blocks.Add(pServices);
                    sec.Blocks.Add(pTotal);
                    sec.Blocks.Add(pQR);
                    sec.Blocks.Add(pFooter);

                    doc.Blocks.Add(sec);
                    return doc;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the queries, parsing or null values ends here: the user sees
                // the message and the caller gets null, so it prints nothing.
                MessageBox.Show($"Lỗi tạo hóa đơn: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
    }
}
