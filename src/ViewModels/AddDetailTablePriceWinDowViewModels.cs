/*
 * Maintains the time-slot price rows of one table for an editing window. On load it builds the
 * title from a resource string plus Id_Table, sets End_Time to midnight of the current clock date,
 * and loads the rows with that Id_Table from DataProvider.Ins.Data, the context every command here
 * also uses. Selecting a row copies its times and price into the editable fields, and the add,
 * edit and delete commands write those fields back through the same context. Id_Table must be set
 * before WindowLoaded runs, because both the title and the row filter read it.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Lorrovan.ViewModels
{
    class AddDetailTablePriceWinDowViewModels : BaseViewModels
    {
        #region 
        private int _Id_Table;
        private int _Price;
        private DateTime _Start_Time;
        private DateTime _End_Time;
        private Table_Detail_Prices _Selected_Table_Price_Item;
        private string _Add_Detail_Table_Price;

        public string Add_Detail_Table_Price
        {
            get { return _Add_Detail_Table_Price; }
            set { _Add_Detail_Table_Price = value; OnPropertyChanged("Add_Detail_Table_Price"); }
        }

        private ObservableCollection<Table_Detail_Prices> _List_Detail_Table_Price;

        public Table_Detail_Prices Selected_Table_Price_Item
        {
            get => _Selected_Table_Price_Item;
            set
            {
                _Selected_Table_Price_Item = value;
                OnPropertyChanged(nameof(Selected_Table_Price_Item));
                if (Selected_Table_Price_Item != null)
                {
                    // Only the time of day is kept from the stored values and placed on the
                    // current clock date, so a stored value of any date at 18:30 becomes 18:30
                    // today.
                    Start_Time = PreciseClockService.Instance.CurrentTime.DateTime.Date + Selected_Table_Price_Item.Start_Time.TimeOfDay;
                    End_Time = PreciseClockService.Instance.CurrentTime.DateTime.Date + Selected_Table_Price_Item.End_Time.TimeOfDay;
                    // These assignments change only the editable fields; the selected entity
                    // itself is changed only when Edit_Table_Price runs.
                    Price = Selected_Table_Price_Item.Price;
                }
            }
        }
        public int Id_Table { get => _Id_Table; set { _Id_Table = value; OnPropertyChanged("Id_Table"); } }
        public int Price { get => _Price; set { _Price = value; OnPropertyChanged("Price"); } }
        public DateTime Start_Time { get => _Start_Time; set { _Start_Time = value; OnPropertyChanged("Start_Time"); } }
        public DateTime End_Time { get => _End_Time; set { _End_Time = value; OnPropertyChanged("End_Time"); } }
        public ObservableCollection<Table_Detail_Prices> List_Detail_Table_Price { get => _List_Detail_Table_Price; set { _List_Detail_Table_Price = value; OnPropertyChanged("List_Detail_Table_Price"); } }

        public ICommand Add_Table_Price { get; set; }
        public ICommand Edit_Table_Price { get; set; }
        public ICommand Delete_Table_Price { get; set; }
        public ICommand WindowLoaded { get; set; }

        private CultureInfo Current_Culture = CultureInfo.CurrentCulture;
        #endregion
        public AddDetailTablePriceWinDowViewModels()
        {
            WindowLoaded = new RelayCommand<Object>((p) =>
            {
                return true;

            }, (p) =>
            {

                // FindResource throws when the key is not found, and this handler has no try
                // block, so such an exception leaves the command.
                Add_Detail_Table_Price = Application.Current.FindResource("Setting_Table_Detail_Price_Title").ToString() +" "+ Id_Table.ToString();
                DateTime currenttime;
                currenttime = new DateTime();

                currenttime = PreciseClockService.Instance.CurrentTime.DateTime;
                // Only End_Time is reset to midnight of today; Start_Time keeps whatever value it
                // already had.
                DateTime defaultTime = new DateTime(currenttime.Year, currenttime.Month, currenttime.Day, 0, 0, 0, 0);
                End_Time = defaultTime;

                // The filter reads Id_Table at load time, so a later change to Id_Table does not
                // reload the list.
                List_Detail_Table_Price = new ObservableCollection<Table_Detail_Prices>(DataProvider.Ins.Data.Table_Detail_Prices.Where(c => c.Id_Table == Id_Table));

            });


            Add_Table_Price = new RelayCommand<Object>((p) =>
            {
                return true;

            }, (p) =>
            {
                try
                {
                    Table_Detail_Prices newTablePrice = new Table_Detail_Prices()
                    {
                        Id_Table = Id_Table,                      
                        Start_Time = Start_Time,
                        End_Time = End_Time,                        
                        Price = (int)Price,                      
                    };
                    // The entity is added to the context and saved before it goes into the list,
                    // so a failed save never shows a row that was not stored. The pending Add is
                    // taken back out of the shared context after a failure.
                    DataProvider.Ins.Data.Table_Detail_Prices.Add(newTablePrice);
                    try
                    {
                        DataProvider.Ins.Data.SaveChanges();
                    }
                    catch
                    {
                        DataProvider.Ins.Data.Table_Detail_Prices.Remove(newTablePrice);
                        throw;
                    }
                    List_Detail_Table_Price.Add(newTablePrice);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            Edit_Table_Price = new RelayCommand<Object>((p) =>
            {
                if (Selected_Table_Price_Item == null)
                    return false;
                return true;

            }, (p) =>
            {
                try
                {
                    // SingleOrDefault throws when more than one row has the same Id, and that
                    // exception ends in the message box below.
                    var detail_Table = DataProvider.Ins.Data.Table_Detail_Prices.Where(c => c.Id == Selected_Table_Price_Item.Id).SingleOrDefault();
                    if (detail_Table != null)
                    {
                        // The old price is captured before the entity is overwritten, so the
                        // notification can report both the old and the new value.
                        long oldPrice = detail_Table.Price;
                        detail_Table.Start_Time = Start_Time;
                        detail_Table.End_Time = End_Time;
                        detail_Table.Price = (int)Price;
                        DataProvider.Ins.Data.SaveChanges();

                        // The notification is sent only after SaveChanges succeeds, and on every
                        // successful edit, even when only the times changed and oldPrice equals
                        // the new price.
                        NotificationEvents.PriceChanged(
                            "Giá khung giờ",
                            $"{detail_Table.Table_Type_Name} {detail_Table.Start_Time:HH:mm}-{detail_Table.End_Time:HH:mm}",
                            oldPrice,
                            detail_Table.Price,
                            NotificationEvents.CurrentStaff());
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            Delete_Table_Price = new RelayCommand<Object>((p) =>
            {
                if (Selected_Table_Price_Item == null)
                    return false;
                return true;

            }, (p) =>
            {
                try
                {
                    var detail_Table = DataProvider.Ins.Data.Table_Detail_Prices.Where(c => c.Id == Selected_Table_Price_Item.Id).SingleOrDefault();

                    if (detail_Table != null)
                    {
                        // The row leaves the visible list only after the delete is saved, so a
                        // failed save keeps it on screen.
                        DataProvider.Ins.Data.Table_Detail_Prices.Remove(detail_Table);
                        DataProvider.Ins.Data.SaveChanges();
                        List_Detail_Table_Price.Remove(Selected_Table_Price_Item);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });
        }
    }
}
