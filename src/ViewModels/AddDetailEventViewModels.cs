/*
 * Backs a window that lists and edits the combo detail entries of one discount event. Id_Event
 * must be set before WindowLoaded runs; the load then builds numbered display rows, turning each
 * entry's comma-separated category ids into category names, and fills the category list. A ListBox
 * handed in through the selection-change command supplies the chosen categories. Selecting a row
 * copies its free quantity into Quantity_Free, and Add, Edit and Delete write to the shared
 * DataProvider context, save, and rebuild the list through Reload_List_Detail_Event.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// This is a display row that wraps one stored entry. Stt is its 1-based position in the list,
    /// and List_Categorys holds the resolved category names joined with ", ".
    /// </summary>
    class Cus_Detail_Event_Combos
    {
        public int Stt { get; set; }
        public Detail_Event_Combos Data { get; set; }
        public string List_Categorys { get; set; }
        public string Name_Product { get; set; }
    }
    class AddDetailEventViewModles : BaseViewModels
    {
        ObservableCollection<Menu_Categorys> _List_Menu_Category;
        Cus_Detail_Event_Combos _Selected_Detail_Event_Item;
        ObservableCollection<Cus_Detail_Event_Combos> _List_Detail_Event_Combos;
        /// <summary>
        /// This selects which event's entries are loaded, added and reloaded. It is read at
        /// execution time, so it must hold the event id before WindowLoaded or any command runs.
        /// </summary>
        public int Id_Event { get; set; }
        int _Quantity_Free;
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Detail_Event { get; set; }
        public ICommand Edit_Detail_Event { get; set; }
        public ICommand Delete_Detail_Event { get; set; }
        /// <summary>
        /// This points at the view's category ListBox. Add and Edit read its SelectedItems when
        /// they run, and their can-execute checks stay false until it has been captured.
        /// </summary>
        public ListBox _List_Category_Box;
        public ICommand List_Menu_Category_Selection_Change { get; set; }
        public Cus_Detail_Event_Combos Selected_Detail_Event_Item
        {
            get
            {
                return _Selected_Detail_Event_Item;
            }

            set
            {
                _Selected_Detail_Event_Item = value;
                OnPropertyChanged("Selected_Detail_Event_Item");
                try
                {
                    // Picking a row loads its free quantity into the editable value. Setting the
                    // selection to null leaves Quantity_Free unchanged, and a conversion failure
                    // is ignored.
                    if (Selected_Detail_Event_Item != null)
                    {
                        Quantity_Free = Convert.ToInt32(Selected_Detail_Event_Item.Data.Quantity_Free);
                    }

                }
                catch (Exception e)
                {
                }
            }
        }
        public ObservableCollection<Cus_Detail_Event_Combos> List_Detail_Event_Combos
        {
            get
            {
                return _List_Detail_Event_Combos;
            }

            set
            {
                _List_Detail_Event_Combos = value;
                OnPropertyChanged("List_Detail_Event_Combos");
            }
        }
        public int Quantity_Free
        {
            get
            {
                return _Quantity_Free;
            }

            set
            {
                _Quantity_Free = value;
                OnPropertyChanged("Quantity_Free");
            }
        }
        public ListBox List_Category_Box
        {
            get
            {
                return _List_Category_Box;
            }

            set
            {
                _List_Category_Box = value;
                OnPropertyChanged("List_Category_Box");
            }
        }
        string _Title_Add_Detail_Events;
        public string Title_Add_Detail_Events
        {
            get
            {
                return _Title_Add_Detail_Events;
            }

            set
            {
                _Title_Add_Detail_Events = value;
                OnPropertyChanged("Title_Add_Detail_Events");
            }
        }
        public ObservableCollection<Menu_Categorys> List_Menu_Category
        {
            get
            {
                return _List_Menu_Category;
            }

            set
            {
                _List_Menu_Category = value;
                OnPropertyChanged("List_Menu_Category");
            }
        }
        /// <summary>
        /// Wires up the five commands. Each one reads Id_Event, Quantity_Free, the selection and
        /// the captured ListBox at the moment it runs, not when it is created.
        /// </summary>
        public AddDetailEventViewModles()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // The base title is reset on every load before the event name is appended, so a
                // repeated load does not append the name twice.
                Title_Add_Detail_Events = "Chi Tiết CTKM ";
                try
                {
                    Event_Discounts Event_Discount = DataProvider.Ins.Data.Event_Discounts.Where(c => c.Id == Id_Event).SingleOrDefault();
                    List_Detail_Event_Combos = new ObservableCollection<Cus_Detail_Event_Combos>();
                    if (Event_Discount != null)
                    {
                        Title_Add_Detail_Events = Title_Add_Detail_Events + ": " + Event_Discount.Event_Name;
                        // Only entries whose Id_Event matches the loaded event are shown. Rows are
                        // numbered in the order the query returns them.
                        ObservableCollection<Detail_Event_Combos> Tmp_List = new ObservableCollection<Detail_Event_Combos>(DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id_Event == Event_Discount.Id));
                        int count = 0;
                        foreach (Detail_Event_Combos Detail_Event in Tmp_List)
                        {
                            try
                            {
                                count++;
                                Cus_Detail_Event_Combos Cus_Tmp = new Cus_Detail_Event_Combos();
                                Cus_Tmp.Stt = count;
                                Cus_Tmp.Data = Detail_Event;
                                string List_Category = "";
                                // A stored value such as "2,5" becomes [2, 5]. Each id is looked
                                // up and its trimmed name is added, so names for both ids give
                                // "name2, name5". Ids with no matching category add nothing. An
                                // exception while building an entry leaves that entry out of the
                                // list.
                                int[] List_Categorys = Detail_Event.Id_Categorys.Split(',').Select(int.Parse).ToArray();
                                for (int i = 0; i < List_Categorys.Length; i++)
                                {
                                    int Id_Current_Cat = List_Categorys[i];
                                    Menu_Categorys Menu_Category = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Id_Current_Cat).SingleOrDefault();
                                    if (Menu_Category != null)
                                    {
                                        if (i == 0)
                                        {
                                            List_Category = Menu_Category.Vn_Category_Name.Trim();
                                        }
                                        else
                                        {
                                            List_Category = List_Category + ", " + Menu_Category.Vn_Category_Name.Trim();
                                        }
                                    }
                                }
                                Cus_Tmp.List_Categorys = List_Category;
                                List_Detail_Event_Combos.Add(Cus_Tmp);
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                    // The full category list backs the ListBox the user picks categories from for
                    // Add and Edit.
                    List_Menu_Category = new ObservableCollection<Menu_Categorys>(DataProvider.Ins.Data.Menu_Categorys);
                }
                catch (Exception e)
                {
                }
            });
            // The command argument is expected to be the category ListBox. A non-ListBox argument
            // results in null through "as", which keeps Add and Edit disabled.
            List_Menu_Category_Selection_Change = new RelayCommand<object>((p) => {
                if (p == null) return false; else return true;
            }, (p) => {
                List_Category_Box = p as ListBox;
            });
            // Add is enabled only when at least one category is selected and Quantity_Free is
            // nonzero.
            Add_Detail_Event = new RelayCommand<object>((p) => {
                if (List_Category_Box == null || List_Category_Box.SelectedItems.Count == 0)
                {
                    return false;
                }
                else if (Quantity_Free == 0)
                {
                    return false;
                }
                return true;
            }, (p) => {
                Detail_Event_Combos Detail_Event = new Detail_Event_Combos();
                Detail_Event.Id_Event = Id_Event;
                Detail_Event.Quantity_Free = Quantity_Free;
                List<Int32> list_number = new List<Int32>();
                if (List_Category_Box != null)
                {
                    foreach (Menu_Categorys Menu_Category in List_Category_Box.SelectedItems)
                    {
                        list_number.Add(Menu_Category.Id);
                    }
                }
                // The selected category ids are stored as a comma-separated string in selection
                // order. For example, categories 4 and 9 give "4,9", the same shape the load code
                // splits back apart.
                var output = string.Join<Int32>(",", list_number.ToArray());
                Detail_Event.Id_Categorys = output;
                Detail_Event.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                Detail_Event.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                DataProvider.Ins.Data.Detail_Event_Combos.Add(Detail_Event);
                DataProvider.Ins.Data.SaveChanges();
                // Tải Lại Danh Sách
                Reload_List_Detail_Event();

            });
            // Edit also requires a selected row, because it updates the entry behind that row.
            Edit_Detail_Event = new RelayCommand<object>((p) => {
                if (List_Category_Box == null || List_Category_Box.SelectedItems.Count == 0)
                {
                    return false;
                }
                else if (Quantity_Free == 0)
                {
                    return false;
                }
                else if (Selected_Detail_Event_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) => {
                int Id_Current_Detail_Event = Selected_Detail_Event_Item.Data.Id;
                // The entity is fetched again from the context by id, and its quantity, category
                // string and Edited_Date are overwritten; Created_Date is kept. If no entity
                // matches, nothing is saved or reloaded.
                Detail_Event_Combos Selected_Detail_Event = DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id == Id_Current_Detail_Event).SingleOrDefault();
                if (Selected_Detail_Event != null)
                {
                    Selected_Detail_Event.Quantity_Free = Quantity_Free;
                    List<Int32> list_number = new List<Int32>();
                    if (List_Category_Box != null)
                    {
                        foreach (Menu_Categorys Menu_Category in List_Category_Box.SelectedItems)
                        {
                            list_number.Add(Menu_Category.Id);
                        }
                    }
                    var output = string.Join<Int32>(",", list_number.ToArray());
                    Selected_Detail_Event.Id_Categorys = output;
                    Selected_Detail_Event.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    DataProvider.Ins.Data.SaveChanges();
                    // Tải Lại Danh Sách
                    Reload_List_Detail_Event();
                }
            });
            // Delete needs only a selected row. It removes the matching entity by id, saves, and
            // rebuilds the list.
            Delete_Detail_Event = new RelayCommand<object>((p) => {
                if (Selected_Detail_Event_Item == null)
                {
                    return false;
                }
                return true;
            }, (p) => {
                int Id_Current_Detail_Event = Selected_Detail_Event_Item.Data.Id;
                Detail_Event_Combos Selected_Detail_Event = DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id == Id_Current_Detail_Event).SingleOrDefault();
                DataProvider.Ins.Data.Detail_Event_Combos.Remove(Selected_Detail_Event);
                DataProvider.Ins.Data.SaveChanges();
                Reload_List_Detail_Event();

            });
        }
        /// <summary>
        /// Rebuilds the display rows for Id_Event in the same way as the load. It does not touch
        /// the title or the category list, and it first resets the editing state.
        /// </summary>
        void Reload_List_Detail_Event()
        {
            Quantity_Free = 0;
            Selected_Detail_Event_Item = null;
            List_Detail_Event_Combos = new ObservableCollection<Cus_Detail_Event_Combos>();
            // This filters by Id_Event directly, without the event lookup the load performs, so it
            // lists the stored entries for that id.
            ObservableCollection<Detail_Event_Combos> Tmp_List = new ObservableCollection<Detail_Event_Combos>(DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id_Event == Id_Event));
            int count = 0;
            foreach (Detail_Event_Combos Detail_Event in Tmp_List)
            {
                try
                {
                    count++;
                    Cus_Detail_Event_Combos Cus_Tmp = new Cus_Detail_Event_Combos();
                    Cus_Tmp.Stt = count;
                    Cus_Tmp.Data = Detail_Event;
                    string List_Category = "";
                    int[] List_Categorys = Detail_Event.Id_Categorys.Split(',').Select(int.Parse).ToArray();
                    for (int i = 0; i < List_Categorys.Length; i++)
                    {
                        int Id_Current_Cat = List_Categorys[i];
                        Menu_Categorys Menu_Category = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Id_Current_Cat).SingleOrDefault();
                        if (Menu_Category != null)
                        {
                            if (i == 0)
                            {
                                List_Category = Menu_Category.Vn_Category_Name.Trim();
                            }
                            else
                            {
                                List_Category = List_Category + ", " + Menu_Category.Vn_Category_Name.Trim();
                            }
                        }
                    }
                    Cus_Tmp.List_Categorys = List_Category;
                    List_Detail_Event_Combos.Add(Cus_Tmp);
                }
                catch (Exception e)
                {
                }
            }

        }
    }
}
