/*
 * Backs a window that lists discount events from the database and lets the user create, edit and
 * soft-delete them. WindowLoaded must run first, because it fills the menu categories, today's
 * date defaults, the fixed list of discount types and the active events that the other commands
 * read. Picking an event copies its values into the bound form fields. Add builds a new
 * Event_Discounts from those fields, Update writes them back onto the picked entity, and Delete
 * marks it inactive. Categories come from the ListBox that List_Menu_Category_Selection_Change
 * hands over, and each save command clears the selection and discount fields afterwards.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class AddEventViewModels : BaseViewModels
    {
        #region Khai Báo Thuộc Tính
        private DateTime _Start_Date;

        /// <summary>
        /// Only the date part of Start_Date and End_Date is kept when saving; the time of day comes
        /// from Start_Time and End_Time.
        /// </summary>
        public DateTime Start_Date
        {
            get { return _Start_Date; }
            set { _Start_Date = value; OnPropertyChanged("Start_Date"); }
        }

        private DateTime _End_Date;

        public DateTime End_Date
        {
            get { return _End_Date; }
            set { _End_Date = value; OnPropertyChanged("End_Date"); }
        }

        private DateTime _Start_Time;

        /// <summary>
        /// Only TimeOfDay is read when saving, so the date part of Start_Time and End_Time does not
        /// matter.
        /// </summary>
        public DateTime Start_Time
        {
            get { return _Start_Time; }
            set { _Start_Time = value; OnPropertyChanged("Start_Time"); }
        }

        private DateTime _End_Time;

        public DateTime End_Time
        {
            get { return _End_Time; }
            set { _End_Time = value; OnPropertyChanged("End_Time"); }
        }
        #endregion

        #region Khai Báo Thuộc Tính

        /// <summary>
        /// Checkbox form of Is_Special. Saving stores true as 1 and false as 0, and loading an
        /// event maps only 1 to true.
        /// </summary>
        private bool _Is_Special_Bool;

        public bool Is_Special_Bool
        {
            get { return _Is_Special_Bool; }
            set { _Is_Special_Bool = value; OnPropertyChanged("Is_Special_Bool"); }
        }

        /// <summary>
        /// Null means no value was entered. The save commands copy it unchanged into the entity and
        /// reset it to null afterwards.
        /// </summary>
        private int? _Discount_Game;

        public int? Discount_Game
        {
            get { return _Discount_Game; }
            set { _Discount_Game = value; OnPropertyChanged("Discount_Game"); }
        }

        private int? _Discount_Product;

        public int? Discount_Product
        {
            get { return _Discount_Product; }
            set { _Discount_Product = value; OnPropertyChanged("Discount_Product"); }
        }

        private int? _Is_Special;

        public int? Is_Special
        {
            get { return _Is_Special; }
            set { _Is_Special = value; OnPropertyChanged("Is_Special"); }
        }

        /// <summary>
        /// Filled in WindowLoaded with fixed types. The selected event's Event_Type is matched
        /// against their Id.
        /// </summary>
        private ObservableCollection<Event_Discount_Types> _List_Event_Discount_Types;

        public ObservableCollection<Event_Discount_Types> List_Event_Discount_Types
        {
            get { return _List_Event_Discount_Types; }
            set { _List_Event_Discount_Types = value; OnPropertyChanged("List_Event_Discount_Types"); }
        }

        /// <summary>
        /// Holds only events whose Event_Active is null and whose Event_Type is not 11, newest
        /// Create_Date first. Add and Delete change this collection directly rather than reloading
        /// it.
        /// </summary>
        private ObservableCollection<Event_Discounts> _List_Event_Discounts;

        public ObservableCollection<Event_Discounts> List_Event_Discounts
        {
            get { return _List_Event_Discounts; }
            set { _List_Event_Discounts = value; OnPropertyChanged("List_Event_Discounts"); }
        }

        private Event_Discount_Types _Selected_Event_Discount_Type;

        public Event_Discount_Types Selected_Event_Discount_Type
        {
            get { return _Selected_Event_Discount_Type; }
            set { _Selected_Event_Discount_Type = value; OnPropertyChanged("Selected_Event_Discount_Type"); }
        }

        private Event_Discounts _Selected_Event_Discount_Item;

        public Event_Discounts Selected_Event_DisCount_Item
        {
            get { return _Selected_Event_Discount_Item; }
            set
            {
                _Selected_Event_Discount_Item = value; OnPropertyChanged("Selected_Event_DisCount_Item");
                // Setting null, as the commands do after saving, skips this block, so Event_Name
                // and the four date and time fields keep their last values.
                if (Selected_Event_DisCount_Item != null)
                {
                    try
                    {
                        Event_Name = Selected_Event_DisCount_Item.Event_Name;
                        // Value throws when the stored date is null. The catch shows the message,
                        // and fields set before the throw keep their new values.
                        Start_Date = Selected_Event_DisCount_Item.Start_Date.Value;
                        End_Date = Selected_Event_DisCount_Item.End_Date.Value;
                        // Start_Time and End_Time take the full stored start and end; saving later
                        // uses only their TimeOfDay.
                        Start_Time = Selected_Event_DisCount_Item.Start_Date.Value;
                        End_Time = Selected_Event_DisCount_Item.End_Date.Value;
                        // SingleOrDefault gives null when the stored type Id is not in the list,
                        // which disables Add and Update until a type is picked.
                        Selected_Event_Discount_Type = List_Event_Discount_Types.Where(c => c.Id == Selected_Event_DisCount_Item.Event_Type).SingleOrDefault();
                        Discount_Game = Selected_Event_DisCount_Item.Discount_Game;
                        this.Discount_Product = Selected_Event_DisCount_Item.Discount_Product;
                        Is_Special_Bool = (Selected_Event_DisCount_Item.Is_Special == 1) ? true : false;

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        private string _Event_Name;

        public string Event_Name
        {
            get { return _Event_Name; }
            set { _Event_Name = value; OnPropertyChanged("Event_Name"); }
        }
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Event_Discount_Command { get; set; }
        public ICommand Add_Detail_Event { get; set; }

        public ICommand Update_Event_Discount_Command { get; set; }

        /// <summary>
        /// Set by List_Menu_Category_Selection_Change. Add and Update read its SelectedItems to get
        /// category Ids, and while it is null no category is written.
        /// </summary>
        public ListBox _List_Category_Box;
        public ListBox List_Category_Box { get => _List_Category_Box; set { _List_Category_Box = value; OnPropertyChanged("List_Category_Box"); } }

        private Menu_Categorys _Selected_Menu_Category;

        public Menu_Categorys Selected_Menu_Category
        {
            get { return _Selected_Menu_Category; }
            set { _Selected_Menu_Category = value; OnPropertyChanged("Selected_Menu_Category"); }
        }
        #endregion
        private ObservableCollection<Menu_Categorys> _List_Menu_Category;

        public ObservableCollection<Menu_Categorys> List_Menu_Category
        {
            get { return _List_Menu_Category; }
            set { _List_Menu_Category = value; OnPropertyChanged("List_Menu_Category"); }
        }

        public ICommand List_Menu_Category_Selection_Change { get; set; }
        public ICommand Delete_Event_Discount_Command { get; set; }
        #region Xử Lý Command, Khai Báo Command
        public AddEventViewModels()
        {

            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {



                List_Menu_Category = new ObservableCollection<Menu_Categorys>(DataProvider.Ins.Data.Menu_Categorys);


                var vi = CultureInfo.CurrentCulture;
                // Formatting to a short date string and parsing it back with the same culture
                // drops the time, so Now is today at midnight. For example, a clock reading of
                // 14:05 gives that day at 00:00.
                DateTime Now = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), vi.DateTimeFormat); ;
                Start_Date = Now;
                End_Date = Now;
                // Now.TimeOfDay is zero here, so both times also start at midnight.
                Start_Time = Now + Now.TimeOfDay;
                End_Time = Now + Now.TimeOfDay;
                // These Ids must stay as listed: Add and Update store the Id as Event_Type,
                // Add_Detail_Event checks for 10, and loading an event finds its type by Id. Id 11
                // is absent, and events of that type are filtered out below.
                Event_Discount_Types PT = new Event_Discount_Types() { Id = 1, Name_Type = Application.Current.FindResource("Discount_Percent").ToString() };
                Event_Discount_Types TT = new Event_Discount_Types() { Id = 2, Name_Type = Application.Current.FindResource("Discount_Money").ToString() };
                Event_Discount_Types COMBO = new Event_Discount_Types() { Id = 3, Name_Type = "Combo Khuyến Mãi" };
                Event_Discount_Types TG = new Event_Discount_Types() { Id = 4, Name_Type = "Tăng Giá Theo Khung Giờ" };
                Event_Discount_Types GG = new Event_Discount_Types() { Id = 5, Name_Type = "Giảm Giá Theo Khung Giờ" };
                Event_Discount_Types GG2 = new Event_Discount_Types() { Id = 6, Name_Type = "GG % Theo Khung Giờ K Tính % Đồ" };
                Event_Discount_Types GPHT = new Event_Discount_Types() { Id = 7, Name_Type = "Tăng Giá Theo %" };
                Event_Discount_Types Nuoc = new Event_Discount_Types() { Id = 8, Name_Type = "Tặng 1 nước" };

                Event_Discount_Types DG = new Event_Discount_Types() { Id = 9, Name_Type = "Đồng Giá Theo Danh Mục" };
                Event_Discount_Types COMBO_OLD = new Event_Discount_Types() { Id = 10, Name_Type = "COMBO KM và Chi Tiết" };
                Event_Discount_Types GD = new Event_Discount_Types() { Id = 12, Name_Type = "Giải Đấu" };
                Event_Discount_Types GCD = new Event_Discount_Types() { Id = 13, Name_Type = "Giá Cố Định" };
                List_Event_Discount_Types = new ObservableCollection<Event_Discount_Types>();
                List_Event_Discount_Types.Add(PT);
                List_Event_Discount_Types.Add(TT);
                List_Event_Discount_Types.Add(COMBO);
                List_Event_Discount_Types.Add(TG);
                List_Event_Discount_Types.Add(GG);
                List_Event_Discount_Types.Add(GG2);
                List_Event_Discount_Types.Add(GPHT);
                List_Event_Discount_Types.Add(Nuoc);
                List_Event_Discount_Types.Add(DG);
                List_Event_Discount_Types.Add(COMBO_OLD);
                List_Event_Discount_Types.Add(GD);
                List_Event_Discount_Types.Add(GCD);
                List_Event_Discounts = new ObservableCollection<Event_Discounts>(DataProvider.Ins.Data.Event_Discounts.Where(c => c.Event_Type != 11 && c.Event_Active == null).OrderByDescending(c => c.Create_Date));
            });
            Add_Detail_Event = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // The command parameter is the clicked Button, whose Tag holds the event Id.
                    // The event is read fresh from the database rather than from
                    // List_Event_Discounts.
                    int Id_Event = Convert.ToInt32((p as System.Windows.Controls.Button).Tag);
                    var Event = DataProvider.Ins.Data.Event_Discounts.Where(c => c.Id == Id_Event).SingleOrDefault();
                    if (Event != null)
                    {
                        // Only type 10 accepts details. The dialog's view model gets Id_Event
                        // before ShowDialog, which blocks until the dialog closes.
                        if (Event.Event_Type == 10)
                        {
                            Add_Detail_Events AC = new Add_Detail_Events();
                            AddDetailEventViewModles VM_AC = AC.DataContext as AddDetailEventViewModles;
                            VM_AC.Id_Event = Id_Event;
                            AC.ShowDialog();
                            AC.Activate();
                        }
                        else
                        {
                            MessageBox.Show("Không Đúng Loại Không Thể Thêm Chi Tiết !");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A parameter that is not a Button, or a Tag that is not a number, ends up
                    // here as a message.
                    MessageBox.Show(ex.Message);
                }

            });
            List_Menu_Category_Selection_Change = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;

                return true;
            }, (p) =>
            {
                // Keeps the ListBox itself rather than a copy of its selection, so later saves see
                // whatever is selected at that moment.
                List_Category_Box = p as ListBox;


            });
            Add_Event_Discount_Command = new RelayCommand<object>((p) =>
            {
                // Saving needs a discount type; the other fields may be empty.
                if (Selected_Event_Discount_Type == null)
                    return false;
                return true;
            }, (p) =>
            {
                Is_Special = Is_Special_Bool ? 1 : 0;
                Event_Discounts Event_Discounts = new Event_Discounts();
                // Combines the date part of Start_Date with the time of Start_Time. For example,
                // Start_Date at 00:00 and Start_Time at 18:30 give that day at 18:30.
                Event_Discounts.Start_Date = Start_Date.Date + Start_Time.TimeOfDay;
                Event_Discounts.End_Date = End_Date.Date + End_Time.TimeOfDay;
                Event_Discounts.Discount_Game = Discount_Game;
                Event_Discounts.Discount_Product = this.Discount_Product;
                Event_Discounts.Event_Type = Selected_Event_Discount_Type.Id;
                Event_Discounts.Event_Name = Event_Name;
                Event_Discounts.Is_Special = Is_Special;
                var Event_Update = Event_Discounts;
                List<int> LIST_Id = new List<int>();
                // With no ListBox yet or nothing selected, LIST_Id stays empty, and neither
                // Id_Categorys nor Id_Staff is set.
                if (List_Category_Box != null)
                {
                    foreach (var item in List_Category_Box.SelectedItems)
                    {
                        var Cate = item as Menu_Categorys;
                        LIST_Id.Add(Cate.Id);
                    }
                }
                // Several categories are stored as a comma-separated Id string, for example
                // "3,7,12"; a single one goes into Id_Categorys and also into Id_Staff, which the
                // one-category event reads.
                if (LIST_Id.Count > 1)
                {
                    string Id = string.Join(",", LIST_Id.ToArray());
                    Event_Update.Id_Categorys = Id;
                }
                else if (LIST_Id.Count == 1)
                {
                    Event_Update.Id_Staff = LIST_Id[0];
                    Event_Update.Id_Categorys = LIST_Id[0].ToString();
                }
                // The event is added to the context and saved before it goes into the on-screen
                // list, so if SaveChanges throws, the list is left unchanged.
                DataProvider.Ins.Data.Event_Discounts.Add(Event_Update);
                DataProvider.Ins.Data.SaveChanges();
                List_Event_Discounts.Add(Event_Update);
                // Clearing the selected event skips its setter's copy block, so the name and dates
                // stay in the form for the next entry.
                Selected_Event_Discount_Type = null;
                Selected_Event_DisCount_Item = null;
                Discount_Game = null;
                Discount_Product = null;
                Is_Special_Bool = false;
            });

            Update_Event_Discount_Command = new RelayCommand<object>((p) =>
            {
                // Needs both an event to edit and a type for it.
                if (Selected_Event_Discount_Type == null || Selected_Event_DisCount_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                Is_Special = Is_Special_Bool ? 1 : 0;
                // Finds the entity in the list by Id, changes it in place and then calls
                // SaveChanges; no Add is made because the entity came from the
                // DataProvider.Ins.Data query.
                Event_Discounts Item = List_Event_Discounts.Where(c => c.Id == Selected_Event_DisCount_Item.Id).SingleOrDefault();
                var vi = CultureInfo.CurrentCulture;
                // Round-tripping through the short date string keeps only the date, the same
                // result as .Date in the Add command.
                DateTime Start_Dates = Convert.ToDateTime(Start_Date.ToShortDateString(), vi.DateTimeFormat);
                DateTime End_Dates = Convert.ToDateTime(End_Date.ToShortDateString(), vi.DateTimeFormat);
                Item.Start_Date = Start_Dates + Start_Time.TimeOfDay;
                Item.End_Date = End_Dates + End_Time.TimeOfDay;
                Item.Discount_Game = Discount_Game;
                Item.Discount_Product = this.Discount_Product;
                Item.Event_Name = Event_Name;
                Item.Event_Type = Selected_Event_Discount_Type.Id;
                Item.Is_Special = Is_Special;
                var Event_Update = Item;
                List<int> LIST_Id = new List<int>();
                if (List_Category_Box != null)
                {
                    foreach (var items in List_Category_Box.SelectedItems)
                    {
                        var Cate = items as Menu_Categorys;
                        LIST_Id.Add(Cate.Id);
                    }
                }
                // When no categories are selected, the stored Id_Categorys and Id_Staff stay as
                // they were.
                if (LIST_Id.Count > 1)
                {
                    string Id = string.Join(",", LIST_Id.ToArray());
                    Event_Update.Id_Categorys = Id;
                }
                else if (LIST_Id.Count == 1)
                {
                    Event_Update.Id_Staff = LIST_Id[0];
                    Event_Update.Id_Categorys = LIST_Id[0].ToString();
                }
                DataProvider.Ins.Data.SaveChanges();
                Selected_Event_Discount_Type = null;
                Selected_Event_DisCount_Item = null;
                Discount_Game = null;
                Discount_Product = null;
                Is_Special_Bool = false;

            });
            Delete_Event_Discount_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Event_DisCount_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                // Soft delete: Event_Active = 1 keeps the row, but the WindowLoaded query takes
                // only events with a null Event_Active, so it no longer loads this one.
                Event_Discounts Item = List_Event_Discounts.Where(c => c.Id == Selected_Event_DisCount_Item.Id).SingleOrDefault();
                Item.Event_Active = 1;
                DataProvider.Ins.Data.SaveChanges();
                // Removes the selected object from the list, then resets the form fields the same
                // way as after a save.
                List_Event_Discounts.Remove(Selected_Event_DisCount_Item);
                Selected_Event_Discount_Type = null;
                Selected_Event_DisCount_Item = null;
                Discount_Game = null;
                Discount_Product = null;
                Is_Special_Bool = false;
            });
        }
        #endregion
    }
}
