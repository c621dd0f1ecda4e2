/*
 * Builds two printable WPF FlowDocuments from database rows and refreshes the in-memory table and
 * product caches. CreateFlowDocument lays out a kitchen ticket for one table, listing every
 * ordered item with its quantity and note. CreateFlowDocumentTag prints one small label per unit
 * of a single ordered item. Each document method opens its own database context, reads the club
 * info row and the table row, and on any exception shows a message box and returns null instead of
 * throwing. ClearCache empties both caches and reloads them, and the static fields at the end hold
 * state shared by every SocketManager instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.Json;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        /// <summary>
        /// Returns a ticket made of six paragraphs: club name, title with the current time,
        /// table/staff/zone info, column header, item lines and a closing footer. The item lines
        /// come from List_Printer_Products, and Table_Name plays no part in the output.
        /// </summary>
        public FlowDocument CreateFlowDocument(string Printer_Name, int Id_Table, List<Models.Ouput_Orders> List_Printer_Products, string Table_Name, string Zone)
        {
            FlowDocument document = new FlowDocument();
            try
            {
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    // FirstOrDefault tolerates zero or several club info rows; with none, the name
                    // is empty and the narrow-paper path is never chosen.
                    var info = db.Club_Info.FirstOrDefault();
                    var table = db.Tables.FirstOrDefault(c => c.Id == Id_Table);
                    string nameCLB = info?.Club_Name ?? "";
                    // The Club_Logo value is converted to an integer and only compared with zero,
                    // so any non-zero value selects the narrow layout. A value that
                    // Convert.ToInt32 cannot parse throws into the outer catch.
                    int paperWidth = (info != null && info.Club_Logo != null) ? Convert.ToInt32(info.Club_Logo) : 0;
                    // Zero gives a 270-unit page with 44-character separators; any other value
                    // gives 165 units and 32 characters.
                    double pageWidth = paperWidth == 0 ? 270 : 165;
                    int lineWidth = paperWidth == 0 ? 44 : 32;
                    document.PageWidth = pageWidth;
                    document.ColumnWidth = pageWidth;
                    document.MaxPageWidth = pageWidth;
                    document.FontWeight = FontWeights.SemiBold;
                    document.PagePadding = new Thickness(3);
                    document.ColumnGap = 0;
                    // A monospaced font is required because the item lines are aligned by space
                    // padding in string.Format.
                    document.FontFamily = new FontFamily("Courier New");
                    Section section = new Section();
                    Paragraph pClubName = new Paragraph()
                    {
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    pClubName.Inlines.Add(new Run(nameCLB.ToUpper()));
                    Paragraph pTitle = new Paragraph()
                    {
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 5, 0, 3)
                    };
                    pTitle.Inlines.Add("PHIẾU CHẾ BIẾN");
                    pTitle.Inlines.Add(new LineBreak());
                    // The time comes from PreciseClockService rather than DateTime.Now, so tickets
                    // match the clock the rest of that service reports.
                    pTitle.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm"))
                    {
                        FontSize = 11,
                        FontWeight = FontWeights.Normal
                    });
                    pTitle.Inlines.Add(new LineBreak());
                    pTitle.Inlines.Add(BillPrintingHelpers.CreateBreakLine(lineWidth));
                    Paragraph pInfo = new Paragraph()
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };
                    // A missing table row still prints the ticket, with a placeholder name.
                    string tableName = table?.Vn_Table_Name ?? "Không xác định";
                    pInfo.Inlines.Add(new Run("Tên Bàn: ")
                    {
                        FontSize = 11,
                        FontWeight = FontWeights.Bold
                    });
                    pInfo.Inlines.Add(new Run(tableName)
                    {
                        FontSize = 16,
                        FontWeight = FontWeights.ExtraBold
                    });
                    pInfo.Inlines.Add(new LineBreak());
                    // Printer_Name is treated as an account name. When a matching user exists,
                    // that user's Real_Name replaces it; otherwise the raw value is printed. An
                    // empty Printer_Name is looked up as "Unknown".
                    string staffName = "Unknown";
                    if (!string.IsNullOrEmpty(Printer_Name))
                    {
                        staffName = Printer_Name;
                    }
                    try
                    {
                        var user = db.Users.Where(c => c.Account == staffName).FirstOrDefault();
                        if (user != null)
                        {
                            staffName = user.Real_Name;
                        }
                    }
                    catch (Exception)
                    {
                        staffName = Printer_Name;
                    }
                    pInfo.Inlines.Add("Nhân Viên: " + staffName);
                    pInfo.Inlines.Add(new LineBreak());
                    pInfo.Inlines.Add("Khu Vực: " + Zone);
                    pInfo.Inlines.Add(new LineBreak());
                    pInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(lineWidth));
                    pInfo.Inlines.Add(new LineBreak());
                    pInfo.Inlines.Add("DANH SÁCH GỌI MÓN");
                    Paragraph pHeader = new Paragraph()
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 1),
                        TextAlignment = TextAlignment.Left,
                        FontWeight = FontWeights.Bold
                    };
                    // These header strings are hand-spaced to sit above the padded columns below,
                    // so they must change together with the format widths.
                    string headerFormat = paperWidth == 0
                        ? "Tên Món                       | SL"
                        : "Tên Món               | SL";
                    pHeader.Inlines.Add(headerFormat);
                    Paragraph pProducts = new Paragraph()
                    {
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left,
                        FontWeight = FontWeights.ExtraBold
                    };
                    if (List_Printer_Products != null && List_Printer_Products.Count > 0)
                    {
                        foreach (var item in List_Printer_Products)
                        {
                            string name = item.Product_Name ?? "";
                            // Every item must carry a quantity: a null Product_Quantity makes
                            // .Value throw, which ends in the outer catch and a null document.
                            int quantity = item.Product_Quantity.Value;
                            string note = item.Note ?? "";
                            string productLine;
                            if (paperWidth == 0)
                            {
                                // Name padded to 30 characters, quantity right-aligned in 3. For
                                // example, "Coffee" with 2 gives "Coffee" plus 24 spaces, then "
                                // 2", 33 characters in all. Longer names are not cut and push the
                                // quantity to the right.
                                productLine = string.Format("{0,-30}{1,3}", name, quantity);
                            }
                            else
                            {
                                productLine = string.Format("{0,-22}{1,3}", name, quantity);
                            }
                            pProducts.Inlines.Add(new Run(productLine)
                            {
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold
                            });
                            pProducts.Inlines.Add(new LineBreak());
                            // Notes get their own indented grey italic line only when non-empty,
                            // so items without notes take a single line.
                            if (!string.IsNullOrEmpty(note))
                            {
                                pProducts.Inlines.Add(new Run("  → " + note)
                                {
                                    FontSize = 10,
                                    FontStyle = FontStyles.Italic,
                                    Foreground = Brushes.Gray
                                });
                                pProducts.Inlines.Add(new LineBreak());
                            }
                        }
                    }
                    else
                    {
                        // A null or empty list still yields a printable ticket carrying an
                        // explicit placeholder line.
                        pProducts.Inlines.Add(new Run("(Không có món nào)")
                        {
                            FontStyle = FontStyles.Italic,
                            Foreground = Brushes.Gray
                        });
                        pProducts.Inlines.Add(new LineBreak());
                    }
                    pProducts.Inlines.Add(BillPrintingHelpers.CreateBreakLine(lineWidth));
                    Paragraph pPromo = new Paragraph()
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    pPromo.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                    pPromo.Inlines.Add(new LineBreak());
                    pPromo.Inlines.Add(new Run("http://pos.example - 0000.00.000")
                    {
                        FontSize = 10
                    });
                    // Block order here is the print order on paper.
                    section.Blocks.Add(pClubName);
                    section.Blocks.Add(pTitle);
                    section.Blocks.Add(pInfo);
                    section.Blocks.Add(pHeader);
                    section.Blocks.Add(pProducts);
                    section.Blocks.Add(pPromo);
                    document.Blocks.Add(section);
                    return document;
                }
            }
            catch (Exception err)
            {
                // The error is reported on screen and callers receive null, so they must check
                // before printing.
                MessageBox.Show("Lỗi tạo phiếu chế biến: " + err.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
        

        /// <summary>
        /// Rebuilds both caches from the Tables and Product_Categorys tables. Readers that run
        /// during the rebuild may see them empty or partly filled.
        /// </summary>
        public void ClearCache()
        {
            try
            {
                // Clearing first means rows deleted from the database also disappear from the
                // caches, not just gain new ones.
                _tableCache.Clear();
                _productCache.Clear();
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    var tables = db.Tables.ToList();
                    foreach (var table in tables)
                    {
                        // TryAdd keyed by Id keeps the first row for a given Id and does not
                        // overwrite it.
                        _tableCache.TryAdd(table.Id, table);
                    }
                    var products = db.Product_Categorys.ToList();
                    foreach (var product in products)
                    {
                        _productCache.TryAdd(product.Id, product);
                    }
                    Console.WriteLine($"[ClearCache] Refreshed {_tableCache.Count} tables, {_productCache.Count} products");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ClearCache] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Produces a label document with one paragraph per unit of Printer_Product. For quantity 3
        /// it repeats the same date, table, product and note block three times.
        /// </summary>
        public FlowDocument CreateFlowDocumentTag(string Printer_Name, Models.Ouput_Orders Printer_Product, int Id_Table)
        {
            FlowDocument document = new FlowDocument();
            try
            {
                using (var db = new Models.BilliardsDatabaseEntities())
                {
                    // SingleOrDefault throws if there are several club info rows or several tables
                    // with this Id. That lands in the catch and returns null, unlike the ticket
                    // method, which uses FirstOrDefault.
                    var info = db.Club_Info.SingleOrDefault();
                    var table = db.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    string _nameCLB = "";
                    string _addressCLB = "";
                    string _hotline = "";
                    string _emailCLB = "";
                    int _paper_width = 0;
                    if (info != null)
                    {
                        _nameCLB = info.Club_Name == null ? "" : info.Club_Name;
                        _addressCLB = info.Club_Address == null ? "" : info.Club_Address;
                        _hotline = info.Club_Hotline == null ? "" : info.Club_Hotline;
                        _emailCLB = info.Club_Website == null ? "" : info.Club_Website;
                        // The same integer conversion as the ticket method, so a non-numeric value
                        // also fails the whole label.
                        _paper_width = info.Club_Logo == null ? 0 : Convert.ToInt32(info.Club_Logo);
                    }
                    // WPF sizes are in device-independent units of 1/96 inch, so the page is about
                    // 1.96 by 1.18 inches regardless of the club settings read above.
                    document.PageWidth = 188.16;
                    document.PageHeight = 113.28;
                    document.FontFamily = new FontFamily("Arial");
                    Section section = new Section();
                    // The lifted comparison against a nullable quantity is false when it is null,
                    // so a null or zero quantity yields an empty section rather than an error.
                    for (int j = 1; j <= Printer_Product.Product_Quantity; j++)
                    {
                        Paragraph para = new Paragraph();
                        para.TextAlignment = TextAlignment.Left;
                        TextBlock _Date = new TextBlock();
                        _Date.FontSize = 11;
                        // The long date uses the current culture's format, so its text and length
                        // depend on the machine's regional settings.
                        _Date.Text = PreciseClockService.Instance.CurrentTime.DateTime.ToLongDateString() + " " + PreciseClockService.Instance.CurrentTime.DateTime.ToString("HH:mm");
                        para.Inlines.Add(_Date);
                        TextBlock _Table = new TextBlock();
                        if (table != null)
                            _Table.Text = "Tên bàn  : " + table.Vn_Table_Name;
                        else
                            _Table.Text = "Tên bàn  : Không xác định";
                        _Table.FontSize = 11;
                        para.Inlines.Add(_Table);
                        para.Inlines.Add(new LineBreak());
                        TextBlock _Product = new TextBlock();
                        _Product.FontSize = 13;
                        _Product.Text = Printer_Product.Product_Name;
                        _Product.FontWeight = FontWeights.Bold;
                        _Product.TextWrapping = TextWrapping.Wrap;
                        para.Inlines.Add(_Product);
                        TextBlock _Note = new TextBlock();
                        _Note.FontSize = 11;
                        // A fixed width keeps the note inside the small label. Longer text is not
                        // wrapped because TextWrapping is not set on this block.
                        _Note.Width = 105.0;
                        _Note.Text = Printer_Product.Note;
                        para.Inlines.Add(_Note);
                        section.Blocks.Add(para);
                    }
                    document.Blocks.Add(section);
                    return document;
                }
            }
            catch (Exception)
            {
                // Any failure, including the duplicate-row case above, shows a generic message and
                // returns null.
                MessageBox.Show("Có lỗi trong quá trình tạo hóa đơn !");
                return null;
            }
        }

        /// <summary>
        /// Static fields shared across all SocketManager instances and threads, which is why the
        /// concurrent dictionary is used here. It maps a string key to a time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _userOkCache = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Maps a string key to a start/end pair; the concurrent dictionary allows lookups and
        /// updates from several threads without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime StartDate, DateTime EndDate)> _dateRangeCache
            = new ConcurrentDictionary<string, (DateTime, DateTime)>();
        /// <summary>
        /// AsyncLocal gives each asynchronous call flow its own RequestContext value, which is
        /// carried across awaits without leaking into parallel flows.
        /// </summary>
        private static readonly AsyncLocal<RequestContext> _requestCtx = new AsyncLocal<RequestContext>();
        /// <summary>
        /// A fixed set of action names. The default HashSet comparer is case-sensitive, so a lookup
        /// must use exactly these lower-case spellings to match.
        /// </summary>
        private static readonly HashSet<string> ReadProps = new HashSet<string>()
        {
            "homepage","homepagestaff","detailtable","detailorder","getmenu",
            "checkout","checkout_filter","checkout_day","checkout_day_selected",
            "get_list_product","get_list_product_month","get_list_product_selected_day",
            "get_revenue_analysis","dashboard_get","revenue_summary","revenue_orders",
            "clubinfo_get","emppromo_get","taxinv_get","stocktake_get","stocktake_buy_detail","stocktake_sale_detail"
        };
        /// <summary>
        /// Lock object paired with the detail-list fields below, which are plain static fields, so
        /// access to them is not synchronized on its own.
        /// </summary>
        private static readonly object _detailListsLock = new object();
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp, together with an empty day
        /// string.
        /// </summary>
        private static DateTime _detailListsExpires = DateTime.MinValue;
        private static string _detailListsDay = "";
        /// <summary>
        /// Lists of dynamic items, so their members are resolved only at run time, not checked at
        /// compile time.
        /// </summary>
        private static List<dynamic> _detailCustomers = new List<dynamic>();
        private static List<dynamic> _detailEvents = new List<dynamic>();
    }
}
