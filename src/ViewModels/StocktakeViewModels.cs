/*
 * A WPF view model for stocktake sheets that switches between a history list and one open sheet
 * through Is_Sheet_View. Every database call goes through Run, which opens a fresh context per
 * action and turns failures into message boxes. Callers use Run's bool result to decide whether to
 * go on. An open sheet's lines live in List_Lines, a filtered ICollectionView and the _dirty flag,
 * which the line items' Changed events set. Refresh, auto-adjust and apply first save the current
 * counts and then call the service in the same context. ShowDetail then rebuilds the lines from
 * the returned detail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Điều chỉnh kho bằng phiếu kiểm kho (GĐ / KT).
    ///
    /// Nguyên tắc:
    ///   • Kỳ kiểm kho = từ lần kiểm kho được áp dụng cuối cùng đến lúc tạo phiếu mới.
    ///   • Nhấn Cập nhật phát sinh để tính lại đến thời điểm mới nhất (giữ nguyên số đã đếm).
    ///   • SL thực tế để trống = không đếm = không bị thay đổi khi áp dụng.
    ///   • Khi áp dụng (chỉ GĐ): SL hiện tại được điều chỉnh theo SL thực tế, phiếu bị khóa.
    /// </summary>
    public class StocktakeViewModels : BaseViewModels
    {
        /// <summary>
        /// Tolerance below which a quantity counts as zero in LineFilter. For example, 0.00004
        /// counts as no movement, but 0.0001 does not.
        /// </summary>
        private const double Eps = 0.00005;

        /// <summary>
        /// Set by any line item's Changed event. It is cleared when ShowDetail rebuilds the lines
        /// or a save succeeds. Back_To_History reads it through HasUnsavedValues.
        /// </summary>
        private bool _dirty;

        private ObservableCollection<StocktakeSheetDto> _List_Sheets = new ObservableCollection<StocktakeSheetDto>();
        public ObservableCollection<StocktakeSheetDto> List_Sheets
        {
            get { return _List_Sheets; }
            set { _List_Sheets = value; OnPropertyChanged("List_Sheets"); }
        }

        /// <summary>
        /// When false the history list is shown; when true, the open sheet. It only becomes true in
        /// OpenSheet after the sheet loads without error.
        /// </summary>
        private bool _Is_Sheet_View;
        public bool Is_Sheet_View
        {
            get { return _Is_Sheet_View; }
            set { _Is_Sheet_View = value; OnPropertyChanged("Is_Sheet_View"); }
        }

        /// <summary>
        /// True when the service reports no applied sheet (Last_Applied_End is null). In that case
        /// DoCreate names Start_Date_New as the period start in its prompt.
        /// </summary>
        private bool _Is_First_Sheet;
        public bool Is_First_Sheet
        {
            get { return _Is_First_Sheet; }
            set { _Is_First_Sheet = value; OnPropertyChanged("Is_First_Sheet"); }
        }

        /// <summary>
        /// Defaults to today. LoadHistory replaces it with the service's suggested start, but only
        /// when that value parses as yyyy-MM-dd.
        /// </summary>
        private DateTime _Start_Date_New = DateTime.Today;
        public DateTime Start_Date_New
        {
            get { return _Start_Date_New; }
            set { _Start_Date_New = value; OnPropertyChanged("Start_Date_New"); }
        }

        private string _Note_New;
        public string Note_New
        {
            get { return _Note_New; }
            set { _Note_New = value; OnPropertyChanged("Note_New"); }
        }

        private string _History_Info;
        public string History_Info
        {
            get { return _History_Info; }
            set { _History_Info = value; OnPropertyChanged("History_Info"); }
        }

        /// <summary>
        /// While true, Create_Sheet cannot execute, so only one draft can be created from this
        /// screen at a time.
        /// </summary>
        private bool _Has_Draft;
        public bool Has_Draft
        {
            get { return _Has_Draft; }
            set { _Has_Draft = value; OnPropertyChanged("Has_Draft"); }
        }

        private StocktakeSheetDto _Current_Sheet;
        public StocktakeSheetDto Current_Sheet
        {
            get { return _Current_Sheet; }
            set { _Current_Sheet = value; OnPropertyChanged("Current_Sheet"); }
        }

        /// <summary>
        /// Holds every line, unfiltered. Saving, validation and the summary counts use this
        /// collection rather than the filtered view.
        /// </summary>
        private ObservableCollection<StocktakeLineItem> _List_Lines = new ObservableCollection<StocktakeLineItem>();
        /// <summary>Đầy đủ các mặt hàng trong phiếu</summary>
        public ObservableCollection<StocktakeLineItem> List_Lines
        {
            get { return _List_Lines; }
            set { _List_Lines = value; OnPropertyChanged("List_Lines"); }
        }

        /// <summary>
        /// Default view over List_Lines with LineFilter attached. Its visible order is what
        /// Renumber numbers.
        /// </summary>
        private ICollectionView _Lines_View;
        public ICollectionView Lines_View
        {
            get { return _Lines_View; }
            set { _Lines_View = value; OnPropertyChanged("Lines_View"); }
        }

        /// <summary>
        /// True only for status 0 (draft). It gates the save, refresh, auto-adjust, apply and
        /// cancel commands and is passed to each line item.
        /// </summary>
        private bool _Is_Editable;
        public bool Is_Editable
        {
            get { return _Is_Editable; }
            set { _Is_Editable = value; OnPropertyChanged("Is_Editable"); }
        }

        private string _Sheet_Title;
        public string Sheet_Title
        {
            get { return _Sheet_Title; }
            set { _Sheet_Title = value; OnPropertyChanged("Sheet_Title"); }
        }

        private string _Period_Text;
        public string Period_Text
        {
            get { return _Period_Text; }
            set { _Period_Text = value; OnPropertyChanged("Period_Text"); }
        }

        private string _Summary_Text;
        public string Summary_Text
        {
            get { return _Summary_Text; }
            set { _Summary_Text = value; OnPropertyChanged("Summary_Text"); }
        }

        /// <summary>
        /// Setting the search text refilters the view and renumbers the visible rows at once.
        /// </summary>
        private string _Search_Text;
        public string Search_Text
        {
            get { return _Search_Text; }
            set { _Search_Text = value; OnPropertyChanged("Search_Text"); RefreshView(); }
        }

        /// <summary>
        /// Set true only by DoRefresh when the service reports pending lines. OpenSheet and
        /// DoAutoAdjust reset it to false.
        /// </summary>
        private bool _Can_Auto_Adjust;
        public bool Can_Auto_Adjust
        {
            get { return _Can_Auto_Adjust; }
            set { _Can_Auto_Adjust = value; OnPropertyChanged("Can_Auto_Adjust"); }
        }

        /// <summary>
        /// When true, uncounted lines with no movement at all are hidden (see LineFilter).
        /// </summary>
        private bool _Only_Active = true;
        public bool Only_Active
        {
            get { return _Only_Active; }
            set { _Only_Active = value; OnPropertyChanged("Only_Active"); RefreshView(); }
        }

        // ================= Command =================

        public ICommand WindowLoaded { get; set; }
        public ICommand Create_Sheet { get; set; }
        public ICommand Open_Sheet { get; set; }
        public ICommand Back_To_History { get; set; }
        public ICommand Save_Draft { get; set; }
        public ICommand Refresh_Moved { get; set; }
        public ICommand Auto_Adjust_Moved { get; set; }
        public ICommand Apply_Sheet { get; set; }
        public ICommand Cancel_Sheet { get; set; }
        public ICommand Show_Buy { get; set; }
        public ICommand Show_Sale { get; set; }

        public StocktakeViewModels()
        {
            // Resets to the history view. Assigning an empty Search_Text also triggers
            // RefreshView, which does nothing while Lines_View is null.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                Is_Sheet_View = false;
                Search_Text = "";
                LoadHistory();
            });

            Create_Sheet = new RelayCommand<object>((p) => { return !Has_Draft; }, (p) => { DoCreate(); });

            Open_Sheet = new RelayCommand<StocktakeSheetDto>((p) => { return p != null; }, (p) => { OpenSheet(p.Id, false); });

            // The save prompt appears only for an editable sheet with unsaved counts. Yes saves
            // without a success message and stays on the sheet if the save fails. No leaves and
            // discards the edits.
            Back_To_History = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                if (Is_Editable && HasUnsavedValues())
                {
                    MessageBoxResult result = MessageBox.Show("Số đếm trên phiếu chưa được lưu nháp. Quay lại sẽ mất các thay đổi.\n\nBạn có muốn lưu nháp trước không?", "Thông Báo !", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (!DoSave(false)) return;
                    }
                }
                Is_Sheet_View = false;
                LoadHistory();
            });

            Save_Draft = new RelayCommand<object>((p) => { return Is_Editable; }, (p) =>
            {
                if (DoSave(true))
                {
                }
            });

            Refresh_Moved = new RelayCommand<object>((p) => { return Is_Editable; }, (p) => { DoRefresh(); });

            // Auto-adjust is enabled only after a refresh found counted lines with later purchases
            // or sales.
            Auto_Adjust_Moved = new RelayCommand<object>((p) => { return Is_Editable && Can_Auto_Adjust; }, (p) => { DoAutoAdjust(); });

            Apply_Sheet = new RelayCommand<object>((p) => { return Is_Editable; }, (p) => { DoApply(); });

            Cancel_Sheet = new RelayCommand<object>((p) => { return Is_Editable; }, (p) => { DoCancel(); });

            // Chi tiết nhận hàng / bán hàng của một mặt hàng trong kỳ
            Show_Buy = new RelayCommand<StocktakeLineItem>((p) => { return p != null; }, (p) =>
            {
                // Runs inside Run so service errors become messages. The detail is fetched by the
                // open sheet's id and the clicked line's id.
                Run(db => StocktakeDetailWindow.ShowBuy(StocktakeService.BuyDetail(db, Current_Sheet.Id, p.Line.Id)));
            });

            Show_Sale = new RelayCommand<StocktakeLineItem>((p) => { return p != null; }, (p) =>
            {
                Run(db => StocktakeDetailWindow.ShowSale(StocktakeService.SaleDetail(db, Current_Sheet.Id, p.Line.Id)));
            });
        }

        /// <summary>
        /// Snapshot of the acting user used for role checks and the staff id and name sent to the
        /// service.
        /// </summary>
        private class Staff
        {
            public int Id;
            public string Name;
            public byte? Role;
        }

        /// <summary>
        /// Reads the login state from the DataContext of a newly built LoginWindow. Id and name
        /// come from the Id_Sale/Name_Sale pair when Id_Sale has a value, otherwise from the login
        /// pair. Role comes from the Users row matching Id_Login and is null when no such row
        /// exists.
        /// </summary>
        private static Staff CurrentStaff()
        {
            LoginWindow win_Login = new LoginWindow();
            LoginWindowViewModels view_model_Login = win_Login.DataContext as LoginWindowViewModels;
            using (var db = new BilliardsDatabaseEntities())
            {
                User user = db.Users.FirstOrDefault(u => u.Id == view_model_Login.Id_Login);
                return new Staff
                {
                    Id = view_model_Login.Id_Sale ?? view_model_Login.Id_Login,
                    Name = view_model_Login.Id_Sale.HasValue ? view_model_Login.Name_Sale : view_model_Login.Name_Login,
                    Role = user != null ? user.Role : (byte?)null
                };
            }
        }

        /// <summary>Thực thi một thao tác DB, trả về true nếu thành công (StocktakeException → thông báo nghiệp vụ)</summary>
        private bool Run(Action<BilliardsDatabaseEntities> action)
        {
            // The wait cursor is restored in finally, even after an exception. The context is
            // disposed before the method returns.
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                using (var db = new BilliardsDatabaseEntities())
                {
                    action.Invoke(db);
                }
                return true;
            }
            catch (StocktakeException e)
            {
                // StocktakeException carries a user-facing business message, so it is shown as is
                // with a warning icon.
                MessageBox.Show(e.Message, "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            catch (Exception e)
            {
                // Other errors show the inner exception's message when there is one, since the
                // outer message is often a generic wrapper.
                MessageBox.Show("Lỗi: " + (e.InnerException != null ? e.InnerException.Message : e.Message), "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void LoadHistory()
        {
            Run(db =>
            {
                // The list also carries the draft id, the last applied period end and a suggested
                // start date, which drive the flags set below.
                StocktakeListDto list = StocktakeService.List(db);
                List_Sheets = new ObservableCollection<StocktakeSheetDto>(list.Items);
                Has_Draft = list.Draft_Id.HasValue;
                Is_First_Sheet = list.Last_Applied_End == null;

                // For the first sheet, the suggested start replaces Start_Date_New only if it
                // parses. A null suggestion becomes "" and fails to parse, so the current date is
                // kept.
                if (Is_First_Sheet)
                {
                    DateTime suggest;
                    if (DateTime.TryParseExact(list.Suggest_Start ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out suggest))
                        Start_Date_New = suggest;
                    History_Info = "Chưa có phiếu kiểm kho nào được áp dụng. Chọn ngày bắt đầu kỳ đầu tiên (mặc định là ngày có giao dịch sớm nhất). Đầu kỳ của phiếu đầu tiên được tính ngược từ số kho hiện tại.";
                }
                else
                {
                    History_Info = "Phiếu mới sẽ tính từ lần kiểm kho cuối: " + FormatStamp(list.Last_Applied_End) + " đến thời điểm tạo phiếu.";
                }

                // The draft message overrides either text above, because Create_Sheet is disabled
                // while a draft exists.
                if (Has_Draft)
                    History_Info = "Đang có phiếu nháp chưa áp dụng. Hãy mở phiếu đó để hoàn tất hoặc hủy trước khi tạo phiếu mới.";
            });
        }

        /// <summary>
        /// Any status other than 0 or 1 is shown as cancelled; for example, 2 or -1 both give "Đã
        /// hủy".
        /// </summary>
        private static string StatusText(int status)
        {
            switch (status)
            {
                case 0: return "Nháp";
                case 1: return "Đã áp dụng";
                default: return "Đã hủy";
            }
        }

        /// <summary>
        /// Converts a "yyyy-MM-dd HH:mm" stamp to "dd/MM/yyyy HH:mm". Text that does not match is
        /// returned unchanged, so null stays null.
        /// </summary>
        private static string FormatStamp(string stamp)
        {
            DateTime d;
            return DateTime.TryParseExact(stamp ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("dd/MM/yyyy HH:mm") : stamp;
        }

        // ================= Tạo / mở phiếu =================

        private void DoCreate()
        {
            Staff staff = CurrentStaff();
            // Only roles 1 and 2 may create a sheet. A null role, meaning no matching user row, is
            // rejected as well.
            if (staff.Role != 1 && staff.Role != 2)
            {
                MessageBox.Show("Chỉ Giám Đốc hoặc Kế Toán mới được tạo phiếu kiểm kho.", "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            string confirm = Is_First_Sheet
                ? "Tạo phiếu kiểm kho đầu tiên, tính từ ngày " + Start_Date_New.ToString("dd/MM/yyyy") + " đến bây giờ?"
                : "Tạo phiếu kiểm kho mới, tính từ lần kiểm kho cuối đến bây giờ?";
            if (MessageBox.Show(confirm, "Tạo Phiếu Kiểm Kho", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // newId is filled inside the lambda. The sheet is opened only when Run reports
            // success, so a failed Create never opens id 0.
            int newId = 0;
            if (Run(db =>
            {
                // The start date is sent as invariant yyyy-MM-dd. The note box is cleared only
                // after the create succeeds.
                StocktakeSheetDetailDto detail = StocktakeService.Create(db, new StocktakeRequest
                {
                    Start_Date = Start_Date_New.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Note = Note_New
                }, staff.Id, staff.Name);
                newId = detail.Sheet.Id;
            }))
            {
                Note_New = "";
                OpenSheet(newId, false);
            }
        }

        /// <summary>
        /// Can_Auto_Adjust is reset before loading so a newly opened sheet never inherits a pending
        /// adjustment. If loading fails, the current view stays as it was.
        /// </summary>
        private void OpenSheet(int id, bool moved)
        {
            Can_Auto_Adjust = false;
            Run(db =>
            {
                ShowDetail(StocktakeService.Get(db, id));
                Is_Sheet_View = true;
            });
        }

        // ================= Bảng kiểm kho trên phiếu =================

        private void ShowDetail(StocktakeSheetDetailDto detail)
        {
            StocktakeSheetDto sh = detail.Sheet;
            Current_Sheet = sh;
            // Only drafts are editable. Applied and cancelled sheets are shown read-only.
            Is_Editable = sh.Status == 0;
            Sheet_Title = "Phiếu " + sh.Sheet_Code + "  •  " + StatusText(sh.Status);
            Period_Text = "Kỳ kiểm kho: " + FormatStamp(sh.Period_Start) + "  →  " + FormatStamp(sh.Period_End)
                        + "   |   Người tạo: " + sh.Staff_Name
                        + (sh.Applied_Date != null ? "   |   Áp dụng: " + FormatStamp(sh.Applied_Date) + " (" + sh.Applied_Staff_Name + ")" : "");

            int stt = 0;
            ObservableCollection<StocktakeLineItem> items = new ObservableCollection<StocktakeLineItem>();
            foreach (StocktakeLineDto line in detail.Lines)
            {
                // Items are first numbered in full order. Renumber below then overwrites Stt with
                // the order of the filtered view.
                StocktakeLineItem item = new StocktakeLineItem(line, ++stt, Is_Editable);
                // Any edit on a line marks the sheet dirty and recounts the summary at once.
                item.Changed += () => { _dirty = true; UpdateSummary(); };
                items.Add(item);
            }
            // Cleared after the items are built, because lines freshly loaded from the service
            // hold nothing unsaved.
            _dirty = false;
            List_Lines = items;

            // A new collection gets its own default view, so the filter must be attached again
            // after every rebuild.
            ICollectionView view = CollectionViewSource.GetDefaultView(items);
            view.Filter = LineFilter;
            Lines_View = view;
            Renumber();
            UpdateSummary();
        }

        /// <summary>
        /// A line must contain the search text, compared as an ordinal substring after
        /// StockMath.Normalize is applied to both sides. With Only_Active on, an uncounted line is
        /// hidden when System, Bought, Sold, Beginning and Other are all within Eps of zero. A line
        /// with any entered count, even 0, always passes that test.
        /// </summary>
        private bool LineFilter(object o)
        {
            StocktakeLineItem item = o as StocktakeLineItem;
            if (item == null) return false;
            if (!string.IsNullOrWhiteSpace(Search_Text) &&
                StockMath.Normalize(item.Item_Name).IndexOf(StockMath.Normalize(Search_Text), StringComparison.Ordinal) < 0)
                return false;
            if (Only_Active && item.Actual == null)
            {
                StocktakeLineDto l = item.Line;
                bool active = Math.Abs(l.System) > Eps || Math.Abs(l.Bought) > Eps || Math.Abs(l.Sold) > Eps
                              || Math.Abs(l.Beginning) > Eps || Math.Abs(l.Other) > Eps;
                if (!active) return false;
            }
            return true;
        }

        /// <summary>
        /// Renumbering follows every refresh so Stt always runs 1..n over the rows currently
        /// visible.
        /// </summary>
        private void RefreshView()
        {
            if (Lines_View != null) Lines_View.Refresh();
            Renumber();
        }

        /// <summary>
        /// Only visible items are renumbered. Hidden items keep whatever Stt they last had.
        /// </summary>
        private void Renumber()
        {
            if (Lines_View == null) return;
            int stt = 0;
            foreach (StocktakeLineItem item in Lines_View.OfType<StocktakeLineItem>())
                item.Stt = ++stt;
        }

        /// <summary>
        /// Counts are taken over all lines, not the filtered view, so hiding rows does not change
        /// the summary.
        /// </summary>
        private void UpdateSummary()
        {
            int counted = List_Lines.Count(x => x.Actual != null);
            int shortn = List_Lines.Count(x => x.Status_Key == "Short");
            int over = List_Lines.Count(x => x.Status_Key == "Over");
            int equal = List_Lines.Count(x => x.Status_Key == "Equal");
            Summary_Text = List_Lines.Count + " mặt hàng  •  đã đếm " + counted + "  •  Thiếu " + shortn + "  •  Thừa " + over + "  •  Đúng " + equal;
        }

        // ================= Nhập liệu & lưu =================

        /// <summary>true nếu trên phiếu đang có giá trị chưa lưu (cờ _dirty).</summary>
        private bool HasUnsavedValues()
        {
            return _dirty;
        }

        /// <summary>
        /// Stops at the first invalid line. When that line's Item_Type is 1, the message adds that
        /// a whole number is required.
        /// </summary>
        private bool CheckInputs()
        {
            StocktakeLineItem invalid = List_Lines.FirstOrDefault(x => !x.Is_Valid_Actual);
            if (invalid != null)
            {
                MessageBox.Show("SL thực tế của \"" + invalid.Item_Name + "\" không hợp lệ" + (invalid.Line.Item_Type == 1 ? " (sản phẩm phải nhập số nguyên)." : "."), "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends every line, counted or not, through each item's ToInput.
        /// </summary>
        private StocktakeRequest BuildSaveRequest()
        {
            return new StocktakeRequest
            {
                Id = Current_Sheet.Id,
                Lines = List_Lines.Select(x => x.ToInput()).ToList()
            };
        }

        /// <summary>
        /// Validation runs before any database work. _dirty is cleared only on success.
        /// Back_To_History passes notify false to skip the success message.
        /// </summary>
        private bool DoSave(bool notify)
        {
            if (!CheckInputs()) return false;
            bool ok = Run(db =>
            {
                StocktakeService.Save(db, BuildSaveRequest());
            });
            if (ok) _dirty = false;
            if (ok && notify)
                MessageBox.Show("Đã lưu nháp phiếu " + Current_Sheet.Sheet_Code + ".", "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Information);
            return ok;
        }

        // ================= Cập nhật phát sinh =================

        private void DoRefresh()
        {
            // The entered counts are checked before asking, so the confirmation never appears over
            // invalid input.
            if (!CheckInputs()) return;
            MessageBoxResult confirm = MessageBox.Show(
                "Cập nhật phát sinh sẽ tính lại SL Mua, SL Bán và SL Hiện Tại Theo Máy đến thời điểm này. Số đếm thực tế bạn đã nhập được giữ nguyên.\n\nMặt hàng đã đếm mà có Mua / Bán phát sinh sau lúc đếm sẽ được báo ở cột \"Phát sinh\"; sau đó bạn có thể bấm \"Tự Động Điều Chỉnh Phát Sinh\" để cộng / trừ phần đó vào SL thực tế.\n\nTiếp tục?",
                "Cập Nhật Phát Sinh", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            StocktakeSheetDetailDto result = null;
            // Save and refresh share one context. The recomputation therefore sees the counts just
            // typed, and if either step throws, nothing is redisplayed.
            if (!Run(db =>
            {
                StocktakeService.Save(db, BuildSaveRequest());
                result = StocktakeService.Refresh(db, Current_Sheet.Id, false);
            }))
                return;

            ShowDetail(result);
            // ShowDetail leaves Can_Auto_Adjust untouched, so it is set here from the refresh
            // result. For example, a Pending_Count of 3 enables the auto-adjust command.
            Can_Auto_Adjust = result.Pending_Count > 0;
            MessageBox.Show(result.Moved_Count == 0 ? "Không có mặt hàng nào phát sinh thêm từ lần trước."
                            : "Có " + result.Moved_Count + " mặt hàng phát sinh (cột \"Phát sinh\")."
                              + (result.Pending_Count > 0 ? "\n" + result.Pending_Count + " mặt hàng đã đếm có Mua / Bán phát sinh sau lúc đếm: bấm \"Tự Động Điều Chỉnh Phát Sinh\" để cập nhật SL thực tế, hoặc đếm lại thủ công." : ""),
                "Cập Nhật Phát Sinh", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================= Tự động điều chỉnh phát sinh =================

        private void DoAutoAdjust()
        {
            if (!CheckInputs()) return;
            MessageBoxResult confirm = MessageBox.Show(
                "Với các mặt hàng đã đếm có Mua / Bán phát sinh sau lúc đếm:\n\n"
                + "SL thực tế mới = SL thực tế lúc đếm + SL mua phát sinh − SL bán phát sinh.\n\n"
                + "Ghi chú của từng mặt hàng sẽ ghi lại SL đếm ban đầu, phát sinh và SL sau điều chỉnh. Tiếp tục?",
                "Tự Động Điều Chỉnh Phát Sinh", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            StocktakeSheetDetailDto result = null;
            // Same save-then-refresh sequence as DoRefresh, but with true, which asks the service
            // to apply the pending purchase and sale adjustments to the counts.
            if (!Run(db =>
            {
                StocktakeService.Save(db, BuildSaveRequest());
                result = StocktakeService.Refresh(db, Current_Sheet.Id, true);
            }))
                return;

            ShowDetail(result);
            // Cleared after adjusting so the same pending movement cannot be applied twice from
            // this screen.
            Can_Auto_Adjust = false;
            MessageBox.Show(result.Auto_Adjusted_Count == 0 ? "Không có mặt hàng nào cần điều chỉnh."
                            : "Đã tự điều chỉnh SL thực tế của " + result.Auto_Adjusted_Count + " mặt hàng (xem cột Ghi Chú và cột Phát sinh).",
                "Tự Động Điều Chỉnh Phát Sinh", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================= Áp dụng phiếu =================

        private void DoApply()
        {
            // Inputs are validated before the role check. Only role 1 may apply, which is stricter
            // than creating.
            if (!CheckInputs()) return;
            Staff staff = CurrentStaff();
            if (staff.Role != 1)
            {
                MessageBox.Show("Chỉ Giám Đốc mới được áp dụng điều chỉnh kho.", "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Applying is refused when no line has a count. Uncounted lines are reported as
            // keeping their stock.
            int counted = List_Lines.Count(x => x.Actual != null);
            if (counted == 0)
            {
                MessageBox.Show("Chưa nhập SL thực tế cho mặt hàng nào.", "Thông Báo !", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            int shortn = List_Lines.Count(x => x.Status_Key == "Short");
            int over = List_Lines.Count(x => x.Status_Key == "Over");
            MessageBoxResult confirm = MessageBox.Show(
                "⚠️ ÁP DỤNG ĐIỀU CHỈNH KHO?\n\n"
                + "• Số mặt hàng đã đếm: " + counted + "\n"
                + "• Thiếu: " + shortn + "   • Thừa: " + over + "\n\n"
                + "Số lượng hiện tại của các mặt hàng này sẽ được điều chỉnh theo SL thực tế và KHÔNG THỂ HOÀN TÁC. Phiếu sẽ bị khóa sau khi áp dụng.\n\n"
                + "Mặt hàng chưa đếm giữ nguyên số kho.\nBạn có muốn tiếp tục?",
                "Xác Nhận Áp Dụng", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            StocktakeApplyDto result = null;
            // The first Apply call is made without Confirm after saving the counts. The service
            // can answer with Need_Confirm and a message instead of a finished result.
            if (!Run(db =>
            {
                StocktakeService.Save(db, BuildSaveRequest());
                result = StocktakeService.Apply(db, new StocktakeRequest { Id = Current_Sheet.Id }, staff.Name, true);
            }))
                return;

            if (result.Need_Confirm)
            {
                if (MessageBox.Show(result.Confirm_Message, "Xác Nhận Áp Dụng", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // The confirmed retry sends Confirm = true and does not save again, because the
                // counts were already saved in the first Run.
                if (!Run(db =>
                {
                    result = StocktakeService.Apply(db, new StocktakeRequest { Id = Current_Sheet.Id, Confirm = true }, staff.Name, true);
                }))
                    return;
            }

            // The totals come from the sheet returned by the last Apply call.
            MessageBox.Show("✅ Đã áp dụng điều chỉnh kho phiếu " + Current_Sheet.Sheet_Code + ".\nThiếu " + result.Sheet.Total_Short + " • Thừa " + result.Sheet.Total_Over + " mặt hàng.",
                "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloads the sheet so Is_Editable, the title and the period text follow the status
            // the service now reports.
            OpenSheet(Current_Sheet.Id, false);
        }

        private void DoCancel()
        {
            if (MessageBox.Show("Hủy phiếu nháp " + Current_Sheet.Sheet_Code + "? Số đã nhập sẽ không còn dùng được. Kho không bị thay đổi.",
                    "Thông Báo !", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The view returns to history only when the cancel succeeds. On failure the sheet
            // stays open.
            if (Run(db =>
            {
                StocktakeService.Cancel(db, Current_Sheet.Id);
            }))
            {
                Is_Sheet_View = false;
                LoadHistory();
            }
        }
    }
}
