/*
 * Edits time-window price rows (Table_Detail_Prices) for table types. WindowLoaded loads the table
 * types, adds an extra entry with Id 0, loads the price rows and fills in each row's type name.
 * Selecting a row copies its times, price, days and type into the form. The Add, Edit and Delete
 * commands change the database context, call SaveChanges, copy the change into the bound
 * collection and then clear the form through ResetAfterInput. The seven DayItem checkboxes are
 * stored in Apply_Days as an ascending, comma-separated list of day numbers. The
 * _isUpdatingFromAllCheck flag and direct writes to _isAllChecked stop the "all days" box and the
 * single-day boxes from re-triggering each other.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class AddUpDownPriceViewModels : BaseViewModels
    {
        private int _Price;
        public int Price
        {
            get => _Price;
            set
            {
                _Price = value;
                OnPropertyChanged("Price");
            }
        }

        private DateTime _Start_Time;
        public DateTime Start_Time
        {
            get => _Start_Time;
            set
            {
                _Start_Time = value;

                OnPropertyChanged("Start_Time");
            }
        }
        private DateTime _End_Time;
        public DateTime End_Time
        {
            get => _End_Time;
            set
            {
                _End_Time = value;

                OnPropertyChanged("End_Time");
            }
        }
        private ObservableCollection<Table_Detail_Prices> _List_Detail_Table_Price;
        public ObservableCollection<Table_Detail_Prices> List_Detail_Table_Price
        {
            get => _List_Detail_Table_Price;
            set
            {
                _List_Detail_Table_Price = value;
                OnPropertyChanged("List_Detail_Table_Price");
            }
        }

        private ObservableCollection<TableType> _List_Table_Type;
        public ObservableCollection<TableType> List_Table_Type
        {
            get => _List_Table_Type;
            set
            {
                _List_Table_Type = value;
                OnPropertyChanged("List_Table_Type");
            }
        }
        private TableType _Selected_Table_Type;
        public TableType Selected_Table_Type
        {
            get => _Selected_Table_Type;
            set
            {
                _Selected_Table_Type = value;
                OnPropertyChanged("Selected_Table_Type");
            }
        }


        private Table_Detail_Prices _Selected_Table_Price_Item;
        /// <summary>
        /// Setting a row fills the form from it, and setting null leaves the form fields unchanged.
        /// ResetAfterInput therefore clears those fields itself. The type is matched on Id_Table
        /// within List_Table_Type. A row whose Id_Table is 0 matches the extra entry added at
        /// window load. A row with no match sets Selected_Table_Type to null, which keeps Add and
        /// Edit disabled until a type is picked.
        /// </summary>
        public Table_Detail_Prices Selected_Table_Price_Item
        {

            get => _Selected_Table_Price_Item;
            set
            {
                _Selected_Table_Price_Item = value;

                OnPropertyChanged("Selected_Table_Price_Item");

                if (_Selected_Table_Price_Item != null)
                {
                    try
                    {
                        Start_Time = Selected_Table_Price_Item.Start_Time;
                        End_Time = Selected_Table_Price_Item.End_Time;
                        Price = Selected_Table_Price_Item.Price;

                        // ✅ Load days checkbox từ database
                        LoadCheckedDaysFromDatabase(Selected_Table_Price_Item.Apply_Days);

                        // Tìm và set Selected_Table_Type
                        Selected_Table_Type = List_Table_Type?.FirstOrDefault(c => c.Id == Selected_Table_Price_Item.Id_Table);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Lỗi tải dữ liệu: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }


        public ICommand Edit_Table_Price { get; set; }
        public ICommand Add_Table_Price { get; set; }
        public ICommand Delete_Table_Price { get; set; }
        public ICommand WindowLoaded { get; set; }

        public ObservableCollection<DayItem> _Days;
        /// <summary>
        /// Built once in the constructor with seven items, each of which is subscribed to
        /// Day_PropertyChanged; replacing the collection later would not subscribe the new items.
        /// </summary>
        public ObservableCollection<DayItem> Days
        {
            get => _Days;
            set
            {
                _Days = value;
                OnPropertyChanged("Days");
            }
        }

        private bool _isAllChecked;
        /// <summary>
        /// The setter acts only on a real change and then pushes the new value to every day.
        /// Writing to the field directly, as the load and uncheck paths do, skips that push.
        /// </summary>
        public bool IsAllChecked
        {
            get => _isAllChecked;
            set
            {
                if (_isAllChecked != value)
                {
                    _isAllChecked = value;
                    OnPropertyChanged("IsAllChecked");
                    UpdateAllDays(value);
                }
            }
        }

        /// <summary>
        /// The flag is required while checking every day. If all days start unchecked and value is
        /// true, _isAllChecked is already true after the first day is ticked, while six days are
        /// still unchecked. Without the flag, Day_PropertyChanged would then clear _isAllChecked in
        /// the middle of the loop.
        /// </summary>
        private void UpdateAllDays(bool value)
        {
            _isUpdatingFromAllCheck = true;
            foreach (var day in Days)
                day.IsChecked = value;
            _isUpdatingFromAllCheck = false;
        }

        /// <summary>
        /// Used by the CanExecute of both Add and Edit, so neither command can run until at least
        /// one day is ticked.
        /// </summary>
        private bool IsNoDayChecked()
        {
            return !Days.Any(d => d.IsChecked);
        }

        /// <summary>
        /// This handler only ever turns the "all" box off. Ticking the last unticked day by hand
        /// leaves IsAllChecked false, even though every day is then checked.
        /// </summary>
        private void Day_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DayItem.IsChecked))
            {
                // ✅ Nếu đang cập nhật từ IsAllChecked thì bỏ qua
                if (_isUpdatingFromAllCheck)
                    return;

                // Nếu IsAllChecked đang là true mà có ngày bị bỏ chọn
                if (_isAllChecked && !Days.All(d => d.IsChecked))
                {
                    // Bỏ tick IsAllChecked (gỡ chọn)
                    _isAllChecked = false; // set trực tiếp để tránh trigger lại event UpdateAllDays
                    // Raises the notification by hand so the bound checkbox refreshes without
                    // going through the setter.
                    OnPropertyChanged(nameof(IsAllChecked));
                }
            }
        }

        // ✅ Lấy danh sách ngày được chọn (dạng string)
        public string GetSelectedDaysString()
        {
            // Example: with the days numbered 2, 4 and 8 ticked, the result is "2,4,8". With
            // nothing ticked the result is an empty string, but the commands block that case.
            var selectedDays = Days
                .Where(d => d.IsChecked)
                .Select(d => d.DayNumber)
                .OrderBy(n => n)
                .ToList();

            return string.Join(",", selectedDays);
        }



        // ✅ Load danh sách ngày từ database và check vào
        public void LoadCheckedDaysFromDatabase(string savedDaysString)
        {
            // Example: "2, 4,8" trims to the list [2,4,8] and ticks those three days. A null or
            // blank value unticks every day. One entry that does not parse, as in "2,x", makes the
            // whole list empty, so every day is unticked. Numbers with no matching DayItem are
            // ignored.
            List<int> checkedDayNumbers;

            if (string.IsNullOrWhiteSpace(savedDaysString))
            {
                checkedDayNumbers = new List<int>();
            }
            else
            {
                try
                {
                    checkedDayNumbers = savedDaysString
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.Parse(s.Trim()))
                        .ToList();
                }
                catch (Exception)
                {
                    checkedDayNumbers = new List<int>();
                }
            }

            // Suppresses Day_PropertyChanged while the days are rewritten one by one; the "all"
            // box is set once afterwards from the final state.
            _isUpdatingFromAllCheck = true;

            foreach (var day in Days)
            {
                day.IsChecked = checkedDayNumbers.Contains(day.DayNumber);
            }

            _isUpdatingFromAllCheck = false;

            // Set on the field directly so UpdateAllDays does not overwrite the days just loaded.
            _isAllChecked = Days.All(d => d.IsChecked);
            // Example: if all seven numbers were saved, the "all" box shows ticked; if any day is
            // missing, it shows unticked.
            OnPropertyChanged(nameof(IsAllChecked));
        }

        /// <summary>
        /// Clears the selection before the days. The selection setter does nothing on null, so the
        /// form values are reset explicitly here. If IsAllChecked was true, the final assignment
        /// goes through the setter and unticks all days again, which changes nothing. If it was
        /// already false, the assignment does nothing.
        /// </summary>
        public void ResetAfterInput()
        {
            Start_Time = DateTime.Today;
            End_Time = DateTime.Today;
            Selected_Table_Price_Item = null;
            Selected_Table_Type = null;
            Price = 0;

            _isUpdatingFromAllCheck = true;

            foreach (var day in Days)
            {
                day.IsChecked = false;
            }

            _isUpdatingFromAllCheck = false;

            IsAllChecked = false;
        }

        private CultureInfo Current_Culture = CultureInfo.CurrentCulture;
        /// <summary>
        /// Shared by UpdateAllDays, LoadCheckedDaysFromDatabase and ResetAfterInput so that bulk
        /// changes to days do not feed back into the "all" box.
        /// </summary>
        private bool _isUpdatingFromAllCheck = false;

        public AddUpDownPriceViewModels()
        {
            // The day numbers run from 2 to 8 in display order, and these numbers are what
            // GetSelectedDaysString writes to Apply_Days.
            Days = new ObservableCollection<DayItem>
            {
                new DayItem("Thứ Hai", 2),
                new DayItem("Thứ Ba", 3),
                new DayItem("Thứ Tư", 4),
                new DayItem("Thứ Năm", 5),
                new DayItem("Thứ Sáu", 6),
                new DayItem("Thứ Bảy",7),
                new DayItem("Chủ Nhật",8)
            };
            foreach (var day in Days)
            {
                day.PropertyChanged += Day_PropertyChanged;
            }

            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {

                try
                {
                    List_Table_Type = new ObservableCollection<TableType>(DataProvider.Ins.Data.TableTypes);
                    // This entry is added only to the bound list and never to the context, so it
                    // is not saved as a type. Choosing it stores Id_Table 0 on a price row.
                    TableType a = new TableType
                    {
                        Id = 0,
                        Vn_Table_Name = "Tất Cả",
                        Kr_Table_Name = "Tất Cả",
                        Active = 0
                    };

                    List_Table_Type.Add(a);
                    // This must run before Add, Edit or Delete, because those commands add to or
                    // search this collection.
                    List_Detail_Table_Price = new ObservableCollection<Table_Detail_Prices>(DataProvider.Ins.Data.Table_Detail_Prices);
                    foreach (var Item in List_Detail_Table_Price)
                    {
                        // The name comes from the context's TableTypes, not from List_Table_Type.
                        // A saved row with Id_Table 0 therefore shows "Unknow" on reload unless a
                        // stored type has that Id, even though Add gave it the extra entry's name.
                        var Table = DataProvider.Ins.Data.TableTypes.Where(c => c.Id == Item.Id_Table).SingleOrDefault();
                        if (Table != null)
                        {
                            Item.Table_Type_Name = Table.Vn_Table_Name;
                        }
                        else
                        {
                            Item.Table_Type_Name = "Unknow";
                        }
                    }
                    DateTime now = default(DateTime);
                    now = PreciseClockService.Instance.CurrentTime.DateTime;

                    // Both times start at midnight of the current day as read from
                    // PreciseClockService, so the user chooses the window from a zeroed range.
                    Start_Time = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, 0);
                    End_Time = Start_Time;

                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }


            });


            Add_Table_Price = new RelayCommand<object>((p) =>
            {
                if (Price.ToString() == null || Price.ToString().Trim() == "")
                    return false;
                // Price is an int, so its string form is never empty. The conditions that can
                // disable Add are a missing table type and no ticked day.
                if (Selected_Table_Type == null)
                    return false;

                if (IsNoDayChecked())
                    return false;


                return true;
            }, (p) =>
            {
                try
                {
                    // ✅ Lấy danh sách ngày được chọn
                    string selectedDays = GetSelectedDaysString();

                    var newTable = new Table_Detail_Prices
                    {
                        Start_Time = Start_Time,
                        End_Time = End_Time,
                        Price = Price,
                        Table_Type_Name = Selected_Table_Type.Vn_Table_Name,
                        Id_Table = Selected_Table_Type.Id,
                        Apply_Days = selectedDays
                    };

                    DataProvider.Ins.Data.Table_Detail_Prices.Add(newTable);
                    // The row is saved before it is added to the bound collection. If SaveChanges
                    // throws, the grid stays unchanged, the error box is shown and the form keeps
                    // its values.
                    DataProvider.Ins.Data.SaveChanges();

                    List_Detail_Table_Price.Add(newTable);

                    MessageBox.Show("Thêm khung giờ thành công!", "Thành công", MessageBoxButton.OK,MessageBoxImage.Information);

                   // Runs only after a successful save, which clears the form for the next entry.
                   ResetAfterInput();
                }
                catch (Exception exception)
                {
                    MessageBox.Show($"Lỗi thêm khung giờ: {exception.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });


            Edit_Table_Price = new RelayCommand<object>((p) =>
            {
                if (Selected_Table_Price_Item == null)
                    return false;


                if (Price.ToString() == null || Price.ToString().Trim() == "")
                    return false;

                if (Selected_Table_Type == null)
                    return false;

                if (IsNoDayChecked())
                    return false;

                return true;
            }, (p) =>
            {
                try
                {
                    // ✅ Lấy danh sách ngày được chọn
                    string selectedDays = GetSelectedDaysString();

                    // The row is looked up again in the context by Id. The old price is read
                    // before it is overwritten, so the notification can report both the old and
                    // the new value.
                    var tablePrice = DataProvider.Ins.Data.Table_Detail_Prices
                        .FirstOrDefault(c => c.Id == Selected_Table_Price_Item.Id);

                    if (tablePrice != null)
                    {
                        var oldPrice = tablePrice.Price;
                        tablePrice.Start_Time = Start_Time;
                        tablePrice.End_Time = End_Time;
                        tablePrice.Price = Price;
                        tablePrice.Id_Table = Selected_Table_Type.Id;
                        tablePrice.Table_Type_Name = Selected_Table_Type.Vn_Table_Name;
                        tablePrice.Apply_Days = selectedDays;
                        DataProvider.Ins.Data.SaveChanges();
                        // Raised after SaveChanges, with the type name and the HH:mm window as the
                        // label. It is only reached when the row was found and saved.
                        NotificationEvents.PriceChanged(
                                "Tăng/giảm giá",
                                $"{tablePrice.Table_Type_Name} {tablePrice.Start_Time:HH:mm}-{tablePrice.End_Time:HH:mm}",
                                oldPrice, tablePrice.Price,
                                NotificationEvents.CurrentStaff());
                        // ✅ Cập nhật UI collection
                        var itemInCollection = List_Detail_Table_Price.FirstOrDefault(c => c.Id == Selected_Table_Price_Item.Id);
                        // The bound item is updated field by field so the grid shows the new
                        // values without reloading the collection.
                        if (itemInCollection != null)
                        {
                            itemInCollection.Start_Time = Start_Time;
                            itemInCollection.End_Time = End_Time;
                            itemInCollection.Price = Price;
                            itemInCollection.Id_Table = Selected_Table_Type.Id;
                            itemInCollection.Table_Type_Name = Selected_Table_Type.Vn_Table_Name;
                            itemInCollection.Apply_Days = selectedDays;
                           
                        }

                        MessageBox.Show("Cập nhật khung giờ thành công!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                       
                    }
                    else
                    {
                        MessageBox.Show("Không tìm thấy khung giờ cần sửa!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // Runs whether or not the row was found, so the form is cleared in both cases.
                    // It is skipped when an exception is thrown.
                    ResetAfterInput();
                }
                catch (Exception exception)
                {
                    MessageBox.Show($"Lỗi cập nhật khung giờ: {exception.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            // Only a Yes answer in the confirmation box deletes the row. The row is removed from
            // the context, saved, and then the selected object is removed from the collection by
            // reference.
            Delete_Table_Price = new RelayCommand<object>((p) =>
            {
                if (Selected_Table_Price_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // ✅ Hiển thị thông tin chi tiết trong MessageBox
                    var result = MessageBox.Show(
                        $"Bạn có chắc chắn muốn xóa khung giờ này?\n\n" +
                        $"Giờ: {Selected_Table_Price_Item.Start_Time:HH:mm} - {Selected_Table_Price_Item.End_Time:HH:mm}\n" +
                        $"Giá: {Selected_Table_Price_Item.Price:N0}đ/phút",
                        "Xác nhận xóa",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question
                    );

                    if (result == MessageBoxResult.Yes)
                    {
                        var tablePrice = DataProvider.Ins.Data.Table_Detail_Prices
                            .FirstOrDefault(c => c.Id == Selected_Table_Price_Item.Id);

                        if (tablePrice != null)
                        {
                            DataProvider.Ins.Data.Table_Detail_Prices.Remove(tablePrice);
                            DataProvider.Ins.Data.SaveChanges();

                            // ✅ Xóa khỏi collection
                            List_Detail_Table_Price.Remove(Selected_Table_Price_Item);

                            MessageBox.Show("Xóa khung giờ thành công!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                          // The form is reset only after a successful delete. Answering No or
                          // failing to find the row keeps the current selection.
                          ResetAfterInput();
                        }
                        else
                        {
                            MessageBox.Show("Không tìm thấy khung giờ cần xóa!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show($"Lỗi xóa khung giờ: {exception.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
    }
}
