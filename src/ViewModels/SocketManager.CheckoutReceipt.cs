/*
 * Builds the printable checkout receipt as a WPF FlowDocument for one of two paper widths, reading
 * club, table, customer, cashier and promotion details from one database context. Play time is
 * printed per game order in one of three ways: a fixed-price event line, a walk through dated
 * price tiers that follows table transfers, or a flat or per-transfer total. Product lines follow,
 * then the money totals exactly as the caller passed them, one QR image chosen by precedence, and
 * a fixed footer. Paragraphs are built separately and added to one Section in print order at the
 * end. Any exception shows a message box and makes the method return null.
 */
using Lorrovan.Models;
using Microsoft.CSharp.RuntimeBinder;
using SocketIOClient;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using Path = System.IO.Path;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        /// <summary>
        /// The game, product, discount, tax, service and payable totals all come from the caller
        /// and are printed as given; the only total recomputed here is the game total under a
        /// fixed-price event. idNo appears in the title and in the QR transfer note, typePaid is
        /// shown as the payment type, and printerName is looked up as a user account to find the
        /// cashier's name.
        /// </summary>
        public async Task<FlowDocument> CreateFlowDocumentCheckoutNew(string printerName, string idNo, string typePaid, int idTable, int? idCustomer, int? idEvent, ObservableCollection<Game_Orders> listGamePrint, ObservableCollection<Ouput_Orders> listProductPrint, int totalGamePrint, int totalProductPrint, int discountGamePrint, int discountProductPrint, int totalMoneyPrint, int totalTax, int totalServiceFree)
        {
            // Created outside the try so the method has a document to fill; on failure it is
            // discarded and null is returned instead.
            FlowDocument doc = new FlowDocument();
            try
            {
                // Every query, including those inside the game-time loop and the transfer-name
                // lookups, runs on this one context, so the document is fully built before the
                // context is disposed.
                using (var db = new BilliardsDatabaseEntities())
                {
                    // === LẤY THÔNG TIN CÂU LẠC BỘ ===
                    var clubInfo = db.Club_Info.SingleOrDefault();
                    // SingleOrDefault expects at most one club row; a second row makes it throw,
                    // and the outer catch then turns that into a null result. The table row looked
                    // up here supplies the table name, the table type used for tier prices, and
                    // Table_Price for untiered time.
                    var detailTableCheck = db.Tables.FirstOrDefault(c => c.Id == idTable);

                    // Missing club data prints as empty text, not "null", in the header lines.
                    string clubName = clubInfo?.Club_Name ?? "";
                    string clubAddress = clubInfo?.Club_Address ?? "";
                    string clubHotline = clubInfo?.Club_Hotline ?? "";
                    // The value printed after the "STK:" label is taken from Club_Website.
                    string clubSTK = clubInfo?.Club_Website ?? "";
                    //(80k) hay 58k
                    int printType = (clubInfo?.Club_Logo == null) ? 0 : Convert.ToInt32(clubInfo.Club_Logo);
                    //QR Code Url
                    var Club_QR = clubInfo?.Club_Director_Phone;

                    //QR2 Url
                    var config = ConfigManager.LoadConfig();
                    // Holds the raw configured value only until the next step replaces it with a
                    // path under the Images folder.
                    var ImageQR2 = config.QR2Url;
                    try
                    {
                        // Path.Combine returns the second argument unchanged when it is already
                        // rooted, so an absolute QR2Url is kept as is, while a bare file name
                        // resolves under Images in the current directory.
                        ImageQR2 = Path.Combine(Environment.CurrentDirectory + "\\Images\\", config.QR2Url);
                    }
                    catch (Exception ex)
                    {
                        // Path.Combine throws on a null argument, so a missing QR2Url ends up
                        // here. The later QR2 check tests config.QR2Url rather than this variable,
                        // so a null here only causes the Uri constructor to throw inside that
                        // guarded block.
                        ImageQR2 = null;
                    }

                    try
                    {
                        // The value from Club_Director_Phone is treated as an image file name
                        // under Images; a null value throws in Path.Combine and is turned into
                        // null below, which makes the club-QR fallback skip.
                        Club_QR = Path.Combine(Environment.CurrentDirectory + "\\Images\\", Club_QR);
                    }
                    catch (Exception ex)
                    {
                        Club_QR = null;
                    }

                    // Page width and characters per line must agree, since every padded column
                    // below is sized in characters and assumes this many fit on one row.
                    double pageWidth = (printType == 0) ? 270 : 165;
                    int totalLineWidth = (printType == 0) ? 44 : 32;

                    // Thiết lập chung tài liệu
                    doc.PageWidth = pageWidth;
                    // Setting the column width equal to the page width keeps the text in a single
                    // column and stops the viewer from splitting it into several.
                    doc.ColumnWidth = pageWidth;
                    doc.MaxPageWidth = pageWidth;
                    doc.FontWeight = FontWeights.SemiBold;
                    doc.PagePadding = new Thickness(3);
                    doc.ColumnGap = 0;
                    // A monospaced font is what makes the PadRight and fixed-width interpolation
                    // columns line up vertically; with a proportional font the columns would
                    // drift.
                    doc.FontFamily = new FontFamily("Courier New");

                    // Paragraphs are not added to this section as they are built; they are all
                    // appended in one block near the end, and that order is the printed order.
                    Section sec = new Section();

                    // === HEADER - TÊN QUÁN ===
                    var pHeader = new Paragraph
                    {
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    // ToUpper uses the current culture's casing rules on the club name.
                    pHeader.Inlines.Add(new Run(clubName.ToUpper()));

                    // === THÔNG TIN QUÁN ===
                    var pHeaderInfo = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };
                    pHeaderInfo.Inlines.Add($"SĐT: {clubHotline}");
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    pHeaderInfo.Inlines.Add($"STK: {clubSTK}");
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    pHeaderInfo.Inlines.Add($"Đ/C: {clubAddress}");
                    pHeaderInfo.Inlines.Add(new LineBreak());
                    // The separator helper is given the same character count as the layout, so the
                    // line spans the paper width.
                    pHeaderInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                    pHeaderInfo.Inlines.Add(new LineBreak());

                    // === THÔNG TIN HÓA ĐƠN ===
                    var pTitle = new Paragraph
                    {
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    pTitle.Inlines.Add($"HÓA ĐƠN #{idNo}");
                    pTitle.Inlines.Add(new LineBreak());
                    // The print time comes from PreciseClockService, whereas games with a missing
                    // start or end further down fall back to DateTime.Now.
                    pTitle.Inlines.Add(new Run($"{PreciseClockService.Instance.CurrentTime:dd/MM/yyyy HH:mm}")
                    {
                        FontSize = 11,
                        FontWeight = FontWeights.Normal
                    });
                    pTitle.Inlines.Add(new LineBreak());

                    // === THÔNG TIN VÀO RA ===
                    var pInfo = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };

                    // Lấy thông tin bàn và khách hàng
                    string tableName = detailTableCheck?.Vn_Table_Name ?? "N/A";
                    // These defaults are used when idCustomer is null or no customer row matches
                    // it.
                    string customerId = "Lẻ";
                    string customerName = "";
                    // Only the customer's Id, clipped to 15 characters below, is printed on this
                    // line.
                    if (idCustomer != null)
                    {
                        var customer = db.Customers.FirstOrDefault(c => c.Id == idCustomer.Value);
                        if (customer != null)
                        {
                            customerId = customer.Id.ToString();
                            customerName = customer.Real_Name;
                        }
                    }

                    // Tính toán chiều rộng an toàn cho từng cột
                    int leftColumnWidth = (printType == 0) ? 24 : 16;
                    // The right column gets what remains after the left column and a two-character
                    // gap: 44 - 24 - 2 = 18 characters wide, or 32 - 16 - 2 = 14 narrow.
                    int maxRightLength = totalLineWidth - leftColumnWidth - 2;

                    // Cắt ngắn nếu cần thiết
                    string tableDisplay = tableName.Length > 12 ? tableName.Substring(0, 12) : tableName;
                    string customerDisplay = customerId.Length > 15 ? customerId.Substring(0, 15) : customerId;

                    string line1Left = $"Bàn: {tableDisplay}";
                    string line1Right = $"KH: {customerDisplay}";
                    if (line1Right.Length > maxRightLength) line1Right = line1Right.Substring(0, maxRightLength);

                    // PadRight only pads and never cuts, so a left part longer than the column
                    // pushes the right part further along instead of being truncated.
                    pInfo.Inlines.Add(line1Left.PadRight(leftColumnWidth) + line1Right);
                    pInfo.Inlines.Add(new LineBreak());


                    // The first 12 characters of printerName are matched against an account; on a
                    // match the user's Real_Name is shown instead, without truncation.
                    string cashierDisplay = printerName.Length > 12 ? printerName.Substring(0, 12) : printerName;
                    var db_cashiername = db.Users.Where(c => c.Account == cashierDisplay).FirstOrDefault();
                    if (db_cashiername != null)
                    {
                        cashierDisplay = db_cashiername.Real_Name;
                    }
                    // The payment type is cut to 12 characters and then, with its "TT: " prefix,
                    // cut again to the right-column width.
                    string typeDisplay = typePaid.Length > 12 ? typePaid.Substring(0, 12) : typePaid;

                    string line2Left = $"TN: {cashierDisplay}";
                    string line2Right = $"TT: {typeDisplay}";
                    if (line2Right.Length > maxRightLength) line2Right = line2Right.Substring(0, maxRightLength);

                    pInfo.Inlines.Add(line2Left.PadRight(leftColumnWidth) + line2Right);
                    pInfo.Inlines.Add(new LineBreak());

                    // Thông tin khuyến mãi nếu có
                    if (idEvent != null || idCustomer != null)
                    {
                        string promo = "";
                        if (idEvent != null)
                        {
                            var eventDiscount = db.Event_Discounts.FirstOrDefault(e => e.Id == idEvent.Value);
                            if (eventDiscount != null)
                            {
                                promo = eventDiscount.Event_Name;
                            }
                        }
                        else if (idCustomer != null)
                        {
                            // The customer is queried again here, and the summary joins name,
                            // display name and both discount fields with dashes and a slash.
                            var customer = db.Customers.FirstOrDefault(c => c.Id == idCustomer.Value);
                            if (customer != null)
                            {
                                promo = $"{customer.Real_Name}-{customer.Display_Name}-{customer.Discount}/{customer.Discount_Product}";
                            }
                        }

                        if (!string.IsNullOrEmpty(promo))
                        {
                            // A promotion text over the limit keeps its first limit minus 3
                            // characters plus "...": 37 + 3 = 40 in the wide layout, 23 + 3 = 26
                            // in the narrow one.
                            int maxPromoLength = (printType == 0) ? 40 : 26;
                            if (promo.Length > maxPromoLength) promo = promo.Substring(0, maxPromoLength - 3) + "...";

                            pInfo.Inlines.Add($"CTKM: {promo}");
                            pInfo.Inlines.Add(new LineBreak());
                        }
                    }

                    // The section title below goes into this same paragraph, after the separator,
                    // with no line break following it.
                    pInfo.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                    pInfo.Inlines.Add(new LineBreak());

                    // === BẢNG DỊCH VỤ - GIỜ GAME ===
                    pInfo.Inlines.Add($"DỊCH VỤ SỬ DỤNG");
                    // The column header goes into its own bold paragraph, and the service and
                    // product rows go into pServices. Both rely on the character widths used in
                    // the row formats below.
                    var pTableHeader = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 1),
                        TextAlignment = TextAlignment.Left,
                        FontWeight = FontWeights.Bold
                    };

                    // Header cho bảng
                    string headerLine = (printType == 0) ?
                        "Tên DV              |SL |  ĐG  |T.Tiền" :
                        "Tên DV     |SL| ĐG |T.Tiền";

                    // These header strings are fixed text; the data rows below are aligned by
                    // their own format widths, not measured against these strings.
                    pTableHeader.Inlines.Add(headerLine);
                    pTableHeader.Inlines.Add(new LineBreak());
                    pTableHeader.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    var pServices = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 0, 3),
                        TextAlignment = TextAlignment.Left
                    };

                    // === Giờ Game (TÍNH CHI TIẾT HƠN) ===
                    // CultureInfo
                    var currentCulture = CultureInfo.CurrentCulture;


                    // Only an event of type 12 or 13 with Discount_Game above 0 switches every
                    // game order to fixed-price billing; any other event leaves normal tier or
                    // flat pricing in place.
                    var fixedPriceEvent = idEvent.HasValue
                        ? db.Event_Discounts.FirstOrDefault(e => e.Id == idEvent.Value && (e.Event_Type == 12 || e.Event_Type == 13) && e.Discount_Game > 0)
                        : null;

                    // Accumulates the fixed-price lines so the printed game total can replace the
                    // caller's totalGamePrint.
                    int fixedGameTotalPrint = 0;

                    foreach (var gameOrder in listGamePrint)
                    {
                        // A game still running, with no End_Time, is billed up to the current
                        // time.
                        DateTime startTime = gameOrder.Start_Time ?? DateTime.Now;
                        DateTime endTime = gameOrder.End_Time ?? DateTime.Now;
                        // Hiển thị tiêu đề
                        string fullTimeLabel = $"Tiền Giờ ({startTime:HH:mm}-{endTime:HH:mm})";
                        int maxTimeLabelLength = (printType == 0) ? 25 : 16;
                        // The full label is 22 characters with precomposed letters, so the wide
                        // limit of 25 keeps it while the narrow limit of 16 always falls back to
                        // the bare label.
                        string displayTimeLabel = fullTimeLabel.Length > maxTimeLabelLength ? "Tiền Giờ" : fullTimeLabel;

                        pServices.Inlines.Add(new Run(displayTimeLabel) { FontWeight = FontWeights.Bold });
                        pServices.Inlines.Add(new LineBreak());

                        if (fixedPriceEvent != null)
                        {
                            // Event type 13 bills the wall-clock minutes between start and end,
                            // clamped at 0, while type 12 uses the stored Count_Minutes.
                            int fixedMinutes = fixedPriceEvent.Event_Type == 13
                                ? Math.Max(0, (int)(endTime - startTime).TotalMinutes)
                                : Convert.ToInt32(gameOrder.Count_Minutes);
                            int fixedPricePerHour = fixedPriceEvent.Discount_Game ?? 0;
                            // Discount_Game is an hourly price divided by 60 in integer arithmetic
                            // before multiplying. For example, 90000 per hour gives 1500 per
                            // minute, and 45 minutes gives 67500, which is then passed to
                            // RoundUpToThousand; 100000 per hour gives 1666 per minute.
                            int fixedTotal = DetailTableNewVersionViewModel.RoundUpToThousand(fixedMinutes * (fixedPricePerHour / 60));
                            fixedGameTotalPrint += fixedTotal;

                            string fixedTimeRange = $"{startTime:HH:mm}-{endTime:HH:mm}";
                            string fixedPriceFormatted = BillPrintingHelpers.FormatToK(fixedPricePerHour);
                            string fixedTotalFormatted = BillPrintingHelpers.FormatToK(fixedTotal);

                            // Wide rows are a 20-character label, 3-digit minutes, 5-character
                            // unit price and 7-character total, each field separated by a space.
                            // The narrow row uses widths 8, 4, 4 and 6.
                            string fixedLine = (printType == 0)
                                ? $"{fixedTimeRange,-20}{fixedMinutes,3} {fixedPriceFormatted,5} {fixedTotalFormatted,7}"
                                : $"{fixedTimeRange,-8}{fixedMinutes,4} {fixedPriceFormatted,4} {fixedTotalFormatted,6}";

                            pServices.Inlines.Add(fixedLine);
                            pServices.Inlines.Add(new LineBreak());
                            // Skips all tier and transfer handling for this order, so under a
                            // fixed-price event transfers are not printed.
                            continue;
                        }

                        // Tính toán các khoảng thời gian theo bậc giá
                        var transferHistory = db.Table_Transfer_History
                            .Where(t => t.Id_Game == gameOrder.Id)
                            .OrderBy(t => t.Transfer_Time)
                            .ToList();

                        // Tier rows are keyed by the checkout table's type, with 0 when the table
                        // was not found. This type is restored after each transfer segment, so the
                        // last stretch is always priced as this table.
                        var tableType = detailTableCheck?.Id_Table_Type ?? 0;
                        // The day number is taken once from the game's start, so a game running
                        // past midnight keeps the start day's tiers for its whole length.
                        int currentDay = HomePageMVVM2025.Instance.ConvertDayOfWeekToCustomNumber(startTime.DayOfWeek);

                        // Apply_Days is matched as text with Contains on the day number. When any
                        // tier matches, the time is walked segment by segment; otherwise the flat
                        // or per-transfer branch below runs.
                        var priceRanges = db.Table_Detail_Prices
                            .Where(c => c.Id_Table == tableType && c.Apply_Days.Contains(currentDay.ToString()))
                            .ToList();

                        //Check nếu có sử dụng time range
                        if (priceRanges.Count > 0)
                        {
                            // Sorting by time of day makes the tier search below return the
                            // earliest-starting tier that covers the cursor, and lets the fallback
                            // search pick the nearest later start.
                            priceRanges = priceRanges.OrderBy(r => r.Start_Time.TimeOfDay).ToList();

                            // currentTime is the cursor that each pass advances to the end of the
                            // segment it prints. The loop stops at endTime or after 500 passes,
                            // and transferIndex points at the first transfer not yet printed.
                            DateTime currentTime = startTime;
                            int safetyCounter = 0;
                            int maxIterations = 500; // Tăng lên để tránh lặp
                            int transferIndex = 0;

                            // While a transfer is pending, these two hold the source table's tiers
                            // and per-minute price. After the transfer line is printed they go
                            // back to this table's tiers and Price_Unit.
                            var currentPriceRanges = priceRanges;
                            int currentDefaultPrice = gameOrder.Price_Unit ?? 0;

                            // Each pass prints exactly one segment: either a tier segment or a gap
                            // before the next tier. The segment ends at the earliest of the tier
                            // end, the next transfer and endTime.
                            while (currentTime < endTime && safetyCounter < maxIterations)
                            {
                                safetyCounter++;

                                Table_Transfer_History currentTransfer = null;
                                DateTime? transferTime = null;
                                // Kiểm tra transfer tiếp theo

                                if (transferHistory.Count > 0 && transferIndex < transferHistory.Count)
                                {
                                    // Only the transfer at transferIndex is examined. It counts as
                                    // pending when it falls strictly after the cursor and no later
                                    // than endTime, and in that case the time up to it is billed
                                    // at the rates of the table the game came from.
                                    var nextTransfer = transferHistory[transferIndex];
                                    if (nextTransfer.Transfer_Time > currentTime && nextTransfer.Transfer_Time <= endTime)
                                    {
                                        currentTransfer = nextTransfer;
                                        transferTime = nextTransfer.Transfer_Time;

                                        // Reloads tiers for the transfer's From_Table_Type on the
                                        // same day number, sorted the same way as the first list.
                                        currentPriceRanges = db.Table_Detail_Prices
                                            .Where(c => c.Id_Table == nextTransfer.From_Table_Type && c.Apply_Days.Contains(currentDay.ToString()))
                                            .ToList()
                                            .OrderBy(r => r.Start_Time.TimeOfDay)
                                            .ToList();
                                        currentDefaultPrice = nextTransfer.From_Table_Price;
                                    }
                                }

                                // -------------------------------------------------------------
                                // TÌM BẬC GIÁ HIỆN TẠI
                                // -------------------------------------------------------------
                                Table_Detail_Prices currentRange = null;
                                Table_Detail_Prices nextRange = null;

                                // Scans the sorted tiers and stops at the first one whose window
                                // contains the cursor's time of day.
                                for (int i = 0; i < currentPriceRanges.Count; i++)
                                {
                                    var r = currentPriceRanges[i];
                                    var s = r.Start_Time.TimeOfDay;
                                    var e = r.End_Time.TimeOfDay;
                                    var t = currentTime.TimeOfDay;
                                    // Kiểm tra thời gian thuộc bậc giá này
                                    bool isInRange;
                                    // A tier whose start is not before its end wraps midnight:
                                    // 18:00-06:00 contains both 23:30 and 02:00. A tier with equal
                                    // start and end passes the wrapped test for every time of day.
                                    if (s < e)
                                    {
                                        // Khoảng bình thường (ví dụ: 06:00 - 18:00)
                                        isInRange = (t >= s && t < e);
                                    }
                                    else
                                    {
                                        // Khoảng qua đêm (ví dụ: 18:00 - 06:00)
                                        isInRange = (t >= s || t < e);
                                    }
                                    // On a match, the tier that follows in sorted order is also
                                    // recorded.
                                    if (isInRange)
                                    {
                                        currentRange = r;
                                        if (i + 1 < currentPriceRanges.Count)
                                        {
                                            nextRange = currentPriceRanges[i + 1];
                                        }
                                        break;
                                    }
                                }

                                // Nếu không tìm thấy bậc giá khớp, tìm bậc gần nhất
                                if (currentRange == null)
                                {
                                    // With no covering tier, the first tier starting later in the
                                    // day becomes the target; if every tier starts at or before
                                    // the cursor, none is chosen and the gap runs to the next
                                    // transfer or to endTime.
                                    foreach (var r in currentPriceRanges)
                                    {
                                        var s = r.Start_Time.TimeOfDay;
                                        var t = currentTime.TimeOfDay;
                                        if (s > t)
                                        {
                                            nextRange = r;
                                            break;
                                        }
                                    }
                                }

                                DateTime segmentEnd;

                                // Trường hợp đặc biệt: gameOrder.Price_Unit có giá nhưng bậc giá tiếp theo chưa tới
                                if (currentRange == null)
                                {
                                    // Tính toán khoảng thời gian chính xác

                                    if (nextRange != null)
                                    {
                                        // The gap ends where the next tier starts on the cursor's
                                        // date. For example, a cursor at 10:15 with a tier
                                        // starting at 14:00 gives a gap of 10:15-14:00, unless a
                                        // transfer or endTime comes first.
                                        var nextStartTimeOfDay = nextRange.Start_Time.TimeOfDay;

                                        // Tạo DateTime cho điểm kết thúc dự kiến
                                        segmentEnd = currentTime.Date + nextStartTimeOfDay;

                                        // Xử lý trường hợp qua ngày mới
                                        if (segmentEnd <= currentTime)
                                        {
                                            segmentEnd = segmentEnd.AddDays(1);
                                        }

                                        // Áp dụng giới hạn
                                        if (transferTime.HasValue && transferTime.Value < segmentEnd)
                                        {
                                            segmentEnd = transferTime.Value;
                                        }

                                        if (segmentEnd > endTime)
                                        {
                                            segmentEnd = endTime;
                                        }
                                    }
                                    else
                                    {
                                        // With no later tier today, the gap ends at the pending
                                        // transfer or at the end of the game.
                                        segmentEnd = transferTime ?? endTime;
                                    }

                                    // Tính số phút chính xác
                                    int remainingMinutes = (int)(BillPrintingHelpers.TrimSecondsDateTime(segmentEnd) - BillPrintingHelpers.TrimSecondsDateTime(currentTime)).TotalMinutes;

                                    // A gap of 0 minutes or less ends the whole tier walk for this
                                    // game order, not just this segment.
                                    if (remainingMinutes > 0)
                                    {
                                        // The time outside any tier is priced at currentDefaultPrice,
                                        // the source table price, before a transfer, and at the
                                        // table's own Table_Price otherwise.
                                        int pricePerMinute = currentTransfer != null ? currentDefaultPrice : detailTableCheck.Table_Price.Value;
                                        // The unit price is per minute, so the printed hourly rate
                                        // is 60 times it. At 1000 per minute, 225 minutes gives
                                        // 225000 before RoundUpToThousand, and the row shows a
                                        // rate of 60000 per hour.
                                        int pricePerHour = pricePerMinute * 60;
                                        int defaultTotal = DetailTableNewVersionViewModel.RoundUpToThousand(remainingMinutes * pricePerMinute);

                                        string timeRange = $"{currentTime:HH:mm}-{segmentEnd:HH:mm}";
                                        string priceFormatted = BillPrintingHelpers.FormatToK(pricePerHour);
                                        string totalFormatted = BillPrintingHelpers.FormatToK(defaultTotal);

                                        string segmentLine = (printType == 0) ?
                                            $"{timeRange,-20}{remainingMinutes,3} {priceFormatted,5} {totalFormatted,7}" :
                                            $"{timeRange,-8}{remainingMinutes,4} {priceFormatted,4} {totalFormatted,6}";

                                        // Untiered gap rows are printed in italics, which sets
                                        // them apart from tier rows.
                                        pServices.Inlines.Add(new Run(segmentLine) { FontStyle = FontStyles.Italic });
                                        pServices.Inlines.Add(new LineBreak());

                                        // When the segment reached the transfer, a "from -> to"
                                        // row is printed, the cursor jumps to the transfer time,
                                        // and the index advances. Prices then switch back to this
                                        // table's tiers and Price_Unit.
                                        if (currentTransfer != null && segmentEnd >= transferTime.Value)
                                        {
                                            // Tables that can no longer be found print as "?"
                                            // rather than failing.
                                            var fromTableName = db.Tables.Find(currentTransfer.From_Table)?.Vn_Table_Name ?? "?";
                                            var toTableName = db.Tables.Find(currentTransfer.To_Table)?.Vn_Table_Name ?? "?";

                                            string transferLine = (printType == 0) ?
                                                $"\t{fromTableName} -> {toTableName}" :
                                                $"  {fromTableName}->{toTableName}";

                                            pServices.Inlines.Add(new Run(transferLine)
                                            {
                                                FontStyle = FontStyles.Italic,
                                                Foreground = Brushes.DarkBlue
                                            });
                                            pServices.Inlines.Add(new LineBreak());

                                            transferIndex++;
                                            currentTime = transferTime.Value;

                                            currentPriceRanges = db.Table_Detail_Prices
                                                .Where(c => c.Id_Table == tableType && c.Apply_Days.Contains(currentDay.ToString()))
                                                .ToList()
                                                .OrderBy(r => r.Start_Time.TimeOfDay)
                                                .ToList();
                                            currentDefaultPrice = gameOrder.Price_Unit ?? 0;
                                        }
                                        else
                                        {
                                            // Without a transfer at this boundary, the next pass
                                            // resumes from the end of the gap, normally at the
                                            // start of a tier.
                                            currentTime = segmentEnd;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // Trường hợp bình thường: có bậc giá khớp
                                    var s = currentRange.Start_Time.TimeOfDay;
                                    var e = currentRange.End_Time.TimeOfDay;
                                    var currentTimeOfDay = currentTime.TimeOfDay;

                                    if (s < e)
                                    {
                                        segmentEnd = currentTime.Date + e;
                                    }
                                    else
                                    {
                                        // An overnight tier entered in the evening ends the next
                                        // morning, and one entered after midnight ends the same
                                        // morning: at 23:00 a tier of 18:00-06:00 ends at 06:00
                                        // the next day, and at 02:00 it ends at 06:00 today.
                                        if (currentTimeOfDay >= s)
                                            segmentEnd = currentTime.Date.AddDays(1) + e;
                                        else
                                            segmentEnd = currentTime.Date + e;
                                    }

                                    // As in the gap branch, a pending transfer or the game end can
                                    // cut the tier segment short.
                                    if (transferTime.HasValue && transferTime.Value < segmentEnd)
                                    {
                                        segmentEnd = transferTime.Value;
                                    }

                                    if (segmentEnd > endTime) segmentEnd = endTime;

                                    // Nếu segmentEnd <= currentTime, dịch chuyển currentTime
                                    // đi tối thiểu 1 phút để tránh vô hạn
                                    if (segmentEnd <= currentTime)
                                    {
                                        // This one-minute step still uses up one of the 500
                                        // passes.
                                        currentTime = currentTime.AddMinutes(1);
                                        continue;
                                    }

                                    int minutes = (int)(BillPrintingHelpers.TrimSecondsDateTime(segmentEnd) - BillPrintingHelpers.TrimSecondsDateTime(currentTime)).TotalMinutes;
                                    // If both ends fall in the same minute after trimming, the
                                    // difference is 0 and the segment is still billed as one
                                    // minute.
                                    minutes = minutes <= 0 ? 1 : minutes; // Ít nhất 1 phút

                                    // Tier Price is per minute: Price 1000 over 90 minutes gives
                                    // 90000 before rounding, printed with a rate of 60000 per
                                    // hour.
                                    int pricePerHour = currentRange.Price * 60;
                                    int totalPrice = DetailTableNewVersionViewModel.RoundUpToThousand(minutes * currentRange.Price);

                                    string timeRange = $"{currentTime:HH:mm}-{segmentEnd:HH:mm}";
                                    string priceFormatted = BillPrintingHelpers.FormatToK(pricePerHour);
                                    string totalFormatted = BillPrintingHelpers.FormatToK(totalPrice);

                                    string segmentLine = (printType == 0) ?
                                        $"{timeRange,-20}{minutes,3} {priceFormatted,5} {totalFormatted,7}" :
                                        $"{timeRange,-8}{minutes,4} {priceFormatted,4} {totalFormatted,6}";

                                    pServices.Inlines.Add(segmentLine);
                                    pServices.Inlines.Add(new LineBreak());

                                    // Because the segment end was clamped to the transfer time,
                                    // reaching it here means this tier segment ends at the
                                    // transfer. The transfer row is printed, and this table's
                                    // tiers and Price_Unit are restored for the time after it.
                                    if (currentTransfer != null && transferTime.HasValue && segmentEnd >= transferTime.Value)
                                    {
                                        var fromTableName = db.Tables.Find(currentTransfer.From_Table)?.Vn_Table_Name ?? "?";
                                        var toTableName = db.Tables.Find(currentTransfer.To_Table)?.Vn_Table_Name ?? "?";

                                        string transferLine = (printType == 0) ?
                                            $"\t{fromTableName} -> {toTableName}" :
                                            $"  {fromTableName}->{toTableName}";

                                        pServices.Inlines.Add(new Run(transferLine)
                                        {
                                            FontStyle = FontStyles.Italic,
                                            Foreground = Brushes.DarkBlue
                                        });
                                        pServices.Inlines.Add(new LineBreak());

                                        transferIndex++;
                                        currentPriceRanges = db.Table_Detail_Prices
                                            .Where(c => c.Id_Table == tableType && c.Apply_Days.Contains(currentDay.ToString()))
                                            .ToList()
                                            .OrderBy(r => r.Start_Time.TimeOfDay)
                                            .ToList();
                                        currentDefaultPrice = gameOrder.Price_Unit ?? 0;
                                    }

                                    // In the transfer case this cursor equals the transfer time,
                                    // so the next pass starts right after the transfer.
                                    currentTime = segmentEnd;
                                }

                                // Each pass detects the pending transfer again from transferIndex,
                                // so these per-pass values start empty.
                                currentTransfer = null;
                                currentRange = null;
                                nextRange = null;
                            }

                            // Nếu bị thoát do safetyCounter, báo lỗi
                            if (safetyCounter >= maxIterations)
                            {
                                // The warning is appended after whatever segments were already
                                // printed for this game order; the printed totals come from the
                                // caller and do not change.
                                pServices.Inlines.Add(new Run("⚠️ Lỗi: Vòng lặp quá nhiều")
                                {
                                    Foreground = Brushes.Red,
                                    FontWeight = FontWeights.Bold
                                });
                                pServices.Inlines.Add(new LineBreak());
                            }
                        }               
                        else  //Ngược lại không sủ dụng Time Range thì đọc theo tổng số phút và bậc giá gốc
                        {
                            // TRONG TRƯỜNG HỢP KHÔNG CÓ TIME RANGE
                            if (transferHistory.Count > 0)
                            {
                                // Without tiers, each transfer closes a segment that runs from the
                                // previous boundary to the transfer time, priced at that
                                // transfer's From_Table_Price per minute. The last segment, priced
                                // at Price_Unit, runs from the last transfer to the end of the
                                // game.
                                DateTime currentSegmentStart = startTime;
                                foreach (var transfer in transferHistory)
                                {
                                    // Segment trước khi transfer
                                    int pricePerMinute = transfer.From_Table_Price;
                                    // Minutes come from the raw time difference, without trimming
                                    // seconds, and the int cast drops the fraction. For example,
                                    // 19:00 to 20:30 at 800 per minute gives 90 × 800 = 72000
                                    // before rounding.
                                    int minutes = (int)(transfer.Transfer_Time - currentSegmentStart).TotalMinutes;
                                    int pricePerHour = pricePerMinute * 60;
                                    int totalPrice = DetailTableNewVersionViewModel.RoundUpToThousand(minutes * pricePerMinute);

                                    string timeRange = $"{currentSegmentStart:HH:mm}-{transfer.Transfer_Time:HH:mm}";
                                    string priceFormatted = BillPrintingHelpers.FormatToK(pricePerHour);
                                    string totalFormatted = BillPrintingHelpers.FormatToK(totalPrice);

                                    string segmentLine = (printType == 0) ?
                                        $"{timeRange,-20}{minutes,3} {priceFormatted,5} {totalFormatted,7}" :
                                        $"{timeRange,-8}{minutes,4} {priceFormatted,4} {totalFormatted,6}";

                                    pServices.Inlines.Add(segmentLine);
                                    pServices.Inlines.Add(new LineBreak());

                                    var fromTableName = db.Tables.Find(transfer.From_Table)?.Vn_Table_Name ?? "?";
                                    var toTableName = db.Tables.Find(transfer.To_Table)?.Vn_Table_Name ?? "?";

                                    string transferLine = (printType == 0) ?
                                        $"\t{fromTableName} -> {toTableName}" :
                                        $"  {fromTableName}->{toTableName}";

                                    pServices.Inlines.Add(new Run(transferLine)
                                    {
                                        FontStyle = FontStyles.Italic,
                                        Foreground = Brushes.DarkBlue
                                    });
                                    pServices.Inlines.Add(new LineBreak());

                                    // The next segment starts exactly at this transfer, so each
                                    // minute is counted once.
                                    currentSegmentStart = transfer.Transfer_Time;
                                }

                                // Final segment
                                int finalMinutes = (int)(endTime - currentSegmentStart).TotalMinutes;
                                // The final stretch uses the game's Price_Unit. For example, 20:30
                                // to 22:00 at 1000 per minute gives 90000 before
                                // RoundUpToThousand.
                                int finalPricePerMinute = gameOrder.Price_Unit ?? 0;
                                int finalPricePerHour = finalPricePerMinute * 60;
                                int finalTotalPrice = DetailTableNewVersionViewModel.RoundUpToThousand(finalMinutes * finalPricePerMinute);

                                string finalTimeRange = $"{currentSegmentStart:HH:mm}-{endTime:HH:mm}";
                                string finalPriceFormatted = BillPrintingHelpers.FormatToK(finalPricePerHour);
                                string finalTotalFormatted = BillPrintingHelpers.FormatToK(finalTotalPrice);

                                string finalSegmentLine = (printType == 0) ?
                                    $"{finalTimeRange,-20}{finalMinutes,3} {finalPriceFormatted,5} {finalTotalFormatted,7}" :
                                    $"{finalTimeRange,-8}{finalMinutes,4} {finalPriceFormatted,4} {finalTotalFormatted,6}";

                                pServices.Inlines.Add(finalSegmentLine);
                                pServices.Inlines.Add(new LineBreak());
                            }
                            else
                            {
                                // Không có transfer - tính tổng bình thường
                                int totalMinutes = gameOrder.Count_Minutes.Value;
                                // With no tiers and no transfers, one "Tổng" row prints the stored
                                // Count_Minutes and Price_Unit. The amount is the stored
                                // Price_Game rounded, rather than minutes multiplied by price.
                                int pricePerHour = (gameOrder.Price_Unit * 60).Value;
                                int totalGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(gameOrder.Price_Game.Value);

                                string priceFormatted = BillPrintingHelpers.FormatToK(pricePerHour);
                                string totalFormatted = BillPrintingHelpers.FormatToK(totalGamePrice);

                                string line;
                                if (printType == 0)
                                {
                                    line = $"{"Tổng",-20}{totalMinutes,3} {priceFormatted,5} {totalFormatted,7}";
                                }
                                else
                                {
                                    line = $"{"Tổng",-8}{totalMinutes,3} {priceFormatted,4} {totalFormatted,6}";
                                }
                                pServices.Inlines.Add(line);
                                pServices.Inlines.Add(new LineBreak());
                            }
                        }  //end if (priceRanges.Count > 0)
                    }

                    // === SẢN PHẨM ===
                    foreach (var productOrder in listProductPrint)
                    {
                        // Product totals are unit price times quantity with no rounding. A null
                        // quantity or price makes .Value throw, which ends in the outer catch.
                        string productName = productOrder.Product_Name;
                        int quantity = productOrder.Product_Quantity.Value;
                        int pricePerUnit = productOrder.Price_Unit.Value;
                        int totalPrice = productOrder.Price_Unit.Value * productOrder.Product_Quantity.Value;

                        string priceFormatted = BillPrintingHelpers.FormatToK(pricePerUnit);
                        string totalFormatted = BillPrintingHelpers.FormatToK(totalPrice);

                        // Cắt ngắn tên sản phẩm nếu quá dài
                        int maxProductNameLength = (printType == 0) ? 20 : 11;
                        // Names that fit the column (20 or 11 characters) share a row with the
                        // numbers. Longer names print in full on their own line, and the numbers
                        // follow on the next line after a blank field of the same width, so the
                        // columns still line up.
                        if (productName.Length <= maxProductNameLength)
                        {
                            string productLine;
                            if (printType == 0)
                            {
                                productLine = $"{productName,-20}{quantity,3} {priceFormatted,5} {totalFormatted,7}";
                            }
                            else
                            {
                                productLine = $"{productName,-11}{quantity,2} {priceFormatted,4} {totalFormatted,6}";
                            }

                            pServices.Inlines.Add(productLine);
                            pServices.Inlines.Add(new LineBreak());
                        }
                        else
                        {
                            // Hiển thị hai dòng cho sản phẩm có tên dài
                            pServices.Inlines.Add(new Run(productName));
                            pServices.Inlines.Add(new LineBreak());

                            string productDetailsLine;
                            if (printType == 0)
                            {
                                productDetailsLine = $"{"",20}{quantity,3} {priceFormatted,5} {totalFormatted,7}";
                            }
                            else
                            {
                                productDetailsLine = $"{"",11}{quantity,2} {priceFormatted,4} {totalFormatted,6}";
                            }

                            pServices.Inlines.Add(productDetailsLine);
                            pServices.Inlines.Add(new LineBreak());
                        }
                    }

                    // Closes the services block; totals start in a new, right-aligned paragraph.
                    pServices.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));

                    // === TỔNG TIỀN ===
                    var pTotal = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 3),
                        TextAlignment = TextAlignment.Right
                    };
                    // Under a fixed-price event the game part is the sum of the fixed lines,
                    // rounded once more; otherwise it is the caller's totalGamePrint. For example,
                    // 120000 + 45000 prints as 165,000 under a culture that groups digits with
                    // commas.
                    int displayGameTotal = fixedPriceEvent != null
                        ? DetailTableNewVersionViewModel.RoundUpToThousand(fixedGameTotalPrint)
                        : totalGamePrint;
                    pTotal.Inlines.Add($"Tổng Tiền: {displayGameTotal + totalProductPrint:n0}");
                    pTotal.Inlines.Add(new LineBreak());

                    // The game discount is hidden when a fixed-price event priced the time,
                    // because the fixed price already replaces the normal game amount.
                    if (discountGamePrint > 0 && fixedPriceEvent == null)
                    {
                        pTotal.Inlines.Add($"Giảm Giờ: {discountGamePrint:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }

                    if (discountProductPrint > 0)
                    {
                        pTotal.Inlines.Add($"Giảm Đồ: {discountProductPrint:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }

                    // The service fee and VAT rows are printed only when the value is positive;
                    // zero or negative values are left off.
                    if (totalServiceFree > 0)
                    {
                        pTotal.Inlines.Add($"Phí DV: {totalServiceFree:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }

                    if (totalTax > 0)
                    {
                        pTotal.Inlines.Add($"VAT: {totalTax:n0}");
                        pTotal.Inlines.Add(new LineBreak());
                    }

                    // The payable amount is printed exactly as given and is not checked against
                    // the rows above it.
                    pTotal.Inlines.Add(new Run($"Phải T.Toán: {totalMoneyPrint:n0}")
                    {
                        FontWeight = FontWeights.Bold,
                        FontSize = 12
                    });

                    // === MÃ QR ===
                    var pQR = new Paragraph
                    {
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 10, 0, 10)
                    };

                    // QR precedence: the configured QR2 image when enabled and set, then a payment
                    // QR built for the first banking account, then the club's QR image file. If
                    // none applies or loading fails, pQR stays empty and prints only its margins.
                    var listBankingAccount = DbCreator.selectBankingAccount("BankingAccount");
                    if (config.isDisplayQR2 && !string.IsNullOrEmpty(config.QR2Url))
                    {
                        try
                        {
                            BitmapImage qrBitmap = new BitmapImage();
                            qrBitmap.BeginInit();
                            // An unusable path, including the null left by the earlier
                            // Path.Combine failure, throws here. The catch only logs it, so the
                            // receipt prints without this image.
                            qrBitmap.UriSource = new Uri(ImageQR2, UriKind.Absolute);
                            // OnLoad reads the whole image during EndInit, so the file is not held
                            // open once the bitmap is built.
                            qrBitmap.CacheOption = BitmapCacheOption.OnLoad;
                            qrBitmap.EndInit();

                            // Every QR branch shows the image at 150 × 150 with uniform stretch,
                            // so the code fits within the printable width of either layout.
                            Image imgControl = new Image
                            {
                                Source = qrBitmap,
                                Width = 150,
                                Height = 150,
                                Stretch = Stretch.Uniform
                            };

                            pQR.Inlines.Clear();
                            pQR.Inlines.Add(imgControl);
                            pQR.Inlines.Add(new LineBreak());
                            pQR.Inlines.Add(new Run("Quét mã để thanh toán") { FontSize = 10 });
                            pQR.Inlines.Add(new LineBreak());
                            pQR.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[Club_QR] Error loading image: " + ex.Message);
                        }
                    }
                    else
                    {
                        if (listBankingAccount.Count > 0)
                        {
                            // Only the first stored account is used. The requested amount is the
                            // payable total, and the transfer note combines a fixed prefix with
                            // the invoice number and the clipped table name.
                            int qrAmount = totalMoneyPrint;
                            string qrBankBin = listBankingAccount[0].accId;
                            string qrAccount = listBankingAccount[0].accountNum;
                            string qrAddInfo = "CK LORROVAN" + idNo + " " + tableDisplay;
                            string qrAccountName = listBankingAccount[0].accountName;
                            try
                            {
                                // This is the only await in the method; a failure here is logged
                                // and leaves the QR area empty instead of aborting the receipt.
                                BitmapImage qrBitmap = await VietQrHelper.CreateVietQrBitmapAsync(qrBankBin, qrAccount, qrAmount, qrAddInfo, qrAccountName, "compact");

                                Image imgControl = new Image
                                {
                                    Source = qrBitmap,
                                    Width = 150,
                                    Height = 150,
                                    Stretch = Stretch.Uniform
                                };

                                pQR.Inlines.Clear();
                                pQR.Inlines.Add(imgControl);
                                pQR.Inlines.Add(new LineBreak());
                                pQR.Inlines.Add(new Run("Quét mã để thanh toán (VietQR)") { FontSize = 10 });
                                pQR.Inlines.Add(new LineBreak());
                                pQR.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("[VietQR] Error: " + ex.Message);
                            }
                        }
                        else if (!string.IsNullOrEmpty(Club_QR))
                        {
                            try
                            {
                                BitmapImage qrBitmap = new BitmapImage();
                                qrBitmap.BeginInit();
                                // The club QR path was built from Club_Director_Phone under
                                // Images; loading errors are logged and the receipt prints without
                                // it.
                                qrBitmap.UriSource = new Uri(Club_QR, UriKind.Absolute);
                                qrBitmap.CacheOption = BitmapCacheOption.OnLoad;
                                qrBitmap.EndInit();

                                Image imgControl = new Image
                                {
                                    Source = qrBitmap,
                                    Width = 150,
                                    Height = 150,
                                    Stretch = Stretch.Uniform
                                };

                                pQR.Inlines.Clear();
                                pQR.Inlines.Add(imgControl);
                                pQR.Inlines.Add(new LineBreak());
                                pQR.Inlines.Add(new Run("Quét mã để thanh toán") { FontSize = 10 });
                                pQR.Inlines.Add(new LineBreak());
                                pQR.Inlines.Add(BillPrintingHelpers.CreateBreakLine(totalLineWidth));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("[Club_QR] Error loading image: " + ex.Message);
                            }
                        }

                    }

                    // === FOOTER ===
                    var pFooter = new Paragraph
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 3, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        FontStyle = FontStyles.Italic
                    };
                    // The footer text is fixed, not read from the club record.
                    pFooter.Inlines.Add("Hẹn Gặp Lại Quý Khách");
                    pFooter.Inlines.Add(new LineBreak());
                    pFooter.Inlines.Add(new Run("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động") { FontSize = 10 }); pFooter.Inlines.Add(new LineBreak());
                    pFooter.Inlines.Add(new Run("http://pos-software.example - 0900.00.000") { FontSize = 10 });

                    // === THÊM VÀO TÀI LIỆU ===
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
                }
                // Returned only after the database context has been disposed; the document holds
                // only strings and images, not database entities.
                return doc;
            }
            catch (Exception ex)
            {
                // Any failure is logged to the console and shown in a modal error box, then the
                // method returns null, so callers must handle a null document.
                Console.WriteLine("[CreateFlowDocumentCheckoutNew] Error: " + ex.Message);
                MessageBox.Show("Lỗi tạo hóa đơn: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
    }
}
