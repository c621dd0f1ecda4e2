/*
 * Loads, shows, adds, edits and deletes the combo detail rows of one discount event. WindowLoaded
 * needs Current_Events set first: it fills the product and menu category lists and wraps each
 * stored Detail_Event_Combos row of that event in a Cus_Detail_Event_Combos with a running number,
 * joined category names and a product name. Picking a row copies its stored values into the form
 * (Quantity_Free, SelectedCategories, Selected_Product_Item). Add and Edit write the form back
 * through DataProvider.Ins.Data and SaveChanges, then reset the form. Category ids are kept as one
 * comma-separated string, e.g. ids 3 and 7 become "3,7".
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    class AddDetailComboViewModels : BaseViewModels
    {
        /// <summary>
        /// Holds the form's chosen categories. Setting Selected_Product_Item clears it, so any code
        /// that sets the product after filling categories must restore them.
        /// </summary>
        private ObservableCollection<Menu_Categorys> _selectedCategories = new ObservableCollection<Menu_Categorys>();
        public ObservableCollection<Menu_Categorys> SelectedCategories
        {
            get => _selectedCategories;
            set { _selectedCategories = value; OnPropertyChanged(); }
        }

        public ObservableCollection<Cus_Detail_Event_Combos> List_Detail_Event_Combos
        {
            get => _List_Detail_Event_Combos;
            set { _List_Detail_Event_Combos = value; OnPropertyChanged(); }
        }
        public Product_Categorys Selected_Product_Item
        {
            get => _Selected_Product_Item;
            // The clear runs on every assignment, null included, so changing the product always
            // empties the chosen categories.
            set { _Selected_Product_Item = value; OnPropertyChanged(); SelectedCategories.Clear(); }
        }
        public Cus_Detail_Event_Combos Selected_Event_Detail
        {
            get => _Selected_Event_Detail;
            set
            {
                _Selected_Event_Detail = value;
                OnPropertyChanged();
                // The empty catch swallows any failure and stops the setter early. When the value
                // is null, reading Data throws after the product and categories are already
                // cleared, and that is how the form resets.
                try
                {

                    // The product is cleared before the categories are refilled, because its
                    // setter would otherwise wipe the refilled categories.
                    Selected_Product_Item = null;
                    SelectedCategories.Clear();
                    Quantity_Free = Selected_Event_Detail.Data.Quantity_Free;

                    if (Selected_Event_Detail.Data.Id_Categorys != null)
                    {
                        // Turns e.g. "3,7" into [3, 7]. A non-numeric piece makes int.Parse throw,
                        // and the catch then skips the product step below.
                        int[] Id_Cats = Selected_Event_Detail.Data.Id_Categorys.Split(',').Select(int.Parse).ToArray();
                        for (int i = 0; i < Id_Cats.Length; i++)
                        {
                            int Id_Current_Cat = Id_Cats[i];

                            // Ids with no matching category are skipped. SingleOrDefault throws if
                            // two categories share an Id.
                            Menu_Categorys Current_Cat = List_Menu_Category.Where( c => c.Id == Id_Current_Cat ).SingleOrDefault();
                            if (Current_Cat != null)
                                SelectedCategories.Add(Current_Cat);
                        }
                    }

                    if(Selected_Event_Detail.Data.Id_Staff != null)
                    {
                        // Id_Staff is matched against product Ids here. No match leaves the
                        // product empty.
                        Product_Categorys Cur_Pro = List_Product.Where(p => p.Id == Selected_Event_Detail.Data.Id_Staff.Value).FirstOrDefault();
                        if (Cur_Pro != null)
                        {
                            // Takes a snapshot of the categories, because the next assignment
                            // clears SelectedCategories. The loop then adds them back.
                            List<Menu_Categorys> Kept_Cats = SelectedCategories.ToList();
                            Selected_Product_Item = Cur_Pro;
                            foreach (Menu_Categorys Kept in Kept_Cats)
                                SelectedCategories.Add(Kept);
                        }
                    }
                    
                }
                catch (Exception)
                {
                }

            }
        }

        public Event_Discounts Current_Events
        {
            get => _Current_Events;
            set { _Current_Events = value; OnPropertyChanged(); }
        }
        public string Title
        {
            get => _Title;
            set { _Title = value; OnPropertyChanged(); }
        }
        public int? Quantity_Free
        {
            get => _Quantity_Free;
            set { _Quantity_Free = value; OnPropertyChanged(); }
        }
        

        public ObservableCollection<Product_Categorys> List_Product
        {
            get => _List_Product;
            set { _List_Product = value; OnPropertyChanged(); }
        }
        public ObservableCollection<Menu_Categorys> List_Menu_Category
        {
            get => _List_Menu_Category;
            set { _List_Menu_Category = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// These commands are exposed for binding and are built in the constructor.
        /// </summary>
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Detail_Combo { get; set; }
        public ICommand Edit_Detail_Combo { get; set; }
        public ICommand Delete_Detail_Combo { get; set; }

        private int? _Quantity_Free;
        private Event_Discounts _Current_Events;
        private Product_Categorys _Selected_Product_Item;
        private Cus_Detail_Event_Combos _Selected_Event_Detail;
        private ObservableCollection<Cus_Detail_Event_Combos> _List_Detail_Event_Combos;
        private string _Title;
        private ObservableCollection<Product_Categorys> _List_Product;
        private ObservableCollection<Menu_Categorys> _List_Menu_Category;


        public AddDetailComboViewModels()
        {
            // Current_Events must be set before this runs, or reading Event_Name throws. Its Id
            // also filters the rows below.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                Title = "Chi Tiết : " + Current_Events.Event_Name;
                // Products are listed newest first by Id.
                List_Product = new ObservableCollection<Product_Categorys>(DataProvider.Ins.Data.Product_Categorys.OrderByDescending(c => c.Id));
                List_Menu_Category = new ObservableCollection<Menu_Categorys>(DataProvider.Ins.Data.Menu_Categorys);

                ObservableCollection<Detail_Event_Combos> datas = new ObservableCollection<Detail_Event_Combos>(DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id_Event == Current_Events.Id).OrderBy(c => c.Created_Date));
                List_Detail_Event_Combos = new ObservableCollection<Cus_Detail_Event_Combos>();
                // Rows are numbered from 1 in Created_Date order.
                int stt = 0;
                foreach (Detail_Event_Combos Item in datas)
                {
                    stt++;

                    string List_Category = "";
                    string Name_Product = "";

                    try
                    {
                        if (Item.Id_Categorys != null)
                        {
                            // If parsing fails, the catch keeps the names already joined and the
                            // row is still added.
                            int[] Id_Cats = Item.Id_Categorys.Split(',').Select(int.Parse).ToArray();
                            for (int i = 0; i < Id_Cats.Length; i++)
                            {
                                int Id_Current_Cat = Id_Cats[i];
                                Menu_Categorys Current_Cat = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Id_Current_Cat ).SingleOrDefault();
                                if (Current_Cat != null)
                                {
                                    // Names are joined with ", ", e.g. "Drinks, Cakes".
                                    if (i == 0)
                                        List_Category = Current_Cat.Vn_Category_Name.Trim();
                                    else
                                        List_Category += ", " + Current_Cat.Vn_Category_Name.Trim();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if(Item.Id_Staff != null)
                        {
                            // The display name comes from the product whose Id equals Id_Staff. It
                            // is empty when none matches.
                            Product_Categorys Cur_Pro = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Item.Id_Staff).FirstOrDefault();
                            Name_Product = Cur_Pro != null ? Cur_Pro.Vn_Product_Name : "";
                        }


                    }
                    catch (Exception)
                    {
                    }

                    // Data holds the entity itself, so Edit can change its fields and save them
                    // through the same context.
                    Cus_Detail_Event_Combos Detail = new Cus_Detail_Event_Combos()
                    {
                        Stt = stt,
                        Data = Item,
                        Name_Product = Name_Product
                    };
                    Detail.List_Categorys = List_Category;
                    List_Detail_Event_Combos.Add(Detail);
                }

            });

            // Enabled only while Quantity_Free has a value. The reset below sets it to 0, not
            // null, so the command stays enabled after an add.
            Add_Detail_Combo = new RelayCommand<object>((p) =>
            {
                if (Quantity_Free == null)
                    return false;
                return true;
            }, (p) =>
            {
                List<int> Categorys = new List<int>();
                List<string> List_Name_Categorys = new List<string>();

                foreach (Menu_Categorys x in SelectedCategories)
                {
                    Categorys.Add(x.Id);
                    List_Name_Categorys.Add(x.Vn_Category_Name.Trim());
                }

                string List_Id_Category = null;
                // With no categories chosen, null is stored, not an empty string.
                if (Categorys.Count != 0)
                {
                    List_Id_Category = string.Join(",", Categorys.ToArray());
                }

                Detail_Event_Combos NewD = new Detail_Event_Combos()
                {
                    Id_Categorys = List_Id_Category,
                    Id_Event = Current_Events.Id,
                    Quantity_Free = Quantity_Free,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                    Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                };
                // The product is optional. Id_Staff stays unset when none is chosen.
                if(Selected_Product_Item != null)
                {
                    NewD.Id_Staff = Selected_Product_Item.Id;
                }
                DataProvider.Ins.Data.Detail_Event_Combos.Add(NewD);
                DataProvider.Ins.Data.SaveChanges();

                // Stt continues after the last row, e.g. 4 rows give 5. Names are joined with ","
                // here, with no space.
                Cus_Detail_Event_Combos cus = new Cus_Detail_Event_Combos()
                {
                    Stt = List_Detail_Event_Combos.Count + 1,
                    Data = NewD,
                    Name_Product = Selected_Product_Item != null ? Selected_Product_Item.Vn_Product_Name : "",
                    List_Categorys = String.Join(",", List_Name_Categorys.ToArray())
                };
                List_Detail_Event_Combos.Add(cus);

                // Clearing the product also clears the categories. Setting Selected_Event_Detail
                // to null runs its setter, which clears them again and ends in the caught
                // exception.
                Selected_Product_Item = null;
                Quantity_Free = 0;
                SelectedCategories.Clear();
                Selected_Event_Detail = null;
            });

            // Enabled only while a row is selected, since the body writes into that row's Data.
            Edit_Detail_Combo = new RelayCommand<object>((p) =>
            {
                if (Selected_Event_Detail == null)
                    return false;
                return true;
            }, (p) =>
            {
                string List_Id_Category = null;

                List<int> Categorys = new List<int>();
                List<string> List_Name_Categorys = new List<string>();
                foreach (Menu_Categorys x in SelectedCategories)
                {
                    Categorys.Add(x.Id);
                    List_Name_Categorys.Add(x.Vn_Category_Name.Trim());
                }

                if (Categorys.Count != 0)
                {
                    List_Id_Category = String.Join(",", Categorys.ToArray());
                }

                // Writes straight into the row's entity, so SaveChanges persists these fields.
                Selected_Event_Detail.Data.Quantity_Free = Quantity_Free;
                // An empty product or category choice clears the stored value.
                if (Selected_Product_Item != null)
                {
                    Selected_Event_Detail.Data.Id_Staff = Selected_Product_Item.Id;
                }
                else
                {
                    // With no product chosen, any stored product link is removed.
                    Selected_Event_Detail.Data.Id_Staff = null;
                }
                Selected_Event_Detail.Data.Id_Categorys = List_Id_Category;
                DataProvider.Ins.Data.SaveChanges();

                // Resets the form the same way Add does.
                Selected_Product_Item = null;
                Quantity_Free = 0;
                SelectedCategories.Clear();
                Selected_Event_Detail = null;
                // Reloads the event's rows from the context so the joined names, product names and
                // numbering match the saved edit. This repeats the building done in WindowLoaded.
                ObservableCollection<Detail_Event_Combos> datas = new ObservableCollection<Detail_Event_Combos>(DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id_Event == Current_Events.Id).OrderBy(c => c.Created_Date));
                List_Detail_Event_Combos = new ObservableCollection<Cus_Detail_Event_Combos>();
                int stt = 0;
                foreach (Detail_Event_Combos Item in datas)
                {
                    stt++;

                    string List_Category = "";
                    string Name_Product = "";

                    try
                    {
                        if (Item.Id_Categorys != null)
                        {
                            int[] Id_Cats = Item.Id_Categorys.Split(',').Select(int.Parse).ToArray();
                            for (int i = 0; i < Id_Cats.Length; i++)
                            {
                                int Id_Current_Cat = Id_Cats[i];
                                Menu_Categorys Current_Cat = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Id_Current_Cat).SingleOrDefault();
                                if (Current_Cat != null)
                                {
                                    if (i == 0)
                                        List_Category = Current_Cat.Vn_Category_Name.Trim();
                                    else
                                        List_Category += ", " + Current_Cat.Vn_Category_Name.Trim();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if (Item.Id_Staff != null)
                        {
                            Product_Categorys Cur_Pro = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Item.Id_Staff).FirstOrDefault();
                            Name_Product = Cur_Pro != null ? Cur_Pro.Vn_Product_Name : "";
                        }


                    }
                    catch (Exception)
                    {
                    }

                    Cus_Detail_Event_Combos Detail = new Cus_Detail_Event_Combos()
                    {
                        Stt = stt,
                        Data = Item,
                        Name_Product = Name_Product
                    };
                    Detail.List_Categorys = List_Category;
                    List_Detail_Event_Combos.Add(Detail);
                }

            });

            // The parameter is the row to delete. The command is enabled only for a non-null row.
            Delete_Detail_Combo = new RelayCommand<Cus_Detail_Event_Combos>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                // Finds the stored entity by Id. If none is found, neither the list nor the store
                // changes.
                Detail_Event_Combos item = DataProvider.Ins.Data.Detail_Event_Combos.Where(c => c.Id == p.Data.Id).FirstOrDefault();
                if (item != null)
                {
                    DataProvider.Ins.Data.Detail_Event_Combos.Remove(item);
                    // The other rows keep their Stt numbers, so gaps can appear until the list is
                    // rebuilt.
                    List_Detail_Event_Combos.Remove(p);
                    DataProvider.Ins.Data.SaveChanges();
                }

            });

        }
    }

}
