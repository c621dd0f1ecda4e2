/*
 * Backs a form for creating, editing and soft-deleting training cards. The WindowLoaded command
 * loads menu categories, products and the active cards. Selecting a card copies its stored values
 * into the form's bound properties. The Add, Edit and Delete commands each open a short-lived
 * database context, write those properties back, reload the card list and clear the form. Free
 * categories and a single free product are kept mutually exclusive, and the chosen categories are
 * stored on the card as one comma-separated string of ids. DayItem is a separate checkable item
 * holding a display name and a day number.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    /// <summary>
    /// WindowLoaded must have run before a card is selected, because the Selected_Training_Card
    /// setter looks up List_Menu_Category and List_Product. If either is still null, the lookup
    /// throws and the empty catch swallows it.
    /// </summary>
    internal class AddTrainingCardViewModels : BaseViewModels
    {
        /// <summary>
        /// Holds only cards whose Active_Card is 0 or null, newest Created_Date first. Every write
        /// command replaces the whole collection rather than editing it in place.
        /// </summary>
        private ObservableCollection<Training_Cards> _List_Training_Cards;
        public ICommand Add_Training_Card_Time { get; set; }
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Training_Card { get; set; }
        public ICommand Edit_Training_Card { get; set; }
        public ICommand Delete_Training_Card { get; set; }
        public ICommand List_Menu_Category_Selection_Change { get; set; }

        public ObservableCollection<Training_Cards> List_Training_Cards
        {
            get
            {
                return _List_Training_Cards;
            }
            set
            {
                _List_Training_Cards = value;
                OnPropertyChanged(nameof(List_Training_Cards));
            }
        }

        private Training_Cards _Selected_Training_Card;

        public Training_Cards Selected_Training_Card
        {
            get
            {
                return _Selected_Training_Card;
            }
            // The order of steps matters. Product and categories are cleared first. Each category
            // Add then fires the handler that clears the product, and the product is assigned
            // last, which clears the categories again. For example, a card storing "3,7" and
            // Free_Product_Id 12 ends up with product 12 selected and no categories.
            set
            {
                _Selected_Training_Card = value;
                OnPropertyChanged(nameof(Selected_Training_Card));
                // Each .Value throws when its column is null, and assigning null to this property
                // throws at the first member access. Both cases land in the empty catch, which
                // stops the copy at that point and leaves the remaining form fields as they were.
                try
                {
                    Selected_Product_Item = null;
                    SelectedCategories.Clear();
                    Name_Card = Selected_Training_Card.Name_Card;
                    Price_Card = Selected_Training_Card.Price_Card.Value;
                    Training_Minutes = Selected_Training_Card.Training_Minutes.Value;
                    Free_Product = Selected_Training_Card.Free_Product.Value;
                    Discount_Product = Selected_Training_Card.Discount_Product.Value;
                    Max_Card = Selected_Training_Card.Max_Card.Value;
                    if (Selected_Training_Card.Free_List_Category_Id != null)
                    {
                        // "3,7" becomes [3, 7]. A piece that is not a number, such as the empty
                        // piece in "3,,7", makes int.Parse throw, which skips the rest of this
                        // setter.
                        var Id_List_Category = Selected_Training_Card.Free_List_Category_Id.Split(',').Select(int.Parse).ToArray();
                        for (int i = 0; i < Id_List_Category.Length; i++)
                        {
                            int Id_Current_Cat = Id_List_Category[i];
                            // Ids with no matching category are skipped silently. SingleOrDefault
                            // throws if two loaded categories share the same id.
                            var Menu_Cat = List_Menu_Category.Where(c => c.Id == Id_Current_Cat).SingleOrDefault();
                            if (Menu_Cat != null)
                            {
                                SelectedCategories.Add(Menu_Cat);
                            }
                        }
                    }
                    if (Selected_Training_Card.Free_Product_Id.HasValue)
                    {
                        var Temp_Product = List_Product.Where(c => c.Id == Selected_Training_Card.Free_Product_Id.Value).FirstOrDefault();
                        if (Temp_Product != null)
                        {
                            Selected_Product_Item = Temp_Product;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }


        /// <summary>
        /// The field initializer bypasses the setter, so the constructor has to attach the change
        /// handler to this first collection itself.
        /// </summary>
        private ObservableCollection<Menu_Categorys> _selectedCategories = new ObservableCollection<Menu_Categorys>();

        public ObservableCollection<Menu_Categorys> SelectedCategories
        {
            get => _selectedCategories;
            // Moves the handler from the old collection to the new one, so only the collection
            // currently bound reacts by clearing the product.
            set
            {
                if (_selectedCategories != null)
                {
                    _selectedCategories.CollectionChanged -= SelectedCategories_CollectionChanged;
                }

                _selectedCategories = value;

                if (_selectedCategories != null)
                {
                    _selectedCategories.CollectionChanged += SelectedCategories_CollectionChanged;
                }
                OnPropertyChanged("SelectedCategories");
            }
        }

        /// <summary>
        /// Runs on every change, including Clear. The count check means a Clear leaves the product
        /// alone, while any addition clears it.
        /// </summary>
        private void SelectedCategories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_selectedCategories.Count > 0)
            {
                Selected_Product_Item = null;
            }
        }


        private Product_Categorys _Selected_Product_Item;

        public Product_Categorys Selected_Product_Item
        {
            get
            {
                return _Selected_Product_Item;
            }
            // A non-null product clears the categories. That Clear fires
            // SelectedCategories_CollectionChanged with a count of 0, so the two setters do not
            // keep clearing each other.
            set
            {
                _Selected_Product_Item = value;
                OnPropertyChanged(nameof(Selected_Product_Item));
                try
                {
                    if (value != null && SelectedCategories.Count > 0)
                    {
                        SelectedCategories.Clear();
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        private ObservableCollection<Menu_Categorys> _List_Menu_Category;

        public ObservableCollection<Menu_Categorys> List_Menu_Category
        {
            get
            {
                return _List_Menu_Category;
            }
            set
            {
                _List_Menu_Category = value;
                OnPropertyChanged(nameof(List_Menu_Category));
            }
        }

        private ObservableCollection<Product_Categorys> _List_Product;

        public ObservableCollection<Product_Categorys> List_Product
        {
            get
            {
                return _List_Product;
            }
            set
            {
                _List_Product = value;
                OnPropertyChanged(nameof(List_Product));
            }
        }

        private string _Name_Card;

        public string Name_Card
        {
            get
            {
                return _Name_Card;
            }
            set
            {
                _Name_Card = value;
                OnPropertyChanged(nameof(Name_Card));
            }
        }
        /// <summary>
        /// Price_Card, Training_Minutes, Free_Product, Discount_Product and Max_Card are plain ints
        /// here. The card's nullable columns are read into them with .Value and written back
        /// directly.
        /// </summary>
        private int _Price_Card;

        public int Price_Card
        {
            get
            {
                return _Price_Card;
            }
            set
            {
                _Price_Card = value;
                OnPropertyChanged(nameof(Price_Card));
            }
        }
        private int _Training_Minutes;

        public int Training_Minutes
        {
            get
            {
                return _Training_Minutes;
            }
            set
            {
                _Training_Minutes = value;
                OnPropertyChanged(nameof(Training_Minutes));
            }
        }
        private int _Free_Product;

        public int Free_Product
        {
            get
            {
                return _Free_Product;
            }
            set
            {
                _Free_Product = value;
                OnPropertyChanged(nameof(Free_Product));
            }
        }
        private int _Discount_Product;

        public int Discount_Product
        {
            get
            {
                return _Discount_Product;
            }
            set
            {
                _Discount_Product = value;
                OnPropertyChanged(nameof(Discount_Product));
            }
        }
        private int _Max_Card;

        public int Max_Card
        {
            get
            {
                return _Max_Card;
            }
            set
            {
                _Max_Card = value;
                OnPropertyChanged(nameof(Max_Card));
            }
        }


        public AddTrainingCardViewModels()
        {
            // Attaches the handler that makes adding a free category deselect the free product.
            _selectedCategories.CollectionChanged += SelectedCategories_CollectionChanged;

            WindowLoaded = new RelayCommand<object>(p => { return true; }, p =>
            {
                try
                {
                    // Each command uses its own context and disposes it at the end. The queries
                    // are copied into new ObservableCollections inside the using block, so the
                    // rows are loaded before disposal.
                    using (var dc = new BilliardsDatabaseEntities())
                    {
                        List_Menu_Category = new ObservableCollection<Menu_Categorys>(dc.Menu_Categorys);
                        List_Product = new ObservableCollection<Product_Categorys>(dc.Product_Categorys.OrderByDescending(c => c.Id));
                        // Cards flagged Active_Card = 1 by the Delete command are left out of the
                        // list.
                        List_Training_Cards = new ObservableCollection<Training_Cards>(dc.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null).OrderByDescending(c => c.Created_Date));
                    }
                }
                catch (Exception)
                {

                }
            });
            Add_Training_Card = new RelayCommand<object>(p => { return true; }, p =>
            {
                // Builds the id list from the selected categories. Ids 3 and 7 give "3,7", while
                // no selection leaves null, so no categories are stored and the selection setter
                // skips parsing.
                var Current_Categories = new List<int>();
                var Current_List_Categories = new List<string>();
                foreach (Menu_Categorys item in SelectedCategories)
                {
                    Current_Categories.Add(item.Id);
                    Current_List_Categories.Add(item.Vn_Category_Name.Trim());
                }
                string List_CurrentCat = null;
                if (Current_Categories.Count > 0)
                {
                    List_CurrentCat = string.Join(",", Current_Categories.ToArray());
                }
                // The employee name and id come from the DataContext of a newly created
                // LoginWindow. The sale fields are used when Id_Sale has a value; otherwise the
                // login fields are used.
                var Login_Window = new LoginWindow();
                var Login_ViewModels = Login_Window.DataContext as LoginWindowViewModels;
                var Emp_Name = Login_ViewModels.Id_Sale == null ? Login_ViewModels.Name_Login : Login_ViewModels.Name_Sale;
                var Id_Name = Login_ViewModels.Id_Sale == null ? Login_ViewModels.Id_Login : Login_ViewModels.Id_Sale;
                // A missing id is stored as 0. Active_Card 0 makes the new card appear in the
                // reloaded list, and both dates start from the same clock reading.
                var Temp_Training_Card = new Training_Cards()
                {
                    Name_Card = Name_Card,
                    Price_Card = Price_Card,
                    Discount_Product = Discount_Product,
                    Max_Card = Max_Card,
                    Free_Product = Free_Product,
                    Training_Minutes = Training_Minutes,
                    Free_List_Category_Id = List_CurrentCat,
                    Emp_Name = Emp_Name,
                    Emp_Created_Id = Id_Name == null ? 0 : Id_Name.Value,
                    Active_Card = 0,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                    Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                };
                // Free_Product_Id is assigned only when a product is chosen; otherwise the
                // property keeps the value it was constructed with.
                if (Selected_Product_Item != null)
                {
                    Temp_Training_Card.Free_Product_Id = Selected_Product_Item.Id;
                }
                using (var dc = new BilliardsDatabaseEntities())
                {
                    dc.Training_Cards.Add(Temp_Training_Card);
                    dc.SaveChanges();
                    // Reloads after SaveChanges, so the new card appears first in the newest-first
                    // order.
                    List_Training_Cards = new ObservableCollection<Training_Cards>(dc.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null).OrderByDescending(c => c.Created_Date));
                }
                ResetAllForm();
            });
            // The card arrives as the command parameter and is handed to the dialog's view model
            // before showing it. ShowDialog blocks until the dialog closes, so Activate runs only
            // afterwards.
            Add_Training_Card_Time = new RelayCommand<Training_Cards>(p => true, p =>
            {
                var AddTrainingCardTimeDialog = new AddDetailTimeTrainingCardWindow();
                var DataContect = AddTrainingCardTimeDialog.DataContext as AddDetailTimeTrainingCardViewModels;
                DataContect.Current_Training_Card = p;
                AddTrainingCardTimeDialog.ShowDialog();
                AddTrainingCardTimeDialog.Activate();
            });

            // Enabled only while a card is selected, because the handler reads
            // Selected_Training_Card.Id.
            Edit_Training_Card = new RelayCommand<object>(p =>
            {
                if (Selected_Training_Card == null)
                    return false;
                return true;
            }, p =>
            {
                var Current_Categories = new List<int>();
                var Current_List_Categories = new List<string>();
                foreach (Menu_Categorys item in SelectedCategories)
                {
                    Current_Categories.Add(item.Id);
                    Current_List_Categories.Add(item.Vn_Category_Name.Trim());
                }
                string List_CurrentCat = null;
                if (Current_Categories.Count > 0)
                {
                    List_CurrentCat = string.Join(",", Current_Categories.ToArray());
                }
                var Login_Window = new LoginWindow();
                var Login_ViewModels = Login_Window.DataContext as LoginWindowViewModels;
                var Emp_Name = Login_ViewModels.Id_Sale == null ? Login_ViewModels.Name_Login : Login_ViewModels.Name_Sale;
                var Id_Name = Login_ViewModels.Id_Sale == null ? Login_ViewModels.Id_Login : Login_ViewModels.Id_Sale;
                using (var dc = new BilliardsDatabaseEntities())
                {
                    // The row is fetched again by id in the fresh context. If it no longer exists,
                    // SaveChanges has nothing to write, but the list is still reloaded and the
                    // form cleared.
                    var Temp_Card = dc.Training_Cards.Where(c => c.Id == Selected_Training_Card.Id).FirstOrDefault();
                    if (Temp_Card != null)
                    {
                        Temp_Card.Name_Card = Name_Card;
                        Temp_Card.Price_Card = Price_Card;
                        Temp_Card.Discount_Product = Discount_Product;
                        Temp_Card.Max_Card = Max_Card;
                        Temp_Card.Free_Product = Free_Product;
                        Temp_Card.Training_Minutes = Training_Minutes;
                        Temp_Card.Emp_Name = Emp_Name;
                        Temp_Card.Emp_Created_Id = Id_Name == null ? 0 : Id_Name.Value;
                        Temp_Card.Free_List_Category_Id = List_CurrentCat;
                        // Saving an edit also sets the card's flag back to active (0).
                        // Created_Date is not touched, so the card keeps its place in the list.
                        Temp_Card.Active_Card = 0;
                        // Unlike Add, Edit sets Free_Product_Id to null when no product is
                        // selected. Switching a card from a free product to free categories
                        // therefore drops the old product.
                        if (Selected_Product_Item != null)
                        {
                            Temp_Card.Free_Product_Id = Selected_Product_Item.Id;
                        }
                        else
                        {
                            Temp_Card.Free_Product_Id = null;
                        }
                        Temp_Card.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    }
                    dc.SaveChanges();
                    List_Training_Cards = new ObservableCollection<Training_Cards>(dc.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null).OrderByDescending(c => c.Created_Date));
                }
                ResetAllForm();
            });
            // Enabled only while a card is selected, because the handler reads
            // Selected_Training_Card.Id.
            Delete_Training_Card = new RelayCommand<object>(p =>
            {
                if (Selected_Training_Card == null)
                    return false;
                return true;
            }, p =>
            {
                using (var dc = new BilliardsDatabaseEntities())
                {
                    var Temp_Card = dc.Training_Cards.Where(c => c.Id == Selected_Training_Card.Id).FirstOrDefault();
                    if (Temp_Card != null)
                    {
                        // Only flags the row as 1 instead of removing it. The list query's
                        // Active_Card filter then hides it.
                        Temp_Card.Active_Card = 1;
                    }
                    dc.SaveChanges();
                    List_Training_Cards = new ObservableCollection<Training_Cards>(dc.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null).OrderByDescending(c => c.Created_Date));
                }
                ResetAllForm();
            });
        }
        /// <summary>
        /// Clears the product before the categories, so clearing the categories fires the handler
        /// with a count of 0 and changes nothing further. Selected_Training_Card itself is not
        /// reset here.
        /// </summary>
        private void ResetAllForm()
        {
            Selected_Product_Item = null;
            SelectedCategories.Clear();
            Name_Card = null;
            Price_Card = 0;
            Discount_Product = 0;
            Free_Product = 0;
            Max_Card = 0;
            Training_Minutes = 0;
        }
    }
    /// <summary>
    /// A checkable item holding a display name and a day number. It raises PropertyChanged for
    /// IsChecked only when the value actually changes.
    /// </summary>
    public class DayItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public int DayNumber { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Assigning the value IsChecked already holds raises no event. The constructor's
                // false matches the field's default, so construction notifies no one.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public DayItem(string name, int number)
        {
            Name = name;
            DayNumber = number;
            IsChecked = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The null-conditional call makes raising the event a no-op when nothing is
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
