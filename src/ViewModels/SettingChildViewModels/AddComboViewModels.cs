/*
 * Manages discount events stored as Event_Discounts rows with Event_Type 11. Load_Events sets the
 * date and time pickers to today at midnight and lists the active events, those with Event_Active
 * null, newest Create_Date first. Choosing an event copies its dates, name and values into the
 * form. Add, Edit and Delete then work on the shared DataProvider context and call SaveChanges.
 * Each stored start and end combines a date picker's date with a time picker's time of day. Delete
 * keeps the row but sets Event_Active to 1, which keeps it out of the next load.
 */
using Lorrovan.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    internal class AddComboViewModels : BaseViewModels
    {
        #region " Private Fields "

        private string _Event_Name;

        private int? _Discount_Game;

        /// <summary>
        /// Stored in Event_Discounts.Discount_Product, both when saving and when reading an event
        /// back.
        /// </summary>
        private int? _Total_Minutes_Free;

        private DateTime _Start_Date;

        private DateTime _End_Date;

        private DateTime _Start_Time;

        private DateTime _End_Time;

        private ObservableCollection<Event_Discounts> _List_Event_Discounts;

        private Event_Discounts _Selected_Event_Discount_Item;

        #endregion

        #region " Public Fields "

        public ICommand WindowLoaded { get; set; }

        public ICommand Add_Combo_Command { get; set; }

        public ICommand Edit_Combo_Command { get; set; }

        public ICommand Delete_Combo_Command { get; set; }

        public ICommand Add_Detail_Event { get; set; }

        public int? Discount_Game
        {
            get { return _Discount_Game; }
            set
            {
                _Discount_Game = value;
                OnPropertyChanged("Discount_Game");
            }
        }

        public int? Total_Minutes_Free
        {
            get { return _Total_Minutes_Free; }
            set
            {
                _Total_Minutes_Free = value;
                OnPropertyChanged("Total_Minutes_Free");
            }
        }

        public string Event_Name
        {
            get { return _Event_Name; }
            set
            {
                _Event_Name = value;
                OnPropertyChanged("Event_Name");
            }
        }

        /// <summary>
        /// Passes each whole stored start and end to both the date picker and the time picker;
        /// later only .Date of the date picker and .TimeOfDay of the time picker are read. A null
        /// Start_Date or End_Date makes the cast throw. The message is then shown, and the fields
        /// after that point keep their old values.
        /// </summary>
        public Event_Discounts Selected_Event_DisCount_Item
        {
            get { return _Selected_Event_Discount_Item; }
            set
            {
                _Selected_Event_Discount_Item = value;
                OnPropertyChanged("Selected_Event_DisCount_Item");

                if (Selected_Event_DisCount_Item != null)
                {
                    try
                    {
                        Start_Date = (DateTime)Selected_Event_DisCount_Item.Start_Date;
                        End_Date = (DateTime)Selected_Event_DisCount_Item.End_Date;
                        Start_Time = (DateTime)Selected_Event_DisCount_Item.Start_Date;
                        End_Time = (DateTime)Selected_Event_DisCount_Item.End_Date;

                        Event_Name = Selected_Event_DisCount_Item.Event_Name;
                        Discount_Game = Selected_Event_DisCount_Item.Discount_Game;
                        Total_Minutes_Free = Selected_Event_DisCount_Item.Discount_Product;
                    }
                    catch(Exception Exp)
                    {
                        MessageBox.Show(Exp.Message);
                    }
                }
            }
        }

        public ObservableCollection<Event_Discounts> List_Event_Discounts
        {
            get { return _List_Event_Discounts; }
            set
            {
                _List_Event_Discounts = value;
                OnPropertyChanged("List_Event_Discounts");
            }
        }

        public DateTime Start_Date
        {
            get { return _Start_Date; }
            set
            {
                _Start_Date = value;
                OnPropertyChanged("Start_Date");
            }
        }

        public DateTime End_Date
        {
            get { return _End_Date; }
            set
            {
                _End_Date = value;
                OnPropertyChanged("End_Date");
            }
        }

        public DateTime Start_Time
        {
            get { return _Start_Time; }
            set
            {
                _Start_Time = value;
                OnPropertyChanged("Start_Time");
            }
        }

        public DateTime End_Time
        {
            get { return _End_Time; }
            set
            {
                _End_Time = value;
                OnPropertyChanged("End_Time");
            }
        }

        #endregion

        public AddComboViewModels() // Constructor.
        {
            // Load Window
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, Load_Events);

            // Needs an event as the command parameter. Opens the detail window modally, handing
            // that event to its view model, and ShowDialog returns only after the window closes.
            Add_Detail_Event = new RelayCommand<Event_Discounts>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                AddDetailComboWindow window = new AddDetailComboWindow();
                AddDetailComboViewModels ViewModels = window.DataContext as AddDetailComboViewModels;
                ViewModels.Current_Events = p;
                window.ShowDialog();
                window.Activate();
            });

            // Enabled when the name and both numbers are present; zero counts as present. The row
            // is saved with Event_Type 11, matching the Load_Events filter. It is then appended to
            // the shown list without a reload, so it sits at the end instead of in Create_Date
            // order until the next load.
            Add_Combo_Command = new RelayCommand<object>((p) =>
            {
                if (String.IsNullOrEmpty(Event_Name) || Discount_Game == null || Total_Minutes_Free == null) { return false; }
                return true;
            }, (p) =>
            {
                try
                {
                    // Example: a day chosen in Start_Date and 14:30 chosen in Start_Time store
                    // that day at 14:30; the date part of the time picker is ignored.
                    var events = new Event_Discounts { Event_Name = Event_Name, Start_Date = Start_Date.Date + Start_Time.TimeOfDay, End_Date = End_Date.Date + End_Time.TimeOfDay, Event_Type = 11, Discount_Game = Discount_Game, Discount_Product = Total_Minutes_Free, Create_Date = PreciseClockService.Instance.CurrentTime.DateTime };
                    DataProvider.Ins.Data.Event_Discounts.Add(events);
                    DataProvider.Ins.Data.SaveChanges();
                    List_Event_Discounts.Add(events);
                }
                catch (Exception)
                {
                    // Every exception, whatever its cause, shows this one fixed message without
                    // the exception text.
                    MessageBox.Show("Giá Trị % Giảm Giá và Số Phút Miễn Phí Phải Là Số Nguyên Dương ");
                }

            });

            // Finds the event in List_Event_Discounts by Id and writes the form back onto it.
            // Create_Date is overwritten with the current time, so the edited event comes first in
            // the next load's newest-first order. SaveChanges persists the edit because the list
            // holds entities from this context.
            Edit_Combo_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Event_DisCount_Item == null) { return false; }
                return true;
            }, (p) =>
            {
                var events = List_Event_Discounts.Where(c => c.Id == Selected_Event_DisCount_Item.Id).FirstOrDefault<Event_Discounts>();
                events.Event_Name = Event_Name;
                events.Start_Date = Start_Date.Date + Start_Time.TimeOfDay;
                events.End_Date = End_Date.Date + End_Time.TimeOfDay;
                events.Discount_Game = Discount_Game;
                events.Discount_Product = Total_Minutes_Free;
                events.Create_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                DataProvider.Ins.Data.SaveChanges();

            });

            // Removes the event from the shown list and sets Event_Active to 1 before saving. The
            // row stays in the table, but Load_Events skips it from then on.
            Delete_Combo_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Event_DisCount_Item == null) { return false; }
                return true;
            }, (p) =>
            {
                var events2 = List_Event_Discounts.Where(c => c.Id == Selected_Event_DisCount_Item.Id).FirstOrDefault<Event_Discounts>();

                List_Event_Discounts.Remove(events2);
                events2.Event_Active = 1;
                DataProvider.Ins.Data.SaveChanges();

            });


        }

        /// <summary>
        /// Turning the current time into a short date string and parsing it back through the
        /// current culture keeps only today's date at midnight. currDate.TimeOfDay is then zero, so
        /// Start_Time and End_Time also start at midnight.
        /// </summary>
        private void Load_Events(object p)
        {
            var cultureinfo = System.Globalization.CultureInfo.CurrentCulture;
            var currDate = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), cultureinfo.DateTimeFormat);
            Start_Date = currDate;
            End_Date = currDate;
            Start_Time = currDate + currDate.TimeOfDay;
            End_Time = currDate + currDate.TimeOfDay;
            List_Event_Discounts = new ObservableCollection<Event_Discounts>(DataProvider.Ins.Data.Event_Discounts.Where(c => c.Event_Type == 11 && c.Event_Active == null).OrderByDescending(c => c.Create_Date));
        }
    }
}
