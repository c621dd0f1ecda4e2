/*
 * Builds a narrow receipt as a WPF FlowDocument for the current table's bill, from club details,
 * the table row, its price periods and move history in the database, and the rows selected in
 * ListView_Game_Orders. Paragraphs are built in order (header, club info, bill number, player
 * block, service table, summary, QR, footer) and then added to one Section in that same order.
 * Timed games are priced period by period. For a game still running, each priced stretch is added
 * to the shared Total_Money and Game_Money is subtracted once, so the summary and the VietQR
 * amount show the updated total. Any exception is shown in a message box and null is returned.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Returns the finished document, or null after showing an error. Id_No is printed in the
        /// title and in the VietQR transfer text, and Type_Paid is printed cut to 12 characters.
        /// The three point values are only printed outside event type 13, and only when
        /// Current_Point is not 0. The one await is the VietQR call, so everything before it runs
        /// on the caller's thread.
        /// </summary>
        public async Task<FlowDocument> CreateBillDocumentAsync(string Printer_Name, string Id_No, string Type_Paid, string Note, int? Current_Point = null, int? Use_Point = null, int? Remaining_Point = null)
        {
            // Any failure while querying or laying out, including a null dereference, ends here:
            // the user sees the message and stack trace, and the caller gets null instead of a
            // document.
            try
            {
                FlowDocument billPrint = new FlowDocument();

                // Every query, including those inside the per-game loops and the Find calls for
                // table names, goes through this one context, which is disposed when the block
                // ends.
                using (BilliardsDatabaseEntities clientInfomationDB = new BilliardsDatabaseEntities())
                {
                    // SingleOrDefault throws when there is more than one Club_Info row, which
                    // sends the method to the outer catch. With no row, the fields below fall back
                    // to empty strings and Club_Logo to 0.
                    var Club_Info = clientInfomationDB.Club_Info.SingleOrDefault();
                    // Null when Id_Table has no row, in which case the table name prints as "N/A".
                    var Detail_Table_Check = clientInfomationDB.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    var Club_Name = Club_Info?.Club_Name ?? "";
                    var Club_Address = Club_Info?.Club_Address ?? "";
                    var Club_Hotline = Club_Info?.Club_Hotline ?? "";
                    var Club_Website = Club_Info?.Club_Website ?? "";
                    // Club_Logo selects the layout: 0 gives the wide receipt and any other value
                    // gives the narrow one. Almost every width and format string below branches on
                    // it.
                    int Club_Logo = Club_Info?.Club_Logo == null ? 0 : Convert.ToInt32(Club_Info.Club_Logo);
                    string Club_Director_Phone = Club_Info?.Club_Director_Phone;
                    string Url_QR_Payment_Input = config.QR2Url;

                    // Path.Combine throws on a null argument, so a missing Club_Director_Phone
                    // lands in the catch and becomes null, which disables the last QR fallback. If
                    // the stored value is already a rooted path, Combine returns it unchanged.
                    try { Club_Director_Phone = System.IO.Path.Combine(Environment.CurrentDirectory + @"\Images\", Club_Director_Phone); } catch (Exception) { Club_Director_Phone = null; }
                    // Same guard for the configured QR image file; a null QR2Url leaves
                    // Url_QR_Payment_Input null.
                    try { Url_QR_Payment_Input = System.IO.Path.Combine(Environment.CurrentDirectory + @"\Images\", config.QR2Url); } catch (Exception) { Url_QR_Payment_Input = null; }

                    // Page width is in WPF device-independent units: 270 for the wide layout and
                    // 165 for the narrow one. maxChar is the character count passed to every
                    // CreateBreakLine call, 44 or 32.
                    double pageWidth = Club_Logo == 0 ? 270 : 165;
                    int maxChar = Club_Logo == 0 ? 44 : 32;

                    // Setting page, column and maximum widths to the same value keeps the content
                    // in one column of the receipt's width.
                    billPrint.PageWidth = pageWidth; 
                    billPrint.ColumnWidth = pageWidth;
                    billPrint.MaxPageWidth = pageWidth;
                    billPrint.FontWeight = FontWeights.SemiBold;
                    billPrint.PagePadding = new Thickness(3);
                    billPrint.ColumnGap = 0;
                    // A monospaced font is needed because every table row is aligned with PadRight
                    // and fixed-width string.Format fields, which only line up when each character
                    // has the same width.
                    billPrint.FontFamily = new FontFamily("Courier New");

                    // Holds every paragraph. It is added to the document only at the end, after
                    // the QR step.
                    Section invoiceSection = new Section();

                    // === HEADER ===
                    Paragraph headerPara = new Paragraph() { FontSize = 12, Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold };
                    // Club name is printed in upper case; an empty name gives an empty bold line.
                    headerPara.Inlines.Add(new Run(Club_Name.ToUpper()));
                    Paragraph infoPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Left };
                    // The labels are fixed; values come straight from Club_Info and are empty when
                    // no row exists. The second line prints Club_Website under its own label.
                    infoPara.Inlines.Add($"SĐT: {Club_Hotline}");
                    infoPara.Inlines.Add(new LineBreak());
                    infoPara.Inlines.Add($"STK: {Club_Website}");
                    infoPara.Inlines.Add(new LineBreak());
                    infoPara.Inlines.Add($"Đ/C: {Club_Address}");
                    infoPara.Inlines.Add(new LineBreak());
                    // Separator sized by maxChar, so it follows the chosen layout.
                    infoPara.Inlines.Add(CreateBreakLine(maxChar));
                    infoPara.Inlines.Add(new LineBreak());

                    // Bill title with the caller's Id_No, followed by the print time taken from
                    // PreciseClockService rather than the system clock.
                    Paragraph billInfoPara = new Paragraph() { FontSize = 13, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
                    billInfoPara.Inlines.Add($"HÓA ĐƠN #{Id_No}");
                    billInfoPara.Inlines.Add(new LineBreak());
                    billInfoPara.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm")) { FontSize = 11, FontWeight = FontWeights.Normal });
                    billInfoPara.Inlines.Add(new LineBreak());

                    // Collects table, customer, cashier, payment type, promotion, staff offer,
                    // training card, the note and the service title, in that order.
                    Paragraph playerInfoPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Left };
                    string Table_Name = Detail_Table_Check?.Vn_Table_Name ?? "N/A";
                    // Customer Id as text, or "Lẻ" when no user or customer is selected.
                    var maKH = Selected_User_Item?.Customer?.Id.ToString() ?? "Lẻ";
                    var Customer_Name = Selected_User_Item?.Customer?.Real_Name ?? "";
                    var loginInstance = System.Windows.Application.Current.Resources["Login_ViewModel"] as Lorrovan.ViewModels.LoginWindowViewModels;
                    // With no Id_Sale the login name is used. Otherwise Name_Sale is used, or
                    // "N/A" when it is null.
                    var saleName = loginInstance?.Id_Sale == null ? loginInstance?.Name_Login : (loginInstance?.Name_Sale ?? "N/A");

                    // Two-column rows: the left column is padded to colWidth and the right one is
                    // cut to spaceWidth. Wide: 24 and 44-24-2 = 18. Narrow: 16 and 32-16-2 = 14.
                    int colWidth = Club_Logo == 0 ? 24 : 16;
                    int spaceWidth = maxChar - colWidth - 2;
                    // The table name is cut to 12 characters, so the left column is at most 17
                    // characters ("Bàn: " plus 12). PadRight never shortens a string, so in the
                    // narrow layout a 17-character left column pushes the right column one place
                    // to the right.
                    string tableDisplay = Table_Name.Length > 12 ? Table_Name.Substring(0, 12) : Table_Name;
                    string custDisplay = maKH.Length > 15 ? maKH.Substring(0, 15) : maKH;
                    string col1 = "Bàn: " + tableDisplay; string col2 = "KH: " + custDisplay;
                    // Example: a 15-character customer code gives "KH: " plus 15 = 19 characters,
                    // which is cut to 18 in the wide layout and 14 in the narrow one.
                    if (col2.Length > spaceWidth) col2 = col2.Substring(0, spaceWidth);
                    playerInfoPara.Inlines.Add(col1.PadRight(colWidth) + col2);
                    playerInfoPara.Inlines.Add(new LineBreak());

                    // Cashier name and payment type are each cut to 12 characters before the
                    // labels are added. The payment column is then cut to spaceWidth, as for the
                    // customer column.
                    string saleDisplay = saleName.Length > 12 ? saleName.Substring(0, 12) : saleName;
                    string typePaidDisplay = Type_Paid.Length > 12 ? Type_Paid.Substring(0, 12) : Type_Paid;
                    string col3 = "TN: " + saleDisplay; string col4 = "TT: " + typePaidDisplay;
                    if (col4.Length > spaceWidth) col4 = col4.Substring(0, spaceWidth);
                    playerInfoPara.Inlines.Add(col3.PadRight(colWidth) + col4);
                    playerInfoPara.Inlines.Add(new LineBreak());

                    // The promotion, staff offer and training-card lines are only considered when
                    // at least one of event, user or staff is selected.
                    if (Selected_Event_Discount_Item != null || Selected_User_Item != null || Selected_Staff_Item != null)
                    {
                        // A selected event's name wins. Otherwise, when a customer is selected,
                        // its real name, display name and the two discount values are joined with
                        // dashes and a slash. Otherwise the text is empty and no line is printed.
                        var eventName = Selected_Event_Discount_Item?.Event_Name ?? ((Selected_User_Item?.Customer == null) ? "" : string.Format("{0}-{1}-{2}/{3}", Selected_User_Item?.Customer.Real_Name, Selected_User_Item?.Customer.Display_Name, Selected_User_Item.Customer.Discount, Selected_User_Item.Customer.Discount_Product));
                        if (!string.IsNullOrEmpty(eventName))
                        {
                            // Long text is cut to maxChars-3 characters plus "...", so the result
                            // is exactly maxChars long. Example: a 50-character name in the wide
                            // layout becomes 37 characters plus "..." = 40.
                            int maxChars = Club_Logo == 0 ? 40 : 26;
                            if (eventName.Length > maxChars) eventName = eventName.Substring(0, maxChars - 3) + "...";
                            // For event type 13 the name is blanked, but the label line is still
                            // printed.
                            if (Selected_Event_Discount_Item?.Event_Type == 13) eventName = "";
                            playerInfoPara.Inlines.Add($"CTKM: {eventName}");
                            playerInfoPara.Inlines.Add(new LineBreak());
                        }
                        if (Selected_Staff_Item != null)
                        {
                            // Reloads the shared config field from ConfigManager before reading
                            // eventForEmp. The QR section later reads the same field, so it sees
                            // the reloaded values.
                            config = ConfigManager.LoadConfig();
                            DateTime now = PreciseClockService.Instance.CurrentTime.DateTime;
                            // The staff offer is the most recently created one that is active now
                            // (one offer for every staff member, as at checkout).
                            var checkEventName = (config.eventForEmp ?? new List<EventForEmp>()).Where(e => e.eventStartDate <= now && e.eventEndDate >= now).OrderByDescending(e => e.eventCreatedDate).FirstOrDefault();
                            // When no offer is active, the null name concatenates as empty and the
                            // text starts with " - NV : ". Because the literal part is always
                            // present, this string is never empty.
                            var staffEventDisplay = checkEventName?.eventName + " - NV : " + Selected_Staff_Item.Real_Name;
                            if (!string.IsNullOrEmpty(staffEventDisplay))
                            {
                                // Same cut-to-width and event-13 blanking rules as the promotion
                                // line above.
                                int maxChars = Club_Logo == 0 ? 40 : 26;
                                if (staffEventDisplay.Length > maxChars) staffEventDisplay = staffEventDisplay.Substring(0, maxChars - 3) + "...";
                                if (Selected_Event_Discount_Item?.Event_Type == 13) staffEventDisplay = "";
                                playerInfoPara.Inlines.Add($"ƯĐNV: {staffEventDisplay}");
                                playerInfoPara.Inlines.Add(new LineBreak());
                            }
                        }

                        // Thẻ tập
                        string nameCardDisplay = "";
                        // One clock reading is used for both ends of the card validity check, so
                        // Buy_Date and Exp_Date are compared against the same instant.
                        DateTime CardCurrentDate = PreciseClockService.Instance.CurrentTime.DateTime;
                        if (Selected_User_Item != null)
                        {
                            // Looks for a card of Type_Card 100 owned by the selected customer
                            // whose Buy_Date to Exp_Date range contains now, inclusive at both
                            // ends. The first match is used.
                            var checkTrainingCard = clientInfomationDB.Customer_Buy_Cards.Where(xCC => xCC.Type_Card == 100 && CardCurrentDate >= xCC.Buy_Date && CardCurrentDate <= xCC.Exp_Date && xCC.Id_Customer == Selected_User_Item.Customer.Id).FirstOrDefault();
                            if (checkTrainingCard != null)
                            {
                                // The card's display name comes from Training_Cards, matched on
                                // the bought card's Id_Card.
                                var nameTrainingCard = clientInfomationDB.Training_Cards.Where(xCC => xCC.Id == checkTrainingCard.Id_Card).FirstOrDefault();
                                nameCardDisplay = nameTrainingCard.Name_Card;
                                nameTrainingCard = null;
                                if (!string.IsNullOrEmpty(nameCardDisplay))
                                {
                                    // Exp_Date.Value is read here; the expiry date is printed
                                    // after the name even when event type 13 has blanked the name.
                                    string expDate = checkTrainingCard.Exp_Date.Value.ToString("dd/MM/yyyy");
                                    int maxChars = Club_Logo == 0 ? 40 : 26;
                                    if (nameCardDisplay.Length > maxChars) nameCardDisplay = nameCardDisplay.Substring(0, maxChars - 3) + "...";
                                    if (Selected_Event_Discount_Item?.Event_Type == 13) nameCardDisplay = "";
                                    playerInfoPara.Inlines.Add($"{nameCardDisplay} (HSD : {expDate})");
                                    playerInfoPara.Inlines.Add(new LineBreak());
                                }
                            }
                        }
                    }
                    // === GHI CHÚ INPUT ===
                    if (!string.IsNullOrEmpty(Input_Note_Accumulate))
                    {
                        // The note printed is Input_Note_Accumulate, and only when it is not
                        // empty.
                        playerInfoPara.Inlines.Add($"Ghi Chú : {Input_Note_Accumulate}");
                        playerInfoPara.Inlines.Add(new LineBreak());
                    }

                    // === SERVICE TABLE ===
                    playerInfoPara.Inlines.Add(CreateBreakLine(maxChar));
                    playerInfoPara.Inlines.Add(new LineBreak());
                    // Section title ending the player block; the column header that follows is a
                    // separate bold paragraph.
                    playerInfoPara.Inlines.Add("DỊCH VỤ SỬ DỤNG");

                    Paragraph serviceHeaderPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 2, 0, 1), TextAlignment = TextAlignment.Left, FontWeight = FontWeights.Bold };
                    // Name column header padded to 20 or 11 characters, matching the product name
                    // widths ({0,-20} and {0,-11}) used in the item rows below.
                    string colHeaderName = Club_Logo == 0 ? "Tên DV              " : "Tên DV     ";
                    string colHeader = Club_Logo == 0 ? $"{colHeaderName}|SL |  ĐG  |T.Tiền" : $"{colHeaderName}|SL| ĐG |T.Tiền";
                    serviceHeaderPara.Inlines.Add(colHeader); serviceHeaderPara.Inlines.Add(new LineBreak()); serviceHeaderPara.Inlines.Add(CreateBreakLine(maxChar));
                    // Receives every priced line for games and products, or the gray "none
                    // selected" line.
                    Paragraph serviceItemPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Left };
                    // Current culture, passed to Convert.ToDateTime when the game's start and end
                    // are read.
                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                    // Price periods for the table's type. This variable is reassigned per game by
                    // the weekday filter, so a second selected game starts from the list already
                    // narrowed by the first.
                    var Detail_Table_Check_List = clientInfomationDB.Table_Detail_Prices.Where(c => c.Id_Table == Detail_Table_Check.Id_Table_Type).ToList();
                    // orderMoney sums rounded item prices for the "Tổng Tiền" line.
                    // isOrderingEvent13 switches games to the event's own hourly rate.
                    // validEvent13 additionally needs Is_Special == 1 and only affects products.
                    int orderMoney = 0; bool isOrderingEvent13 = Selected_Event_Discount_Item != null && Selected_Event_Discount_Item.Event_Type == 13; bool validEvent13 = isOrderingEvent13 && Selected_Event_Discount_Item.Is_Special == 1;

                    // Only rows selected in the list view are billed; with none selected, a single
                    // gray italic line is printed instead.
                    if (ListView_Game_Orders != null && ListView_Game_Orders.SelectedItems.Count > 0)
                    {
                        foreach (Game_And_Product_Orders selectedItem in ListView_Game_Orders.SelectedItems)
                        {
                            if (!selectedItem.Is_Product)
                            {
                                // Event type 13 prices the whole game at the event's Discount_Game
                                // hourly rate and ignores price periods and moves. This branch
                                // touches only orderMoney, never Total_Money.
                                if (isOrderingEvent13)
                                {
                                    // ⚡ SỬ DUNG TIMESPAN VÀ LAT THOI GIAN ĐÒNG HO HIỆN TẠI!
                                    DateTime startTime = selectedItem.Start_Time ?? PreciseClockService.Instance.CurrentTime.DateTime;
                                    DateTime endTime = selectedItem.End_Time ?? PreciseClockService.Instance.CurrentTime.DateTime;
                                    if (selectedItem.End_Time == null) 
                                    {
                                        endTime = PreciseClockService.Instance.CurrentTime.DateTime;
                                    }
                                    // The cast drops the partial minute, and a negative span (end
                                    // before start) is clamped to 0.
                                    int totalMins = (int)(endTime - startTime).TotalMinutes; 
                                    if (totalMins < 0) totalMins = 0;
                                    // Integer division drops the remainder. Example: Discount_Game
                                    // 50,000 gives 833 per minute, and 90 minutes gives 74,970
                                    // before RoundUpToThousand.
                                    int Up_Price_Game = Selected_Event_Discount_Item.Discount_Game ?? 0; int unitPricePerMin = Up_Price_Game / 60;
                                    int totalPriceCalc = RoundUpToThousand(totalMins * unitPricePerMin);
                                    orderMoney += totalPriceCalc;
                                    string timeRange = $"{startTime:HH:mm}-{endTime:HH:mm}"; string priceDisplay = FormatToK(Up_Price_Game); string totalDisplay = FormatToK(totalPriceCalc);
                                    string serviceText = $"Tiền Giờ ({timeRange})"; int maxServiceChars = Club_Logo == 0 ? 25 : 16;
                                    // "Tiền Giờ (HH:mm-HH:mm)" is 22 characters. It fits the wide
                                    // limit of 25, but in the narrow layout, with a limit of 16,
                                    // it always falls back to the bare "Tiền Giờ".
                                    string displayTextService = serviceText.Length > maxServiceChars ? "Tiền Giờ" : serviceText;
                                    serviceItemPara.Inlines.Add(new Run(displayTextService) { FontWeight = FontWeights.Bold });
                                    serviceItemPara.Inlines.Add(new LineBreak());
                                    // Wide rows use 20+3+1+5+1+7 = 37 characters and narrow rows
                                    // 8+4+1+4+1+6 = 24. An 11-character time range overflows the
                                    // 8-character narrow field, so those rows shift right by 3.
                                    string lineStr = Club_Logo == 0 ? string.Format("{0,-20}{1,3} {2,5} {3,7}", timeRange, totalMins, priceDisplay, totalDisplay) : string.Format("{0,-8}{1,4} {2,4} {3,6}", timeRange, totalMins, priceDisplay, totalDisplay);
                                    serviceItemPara.Inlines.Add(lineStr); serviceItemPara.Inlines.Add(new LineBreak());
                                }
                                else
                                {
                                    // orderMoney takes the stored Total_Price of the order row,
                                    // rounded, not the sum of the segment lines printed below.
                                    orderMoney += RoundUpToThousand(selectedItem.Total_Price.Value); 
                                    bool isActiveTiming = false; int nextTableIndex = 0;
                                    var Game_Order_Item = selectedItem.Game_Order_Item;
                                    // For a running game, now is written into the order item's
                                    // End_Time. isActiveTiming then makes each printed segment add
                                    // to Total_Money.
                                    if (Game_Order_Item.End_Time == null) { isActiveTiming = true; nextTableIndex = 0; Game_Order_Item.End_Time = PreciseClockService.Instance.CurrentTime.DateTime; }
                                    int current_Day = HomePageMVVM2025.Instance.ConvertDayOfWeekToCustomNumber(Game_Order_Item.Start_Time.Value.DayOfWeek);
                                    // A copy taken before the weekday filter. The walk prices with
                                    // this unfiltered copy; the filtered list only decides which
                                    // of the three branches runs.
                                    var cloneDetailTableCheckList = Detail_Table_Check_List.ToList();
                                    // Apply_Days is matched as a substring holding the custom day
                                    // number of the game's start day. An empty Apply_Days applies
                                    // on every day.
                                    Detail_Table_Check_List = Detail_Table_Check_List.Where(c => string.IsNullOrEmpty(c.Apply_Days) || c.Apply_Days.Contains(current_Day + "")).ToList();
                                    // Convert.ToDateTime on a null object returns
                                    // DateTime.MinValue. The end is always set by this point, and
                                    // the start is read with .Value a few lines earlier.
                                    DateTime startTimeBill = Convert.ToDateTime(Game_Order_Item?.Start_Time, culture.DateTimeFormat);
                                    DateTime endTimeBill = Convert.ToDateTime(Game_Order_Item?.End_Time, culture.DateTimeFormat);
                                    // Moves of this game, ordered by time, define where the price
                                    // source changes.
                                    var transferHistories = clientInfomationDB.Table_Transfer_History.Where(t => t.Id_Game == Game_Order_Item.Id).OrderBy(t => t.Transfer_Time).ToList();
                                    string displayTextService = $"Tiền Giờ ({startTimeBill:HH:mm}-{endTimeBill:HH:mm})";
                                    // Same label rule as in the event branch: the full time range
                                    // only fits the wide layout.
                                    int maxServiceChars = Club_Logo == 0 ? 25 : 16; string truncatedServiceText = displayTextService.Length > maxServiceChars ? "Tiền Giờ" : displayTextService;
                                    serviceItemPara.Inlines.Add(new Run(truncatedServiceText) { FontWeight = FontWeights.Bold });
                                    serviceItemPara.Inlines.Add(new LineBreak());

                                    // ⚡ LUÔN BAM THEO BIEN TRANSFER HISTORY
                                    if (Detail_Table_Check_List.Count > 0)
                                    {
                                        // Walks from start to end, printing one line per stretch.
                                        // MaxLoop caps the walk at 500 passes so a stretch that
                                        // fails to advance cannot loop forever.
                                        DateTime currentCalcTime = startTimeBill; int loopCount = 0; int MaxLoop = 500;
                                        int transferIndex = 0;
                                        
                                        // Starts on the current table's periods and Price_Unit; a
                                        // pending move swaps both for the origin table's values.
                                        var applicablePricesList = cloneDetailTableCheckList;
                                        int defaultPrice = Game_Order_Item.Price_Unit ?? 0;

                                        while (currentCalcTime < endTimeBill && loopCount < MaxLoop)
                                        {
                                            loopCount++;
                                            int currentDayOfWeek = HomePageMVVM2025.Instance.ConvertDayOfWeekToCustomNumber(currentCalcTime.DayOfWeek);
                                            // Yesterday's day number is needed for the
                                            // after-midnight part of a period that crosses
                                            // midnight.
                                            int previousDayOfWeek = HomePageMVVM2025.Instance.ConvertDayOfWeekToCustomNumber(currentCalcTime.AddDays(-1).DayOfWeek);

                                            Table_Transfer_History nextTransfer = null;
                                            DateTime? nextTransferTime = null;

                                            // Only the move at transferIndex is considered, and
                                            // the index only advances when a move line is printed.
                                            // A move that is not after the current time and not
                                            // within the bill stays the candidate, and no price
                                            // source is swapped for it.
                                            if (transferHistories.Count > 0 && transferIndex < transferHistories.Count)
                                            {
                                                var candidateTransfer = transferHistories[transferIndex];
                                                if (candidateTransfer.Transfer_Time > currentCalcTime && candidateTransfer.Transfer_Time <= endTimeBill)
                                                {
                                                    nextTransfer = candidateTransfer;
                                                    nextTransferTime = candidateTransfer.Transfer_Time;
                                                    // While a move lies ahead, the time before it
                                                    // belongs to the table the game came from, so that
                                                    // table type's periods and From_Table_Price apply.
                                                    applicablePricesList = clientInfomationDB.Table_Detail_Prices.Where(c => c.Id_Table == candidateTransfer.From_Table_Type).ToList();
                                                    defaultPrice = candidateTransfer.From_Table_Price;
                                                }
                                            }

                                            var activePriceObj = (Table_Detail_Prices)null;
                                            var nextPriceObj = (Table_Detail_Prices)null;

                                            // The first matching period in list order wins.
                                            // nextPriceObj is the next entry in the list, not the
                                            // next in time.
                                            for (int i = 0; i < applicablePricesList.Count; i++)
                                            {
                                                var priceInfo = applicablePricesList[i];
                                                TimeSpan pStart = priceInfo.Start_Time.TimeOfDay;
                                                TimeSpan pEnd = priceInfo.End_Time.TimeOfDay;
                                                TimeSpan currentTime = currentCalcTime.TimeOfDay;
                                                bool isApplyDay = string.IsNullOrEmpty(priceInfo.Apply_Days) || priceInfo.Apply_Days.Contains(currentDayOfWeek.ToString());
                                                bool isApplyDayPrev = string.IsNullOrEmpty(priceInfo.Apply_Days) || priceInfo.Apply_Days.Contains(previousDayOfWeek.ToString());
                                                bool isMatch = false;

                                                // A 00:00–00:00 period covers the whole of an
                                                // applying day. A start before the end is a same-day
                                                // window that includes its start and excludes its
                                                // end. Otherwise the period crosses midnight: for
                                                // 22:00–02:00, 23:00 matches when today applies,
                                                // 01:00 matches when yesterday applies, and
                                                // 02:00–22:00 matches nothing.
                                                if (pStart == TimeSpan.Zero && pEnd == TimeSpan.Zero) { isMatch = isApplyDay; }
                                                else if (pStart < pEnd) { isMatch = currentTime >= pStart && currentTime < pEnd && isApplyDay; }
                                                else
                                                {
                                                    if (currentTime >= pStart) isMatch = isApplyDay;
                                                    else if (currentTime < pEnd) isMatch = isApplyDayPrev;
                                                }

                                                if (isMatch)
                                                {
                                                    activePriceObj = priceInfo;
                                                    if (i + 1 < applicablePricesList.Count) { nextPriceObj = applicablePricesList[i + 1]; }
                                                    break;
                                                }
                                            }

                                            // With no period covering the current time, the first
                                            // period in list order that starts later today becomes
                                            // the next boundary.
                                            if (activePriceObj == null)
                                            {
                                                foreach (var maybeLateNightShift in applicablePricesList)
                                                {
                                                    TimeSpan pStart = maybeLateNightShift.Start_Time.TimeOfDay;
                                                    TimeSpan currentTime = currentCalcTime.TimeOfDay;

                                                    if (pStart > currentTime)
                                                    {
                                                        nextPriceObj = maybeLateNightShift;
                                                        break;
                                                    }
                                                }
                                            }

                                            // Prices the uncovered gap and moves on without
                                            // reaching the period block code below.
                                            if (activePriceObj == null)
                                            {
                                                DateTime limitTime;

                                                if (nextPriceObj != null)
                                                {
                                                    TimeSpan nextStart = nextPriceObj.Start_Time.TimeOfDay;

                                                    // The next period's start today; if that is not
                                                    // after the current time, it is taken as the same
                                                    // time tomorrow.
                                                    limitTime = (currentCalcTime.Date + nextStart);

                                                    if (limitTime <= currentCalcTime)
                                                    {
                                                        limitTime = limitTime.AddDays(1);
                                                    }
                                                    // The gap is then clipped to a pending move and to
                                                    // the bill end, in that order.
                                                    if (nextTransferTime.HasValue && nextTransferTime.Value < limitTime)
                                                    {
                                                        limitTime = nextTransferTime.Value;
                                                    }
                                                    if (limitTime > endTimeBill)
                                                    {
                                                        limitTime = endTimeBill;
                                                    }
                                                }
                                                else
                                                {
                                                    // With no later period, the gap runs to the pending
                                                    // move or to the end of the bill.
                                                    limitTime = nextTransferTime ?? endTimeBill;
                                                }

                                                // Minutes between the two times after each passes
                                                // through TrimSecondsDateTime.
                                                int mins = (int)(BillPrintingHelpers.TrimSecondsDateTime(limitTime) - BillPrintingHelpers.TrimSecondsDateTime(currentCalcTime)).TotalMinutes;

                                                // A gap of zero or fewer minutes ends the whole walk
                                                // through the else branch, so any time after it is
                                                // left unpriced.
                                                if (mins > 0)
                                                {
                                                    // A gap with no matching period is charged at the
                                                    // table's own Table_Price per minute, or before a
                                                    // pending move at defaultPrice, the price of the
                                                    // table the game moved from.
                                                    // Example: a price of 1,000 per minute shows as
                                                    // 60,000 per hour, and 45 minutes gives 45,000 after
                                                    // rounding up to the thousand.
                                                    int p = nextTransfer != null ? defaultPrice : Detail_Table_Check.Table_Price.Value;
                                                    // fPrice is the per-minute rate shown as an hourly
                                                    // figure.
                                                    int fPrice = p * 60; int totalP = RoundUpToThousand(mins * p);
                                                    // Example for a running game with Game_Money 40,000
                                                    // and lines of 30,000 and 20,000: the first line
                                                    // adds 30,000 and subtracts 40,000, the second adds
                                                    // 20,000, a net change of +10,000.
                                                    Total_Money = Total_Money + (isActiveTiming ? totalP : 0);
                                                    if (isActiveTiming && nextTableIndex == 0) { Total_Money = Total_Money - Game_Money; nextTableIndex = 1; }
                                                    string finalTimeRange = $"{currentCalcTime:HH:mm}-{limitTime:HH:mm}"; string priceDispDefault = FormatToK(fPrice); string totalDispDefault = FormatToK(totalP);
                                                    string lineDefault = Club_Logo == 0 ? string.Format("{0,-20}{1,3} {2,5} {3,7}", finalTimeRange, mins, priceDispDefault, totalDispDefault) : string.Format("{0,-8}{1,4} {2,4} {3,6}", finalTimeRange, mins, priceDispDefault, totalDispDefault);
                                                    // Gap lines are italic, which sets them apart from
                                                    // period lines.
                                                    serviceItemPara.Inlines.Add(new Run(lineDefault ?? "") { FontStyle = FontStyles.Italic });
                                                    serviceItemPara.Inlines.Add(new LineBreak());

                                                    // When the gap reached the move, a blue from→to line
                                                    // is printed, the walk jumps to the move time, and
                                                    // the current table's full period list and
                                                    // Price_Unit are restored for the rest of the walk.
                                                    if (nextTransfer != null && limitTime >= nextTransferTime.Value)
                                                    {
                                                        string tName = clientInfomationDB.Tables.Find(nextTransfer.From_Table)?.Vn_Table_Name ?? "?";
                                                        string toName = clientInfomationDB.Tables.Find(nextTransfer.To_Table)?.Vn_Table_Name ?? "?";
                                                        string tFormat = Club_Logo == 0 ? $"\t{tName} -> {toName}" : $"  {tName}->{toName}";
                                                        serviceItemPara.Inlines.Add(new Run(tFormat) { FontStyle = FontStyles.Italic, Foreground = Brushes.DarkBlue }); serviceItemPara.Inlines.Add(new LineBreak());
                                                        transferIndex++;
                                                        currentCalcTime = nextTransferTime.Value;
                                                        applicablePricesList = clientInfomationDB.Table_Detail_Prices.Where(c => c.Id_Table == Detail_Table_Check.Id_Table_Type).ToList();
                                                        defaultPrice = Game_Order_Item.Price_Unit ?? 0;
                                                    }
                                                    else
                                                    {
                                                        currentCalcTime = limitTime;
                                                    }
                                                }
                                                else
                                                {
                                                    break;
                                                }

                                                // Skips the period block, since no period was active
                                                // for this stretch.
                                                continue;
                                            }

                                            // Period end on the current date; an end not after the
                                            // current time means the period ends tomorrow.
                                            // Example: an all-day 00:00 period at 14:00 ends at
                                            // tomorrow's 00:00.
                                            DateTime endOfBlock = currentCalcTime.Date + activePriceObj.End_Time.TimeOfDay;

                                            if (endOfBlock <= currentCalcTime)
                                                endOfBlock = endOfBlock.AddDays(1);

                                            // The block is then clipped to a pending move and to
                                            // the bill end.
                                            if (nextTransferTime.HasValue && nextTransferTime.Value < endOfBlock)
                                                endOfBlock = nextTransferTime.Value;

                                            if (endOfBlock > endTimeBill)
                                                endOfBlock = endTimeBill;

                                            // Steps one minute so the walk still advances if
                                            // clipping leaves no span.
                                            if (endOfBlock <= currentCalcTime)
                                            {
                                                currentCalcTime = currentCalcTime.AddMinutes(1);
                                                continue;
                                            }

                                            int minsBlock = (int)(BillPrintingHelpers.TrimSecondsDateTime(endOfBlock) - BillPrintingHelpers.TrimSecondsDateTime(currentCalcTime)).TotalMinutes;
                                            // A span under one minute after trimming is billed as
                                            // one minute. Example: 10:00:30 to 10:00:50 trims to 0
                                            // minutes and is charged as 1.
                                            minsBlock = minsBlock <= 0 ? 1 : minsBlock;

                                            // Price is per minute; multiplying by 60 gives the
                                            // hourly figure shown. The total is minutes times
                                            // Price, rounded up by RoundUpToThousand.
                                            int bPrice = activePriceObj.Price * 60;
                                            int totalPriceBlock = RoundUpToThousand(minsBlock * activePriceObj.Price);
                                            Total_Money = Total_Money + (isActiveTiming ? totalPriceBlock : 0);
                                            // Game_Money is subtracted only with the first priced
                                            // line of a running game; nextTableIndex marks that it
                                            // has been done.
                                            if (isActiveTiming && nextTableIndex == 0) { Total_Money = Total_Money - Game_Money; nextTableIndex = 1; }
                                            string timeRangeStr = $"{currentCalcTime:HH:mm}-{endOfBlock:HH:mm}"; string priceDisplay = FormatToK(bPrice); string totalDisplay = FormatToK(totalPriceBlock);
                                            string lineStr = Club_Logo == 0 ? string.Format("{0,-20}{1,3} {2,5} {3,7}", timeRangeStr, minsBlock, priceDisplay, totalDisplay) : string.Format("{0,-8}{1,4} {2,4} {3,6}", timeRangeStr, minsBlock, priceDisplay, totalDisplay);
                                            serviceItemPara.Inlines.Add(lineStr); serviceItemPara.Inlines.Add(new LineBreak());

                                            // The block ended at the move, so the move line is
                                            // printed and the current table's periods are
                                            // restored. The assignment after this if then puts
                                            // currentCalcTime at the move time.
                                            if (nextTransfer != null && nextTransferTime.HasValue && endOfBlock >= nextTransferTime.Value)
                                            {
                                                string tName = clientInfomationDB.Tables.Find(nextTransfer.From_Table)?.Vn_Table_Name ?? "?";
                                                string toName = clientInfomationDB.Tables.Find(nextTransfer.To_Table)?.Vn_Table_Name ?? "?";
                                                string tFormat = Club_Logo == 0 ? $"\t{tName} -> {toName}" : $"  {tName}->{toName}";
                                                serviceItemPara.Inlines.Add(new Run(tFormat) { FontStyle = FontStyles.Italic, Foreground = Brushes.DarkBlue }); serviceItemPara.Inlines.Add(new LineBreak());
                                                transferIndex++;
                                                applicablePricesList = clientInfomationDB.Table_Detail_Prices.Where(c => c.Id_Table == Detail_Table_Check.Id_Table_Type).ToList();
                                                defaultPrice = Game_Order_Item.Price_Unit ?? 0;
                                            }
                                            currentCalcTime = endOfBlock;
                                        }
                                    }
                                    // ⚡ FALLBACK: Không có bảng giá áp dụng → tính theo giá bàn trong lịch sử chuyển bàn
                                    // Hiển thị đủ các segment transfer + phần lẻ sau lần chuyển cuối
                                    else if (transferHistories.Count > 0)
                                    {
                                        // Each segment runs from the previous move, or from the
                                        // game start, to this move's Transfer_Time, priced per
                                        // minute at From_Table_Price.
                                        DateTime segStart = startTimeBill;
                                        // Segment cho mỗi lần transfer: kết thúc tại Transfer_Time của chính lần transfer đó
                                        foreach (var transfer in transferHistories)
                                        {
                                            var transferOutPrice = transfer.From_Table_Price;
                                            // Minutes are truncated, and nothing clamps a move
                                            // recorded before the game's start, so such a move
                                            // gives negative minutes.
                                            int transferOutMins = (int)(transfer.Transfer_Time - segStart).TotalMinutes;
                                            int transferOutTotalPrice = RoundUpToThousand(transferOutMins * transferOutPrice);
                                            Total_Money = Total_Money + (isActiveTiming ? transferOutTotalPrice : 0);
                                            if (isActiveTiming && nextTableIndex == 0) { Total_Money = Total_Money - Game_Money; nextTableIndex = 1; }
                                            
                                            string outTime = $"{segStart:HH:mm}-{transfer.Transfer_Time:HH:mm}";
                                            string outPriceDisp = FormatToK(transferOutPrice * 60);
                                            string outTotalDisp = FormatToK(transferOutTotalPrice);
                                            string outLine = Club_Logo == 0
                                                ? string.Format("{0,-20}{1,3} {2,5} {3,7}", outTime, transferOutMins, outPriceDisp, outTotalDisp)
                                                : string.Format("{0,-8}{1,4} {2,4} {3,6}", outTime, transferOutMins, outPriceDisp, outTotalDisp);
                                            serviceItemPara.Inlines.Add(outLine);
                                            serviceItemPara.Inlines.Add(new LineBreak());
                                            
                                            string outName = clientInfomationDB.Tables.Find(transfer.From_Table)?.Vn_Table_Name ?? "?";
                                            string outToName = clientInfomationDB.Tables.Find(transfer.To_Table)?.Vn_Table_Name ?? "?";
                                            string outArrow = Club_Logo == 0
                                                ? $"\t{outName} -> {outToName}"
                                                : $"  {outName}->{outToName}";
                                            serviceItemPara.Inlines.Add(new Run(outArrow) { FontStyle = FontStyles.Italic, Foreground = Brushes.DarkBlue });
                                            serviceItemPara.Inlines.Add(new LineBreak());
                                            
                                            segStart = transfer.Transfer_Time; // Segment tiếp theo BẮT ĐẦU từ đây
                                        }
                                        // ⚡ PHẦN LẺ SAU TRANSFER CUỐI → KẾT THÚC BÀN ĐANG HOẠT ĐỘNG
                                        // Dùng giá bàn hiện tại: BẮT ĐẦU từ segStart (thời điểm transfer cuối), ĐẾN GIỜ KẾT THÚC
                                        int remainMins = (int)(endTimeBill - segStart).TotalMinutes;
                                        int currentTablePrice = clientInfomationDB.Tables.Where(c => c.Id == Game_Order_Item.Id_Table).FirstOrDefault()?.Table_Price ?? 0;
                                        int currentPriceVal = currentTablePrice != 0 ? currentTablePrice : Game_Order_Item.Price_Unit.Value;
                                        int remainPricePerMin = currentPriceVal * 60;
                                        int remainTotalPrice = RoundUpToThousand(remainMins * currentPriceVal);
                                        Total_Money = Total_Money + (isActiveTiming ? remainTotalPrice : 0);
                                        string lastTimeRange = $"{segStart:HH:mm}-{endTimeBill:HH:mm}";
                                        string lastPriceDisplay = FormatToK(remainPricePerMin);
                                        string lastTotalDisplay = FormatToK(remainTotalPrice);
                                        string lineLast = Club_Logo == 0
                                            ? string.Format("{0,-20}{1,3} {2,5} {3,7}", lastTimeRange, remainMins, lastPriceDisplay, lastTotalDisplay)
                                            : string.Format("{0,-8}{1,4} {2,4} {3,6}", lastTimeRange, remainMins, lastPriceDisplay, lastTotalDisplay);
                                        serviceItemPara.Inlines.Add(lineLast);
                                        serviceItemPara.Inlines.Add(new LineBreak());
                                    }
                                    else
                                    {
                                        // With no periods for the day and no moves, one "Tổng"
                                        // line prints the stored Count_Minutes, Price_Unit and
                                        // Price_Game. A running game adds the rounded Price_Game
                                        // and subtracts Game_Money.
                                        int p = Game_Order_Item.Count_Minutes.Value; int fP = (Game_Order_Item.Price_Unit * 60).Value;
                                        int totalP = RoundUpToThousand(Game_Order_Item.Price_Game.Value);
                                        Total_Money = Total_Money + (isActiveTiming ? totalP : 0); Total_Money = Total_Money - (isActiveTiming ? Game_Money : 0);
                                        string priceDisplay = FormatToK(fP); string totalDisplay = FormatToK(totalP);
                                        string lineStr = Club_Logo == 0 ? string.Format("{0,-20}{1,3} {2,5} {3,7}", "Tổng", p, priceDisplay, totalDisplay) : string.Format("{0,-8}{1,3} {2,4} {3,6}", "Tổng", p, priceDisplay, totalDisplay);
                                        serviceItemPara.Inlines.Add(lineStr); serviceItemPara.Inlines.Add(new LineBreak());
                                    }
                                }
                            }
                            else
                            {
                                // Product rows print unit price times quantity, read with .Value
                                // from the output order.
                                var outputOrder = selectedItem.Output_Order_Item;
                                string productName = outputOrder.Product_Name;
                                int productQuantity = outputOrder.Product_Quantity.Value;
                                int priceUnit = outputOrder.Price_Unit.Value;
                                int priceCalc = outputOrder.Price_Unit.Value * outputOrder.Product_Quantity.Value;

                                // ⚡ TYPE 13: Dùng Special_Price cho tính toán orderMoney
                                if (validEvent13 && outputOrder.Id_Product.HasValue)
                                {
                                    var product = clientInfomationDB.Product_Categorys.FirstOrDefault(p => p.Id == outputOrder.Id_Product.Value);
                                    if (product != null && product.Special_Price != null && product.Special_Price.Value > 0)
                                    {
                                        priceUnit = product.Special_Price.Value;
                                        priceCalc = priceUnit * productQuantity;
                                        orderMoney += RoundUpToThousand(priceCalc);
                                        System.Diagnostics.Debug.WriteLine($"[EVENT TYPE 13] Product {productName}: Special_Price = {priceUnit:N0}đ");
                                    }
                                }
                                else 
                                {
                                    // orderMoney uses the stored Product_Price, rounded, while the
                                    // printed total is Price_Unit times quantity.
                                    orderMoney += RoundUpToThousand(outputOrder.Product_Price.Value);
                                }
                                
                                string priceDisplay = FormatToK(priceUnit); string totalDisplay = FormatToK(priceCalc);
                                int maxProductNameWidth = Club_Logo == 0 ? 20 : 11;
                                // A name longer than the column goes on its own line, and the
                                // numbers go on the next line under an empty name field of the
                                // same width.
                                if (productName.Length > maxProductNameWidth)
                                {
                                    serviceItemPara.Inlines.Add(new Run(productName)); serviceItemPara.Inlines.Add(new LineBreak());
                                    string line = Club_Logo == 0 ? string.Format("{0,20}{1,3} {2,5} {3,7}", "", productQuantity, priceDisplay, totalDisplay) : string.Format("{0,11}{1,2} {2,4} {3,6}", "", productQuantity, priceDisplay, totalDisplay);
                                    serviceItemPara.Inlines.Add(line); serviceItemPara.Inlines.Add(new LineBreak());
                                }
                                else { string line = Club_Logo == 0 ? string.Format("{0,-20}{1,3} {2,5} {3,7}", productName, productQuantity, priceDisplay, totalDisplay) : string.Format("{0,-11}{1,2} {2,4} {3,6}", productName, productQuantity, priceDisplay, totalDisplay); serviceItemPara.Inlines.Add(line); serviceItemPara.Inlines.Add(new LineBreak()); }
                            }
                        }
                    }
                    else { serviceItemPara.Inlines.Add(new Run("(Không có dịch vụ nào được chọn)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray }); serviceItemPara.Inlines.Add(new LineBreak()); }
                    serviceItemPara.Inlines.Add(CreateBreakLine(maxChar));

                    // === SUMMARY ===
                    Paragraph summaryPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 2, 0, 3), TextAlignment = TextAlignment.Right };
                    // Event type 13 shows only the order total and Total_Money: no discount, fee,
                    // tax or point lines.
                    if (isOrderingEvent13) { summaryPara.Inlines.Add($"Tổng Tiền: {orderMoney:n0}"); summaryPara.Inlines.Add(new LineBreak()); summaryPara.Inlines.Add(new Run($"P.Thanh Toán: {Total_Money:n0}") { FontWeight = FontWeights.Bold, FontSize = 12 }); }
                    else 
                    {
                        summaryPara.Inlines.Add($"Tổng Tiền: {orderMoney:n0}"); summaryPara.Inlines.Add(new LineBreak());
                        // Each adjustment line appears only when its value is above zero.
                        if (Discount > 0) { summaryPara.Inlines.Add($"Giảm Giờ: {Discount:n0}"); summaryPara.Inlines.Add(new LineBreak()); }
                        if (Discount_Product > 0) { summaryPara.Inlines.Add($"Giảm Đồ: {Discount_Product:n0}"); summaryPara.Inlines.Add(new LineBreak()); }
                        if (A_Minus > 0) { summaryPara.Inlines.Add($"SD Tích Lũy: {A_Minus:n0}"); summaryPara.Inlines.Add(new LineBreak()); }
                        if (Up_Price_Game_Money > 0) { summaryPara.Inlines.Add($"Phí DV: {Up_Price_Game_Money:n0}"); summaryPara.Inlines.Add(new LineBreak()); }
                        if (Total_Tax > 0) { summaryPara.Inlines.Add($"VAT: {Total_Tax:n0}"); summaryPara.Inlines.Add(new LineBreak()); }
                        summaryPara.Inlines.Add(new Run($"Phải T.Toán: {Total_Money:n0}") { FontWeight = FontWeights.Bold, FontSize = 12 });
                        // A null Current_Point also passes the lifted != 0 test, so point lines
                        // print for any non-null Use_Point or Remaining_Point when Current_Point
                        // is null. A Current_Point of 0 hides all three lines.
                        if (Current_Point != null && Current_Point != 0) { summaryPara.Inlines.Add(new LineBreak()); summaryPara.Inlines.Add(new Run($"Điểm B.Đầu: {Current_Point:n0}")); }
                        if (Use_Point != null && Current_Point != 0) { summaryPara.Inlines.Add(new LineBreak()); summaryPara.Inlines.Add(new Run($"Điểm S.Dụng: {Use_Point:n0}")); }
                        if (Remaining_Point != null && Current_Point != 0) { summaryPara.Inlines.Add(new LineBreak()); summaryPara.Inlines.Add(new Run($"Điểm C.Lại: {Remaining_Point:n0}")); }
                    }

                    // === QR SECTION ===
                    Paragraph qrPara = new Paragraph() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 10) };
                    // The QR sources are tried in priority order: the configured QR image, then a
                    // VietQR for the first bank account, then the image file at the
                    // Club_Director_Phone path.
                    var listBankingAccount = Lorrovan.Models.DbCreator.selectBankingAccount("BankingAccount");
                    // The check reads config.QR2Url, which may be the reloaded config, while
                    // Url_QR_Payment_Input was built from the value read before the reload.
                    if (config.isDisplayQR2 && !string.IsNullOrEmpty(config.QR2Url))
                    {
                        try
                        {
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            // A null or relative path makes the absolute Uri throw; the catch only
                            // logs, and the QR paragraph stays empty. OnLoad reads the file once
                            // during EndInit.
                            bitmap.BeginInit(); bitmap.UriSource = new Uri(Url_QR_Payment_Input, UriKind.Absolute); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.EndInit();
                            var image = new System.Windows.Controls.Image { Source = bitmap, Width = 150, Height = 150, Stretch = Stretch.Uniform };
                            qrPara.Inlines.Clear(); qrPara.Inlines.Add(image); qrPara.Inlines.Add(new LineBreak());
                            qrPara.Inlines.Add(new Run("Quét mã để thanh toán") { FontSize = 10 }); qrPara.Inlines.Add(new LineBreak()); qrPara.Inlines.Add(CreateBreakLine(maxChar));
                        }
                        catch (Exception ex) { Console.WriteLine("[Club_QR] Error loading image: " + ex.Message); }
                    }
                    else if (listBankingAccount.Count > 0)
                    {
                        // The amount is Total_Money after the running-game adjustments above. The
                        // transfer text joins a fixed prefix, Id_No and the cut table name.
                        var Amount_Money = this.Total_Money; var BankingAccount_Id = listBankingAccount[0].accId;
                        var BankingAccount_AccountNum = listBankingAccount[0].accountNum;
                        var BankingAccount_Describe = $"CK LORROVAN{Id_No} {tableDisplay}";
                        var BankingAccount_AccountName = listBankingAccount[0].accountName;
                        
                        try
                        {
                            // The one await in the method. On failure a message box is shown, and
                            // the bill is still returned without a QR.
                            var vietQrBitmap = await VietQrHelper.CreateVietQrBitmapAsync(BankingAccount_Id, BankingAccount_AccountNum, Amount_Money, BankingAccount_Describe, BankingAccount_AccountName, "compact");
                            var vietQrImage = new System.Windows.Controls.Image { Source = vietQrBitmap, Width = 150, Height = 150, Stretch = Stretch.Uniform };
                            qrPara.Inlines.Clear();
                            qrPara.Inlines.Add(vietQrImage);
                            qrPara.Inlines.Add(new LineBreak());
                            qrPara.Inlines.Add(new Run("Quét mã để thanh toán (VietQR)") { FontSize = 10 });
                            qrPara.Inlines.Add(new LineBreak());
                            qrPara.Inlines.Add(CreateBreakLine(maxChar));
                        }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "Lỗi VietQR"); }
                    }
                    else if (!string.IsNullOrEmpty(Club_Director_Phone))
                    {
                        try
                        {
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            // Same loading and error handling as the configured QR image, using
                            // the path combined from Club_Director_Phone.
                            bitmap.BeginInit(); bitmap.UriSource = new Uri(Club_Director_Phone, UriKind.Absolute); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.EndInit();
                            var image = new System.Windows.Controls.Image { Source = bitmap, Width = 150, Height = 150, Stretch = Stretch.Uniform };
                            qrPara.Inlines.Clear(); qrPara.Inlines.Add(image); qrPara.Inlines.Add(new LineBreak());
                            qrPara.Inlines.Add(new Run("Quét mã để thanh toán") { FontSize = 10 }); qrPara.Inlines.Add(new LineBreak()); qrPara.Inlines.Add(CreateBreakLine(maxChar));
                        }
                        catch (Exception ex) { Console.WriteLine("[Club_QR] Error loading image: " + ex.Message); }
                    }

                    // === FOOTER ===
                    Paragraph footerPara = new Paragraph() { FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextAlignment = TextAlignment.Center, FontStyle = FontStyles.Italic };
                    footerPara.Inlines.Add("Hẹn Gặp Lại Quý Khách"); footerPara.Inlines.Add(new LineBreak());
                    footerPara.Inlines.Add(new Run("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động") { FontSize = 10 }); footerPara.Inlines.Add(new LineBreak());
                    footerPara.Inlines.Add(new Run("http://billiards-app.example - 0000.00.000") { FontSize = 10 });

                    // The order of Blocks is the print order; the QR paragraph is added even when
                    // empty, keeping its margins.
                    invoiceSection.Blocks.Add(headerPara); invoiceSection.Blocks.Add(infoPara); invoiceSection.Blocks.Add(billInfoPara);
                    invoiceSection.Blocks.Add(playerInfoPara); invoiceSection.Blocks.Add(serviceHeaderPara); invoiceSection.Blocks.Add(serviceItemPara);
                    invoiceSection.Blocks.Add(summaryPara); invoiceSection.Blocks.Add(qrPara); invoiceSection.Blocks.Add(footerPara);

                    // The document is returned from inside the using block; all values it shows
                    // have already been copied into runs and images.
                    billPrint.Blocks.Add(invoiceSection);
                    return billPrint;
                }
            }
            catch (Exception ex) { MessageBox.Show($"Lỗi tạo hóa đơn: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error); return null; }
        }
    }
}
