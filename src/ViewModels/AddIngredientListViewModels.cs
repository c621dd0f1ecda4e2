/*
 * Backs a window for maintaining the ingredient table. It loads the units, two fixed areas and the
 * ingredient list, and offers commands to add, edit, delete and search ingredients. Each command
 * opens its own short-lived BilliardsDatabaseEntities context, saves, and then rebuilds
 * List_Ingredient from the database in Created_Date order. Selecting a row through Selected_Item
 * copies its values into the input properties that Add and Edit read back, and Reset_Input clears
 * them after a save. WindowLoaded has to run before a row is selected, because the Selected_Item
 * setter reads List_Area and WindowLoaded is what fills it.
 */
namespace Lorrovan.ViewModels
{
    using Lorrovan.Models;
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Entity;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    internal class AddIngredientListViewModels : BaseViewModels
    {
        /// <summary>
        /// This value is only shown. Add always stores 0 for a new ingredient, and Edit leaves the
        /// stored value untouched.
        /// </summary>
        private double _Current_Quantity;

        private string _Name_Ingredient;

        private string _Search_Ingredient_Key;
        /// <summary>
        /// This is filled from the selected entity through Convert.ToInt32. If the stored value
        /// carries a fraction, it is rounded to the nearest whole number with halves going to even,
        /// so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private int _Quantity_Charge;

        private ObservableCollection<Unit_Product> _List_Unit;
        private Unit_Product _Selected_Unit_Item;
        private Unit_Product _Selected_UnitCharge_Item;
        private Product_Area _Selected_Area;
        private ObservableCollection<Product_Area> _List_Area;

        /// <summary>
        /// Holds the row picked in the list. Edit locates the database row by this entity's Id.
        /// </summary>
        private Ingredient _Selected_Item;

        private ObservableCollection<Ingredient> _List_Ingredient;

        #region
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Ingredient_Item { get; set; }
        public ICommand Auto_Search_Ingredient { get; set; }
        public ICommand Edit_Ingredient_Item { get; set; }
        public ICommand Delete_Ingredient_Item { get; set; }
        public string Name_Ingredient { get => _Name_Ingredient; set { _Name_Ingredient = value; OnPropertyChanged("Name_Ingredient"); } }
        public double Current_Quantity { get => _Current_Quantity; set { _Current_Quantity = value; OnPropertyChanged("Current_Quantity"); } }
        public string Search_Ingredient_Key { get => _Search_Ingredient_Key; set { _Search_Ingredient_Key = value; OnPropertyChanged("Search_Ingredient_Key"); } }
        public int Quantity_Charge { get => _Quantity_Charge; set { _Quantity_Charge = value; OnPropertyChanged("Quantity_Charge"); } }
        public ObservableCollection<Unit_Product> List_Unit { get => _List_Unit; set { _List_Unit = value; OnPropertyChanged("List_Unit"); } }
        public Unit_Product Selected_Unit_Item { get => _Selected_Unit_Item; set { _Selected_Unit_Item = value; OnPropertyChanged("Selected_Unit_Item"); } }
        public Unit_Product Selected_UnitCharge_Item { get => _Selected_UnitCharge_Item; set { _Selected_UnitCharge_Item = value; OnPropertyChanged("Selected_UnitCharge_Item"); } }
        public Product_Area Selected_Area { get => _Selected_Area; set { _Selected_Area = value; OnPropertyChanged("Selected_Area"); } }
        public ObservableCollection<Product_Area> List_Area { get => _List_Area; set { _List_Area = value; OnPropertyChanged("List_Area"); } }
        public Ingredient Selected_Item
        {   
            get => _Selected_Item;
            set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");
                // A null value, as Reset_Input sets, only clears the selection. The input fields
                // keep whatever they held.
                if (Selected_Item != null)
                {
                    Name_Ingredient = Selected_Item.Name_Ingredient;
                    Quantity_Charge = Convert.ToInt32(Selected_Item.Quantity_Charge);
                    Current_Quantity = Convert.ToDouble(Selected_Item.Current_Quantity);

                    // The units are read from a new context, not the one that filled List_Unit.
                    // The selected unit objects are therefore different instances from the
                    // matching List_Unit entries.
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        Unit_Product Selected_UnitItem = data.Unit_Product.Where(c => c.Id == Selected_Item.Id_Unit_Ingredient).SingleOrDefault();
                        // If no unit has the stored id, the previous unit selection stays in
                        // place. The charge unit below follows the same rule.
                        if (Selected_UnitItem != null)
                        {
                            Selected_Unit_Item = Selected_UnitItem;
                        }
                        Unit_Product Selected_UnitCharge_Item = data.Unit_Product.Where(c => c.Id == Selected_Item.Id_Unit_Charge).SingleOrDefault();
                        if (Selected_UnitCharge_Item != null)
                        {
                            this.Selected_UnitCharge_Item = Selected_UnitCharge_Item;
                        }
                        // Areas are matched against List_Area in memory by Id_Area. For example,
                        // Zone_Ingredient 1 picks the second area. List_Area must already be
                        // filled here, or this line throws.
                        Product_Area Selected_Area = this.List_Area.Where(c => c.Id_Area == Selected_Item.Zone_Ingredient).SingleOrDefault();
                        if (Selected_Area != null)
                        {
                            this.Selected_Area = Selected_Area;
                        }
                    }
                }
            }
        }

        public ObservableCollection<Ingredient> List_Ingredient { get => _List_Ingredient; set { _List_Ingredient = value; OnPropertyChanged("List_Ingredient"); } } 
        #endregion

        /// <summary>
        /// Clears every input after a save or load. Selected_Item is set to null last, and its
        /// setter skips the unit and area lookups for null.
        /// </summary>
        internal void Reset_Input()
        {
            Name_Ingredient = "";
            Quantity_Charge = 0;
            Current_Quantity = 0;
            Selected_Area = null;
            Selected_Unit_Item = null;
            Selected_UnitCharge_Item = null;
            Selected_Item = null;
        }

        public AddIngredientListViewModels()
        {
            // CanExecute always returns true. Execute loads the units, builds the two areas and
            // the ingredient list, then clears the inputs.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                {
                    List_Unit = new ObservableCollection<Unit_Product>(data.Unit_Product);
                    // The two areas are fixed in code with Id_Area 0 and 1. Add and Edit store
                    // that id in Zone_Ingredient and the name in Zone_Name, and the Selected_Item
                    // setter matches on the id.
                    Product_Area Area_Bar = new Product_Area { Id_Area = 0, Name_Area = "Bar / Thu Ngân" };
                    Product_Area Area_Bep = new Product_Area { Id_Area = 1, Name_Area = "Bếp" };
                    List_Area = new ObservableCollection<Product_Area>();
                    List_Area.Add(Area_Bar);
                    List_Area.Add(Area_Bep);
                    // Rows are ordered by Created_Date, so the oldest ingredient comes first.
                    // Every later command reloads the list with the same ordering.
                    List_Ingredient = new ObservableCollection<Ingredient>(from c in data.Ingredients orderby c.Created_Date select c);
                }

                Reset_Input();

            });

            Add_Ingredient_Item = new RelayCommand<object>((p) =>
            {
                // Add is enabled only with a name, a unit, a charge unit and an area all chosen.
                if (string.IsNullOrEmpty(Name_Ingredient))
                    return false;
                else if (string.IsNullOrEmpty(Quantity_Charge.ToString()))
                    return false;
                else if (Selected_Unit_Item == null)
                    return false;
                else if (Selected_UnitCharge_Item == null)
                    return false;
                else if (this.Selected_Area == null)
                    return false;
                else
                    return true;
            },
            (p) =>
            {
                using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                {
                    // Duplicate names are checked case-insensitively. Any one match is enough,
                    // even if the table already holds two such names.
                    Ingredient Check_Item = data.Ingredients.Where(c => c.Name_Ingredient.ToLower() == Name_Ingredient.ToLower()).FirstOrDefault();
                    // On a duplicate only a message shows. The inputs are kept so the user can
                    // correct the name.
                    if (Check_Item != null)
                    {
                        MessageBox.Show("Nguyên Liệu Đã Tồn Tại !");
                    }
                    else
                    {
                        Ingredient ingredient = new Ingredient();
                        ingredient.Name_Ingredient = Name_Ingredient;
                        ingredient.Id_Unit_Ingredient = Selected_Unit_Item.Id;
                        ingredient.Name_Unit_Ingredient = Selected_Unit_Item.Unit_Name;
                        ingredient.Id_Unit_Charge = Selected_UnitCharge_Item.Id;
                        ingredient.Name_Unit_Charge = Selected_UnitCharge_Item.Unit_Name;
                        ingredient.Zone_Ingredient = this.Selected_Area.Id_Area;
                        // The clock is read twice, once for Created_Date and once for Edited_Date.
                        ingredient.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        ingredient.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        ingredient.Zone_Name = this.Selected_Area.Name_Area;
                        ingredient.Quantity_Charge = Quantity_Charge;
                        // A new ingredient always starts with zero stock, whatever
                        // Current_Quantity shows.
                        ingredient.Current_Quantity = 0;
                        data.Ingredients.Add(ingredient);
                        data.Entry(ingredient).State = EntityState.Added;
                        data.SaveChanges();
                        List_Ingredient.Add(ingredient);
                        Reset_Input();
                    }
                    // This runs in both branches. It replaces the list that was just appended to
                    // with a fresh query in Created_Date order.
                    List_Ingredient = new ObservableCollection<Ingredient>(from c in data.Ingredients orderby c.Created_Date select c);
                }
            });
            Edit_Ingredient_Item = new RelayCommand<object>((p) =>
            {
                // Unlike Add, Edit also requires a row to be selected.
                if (this.Selected_Item == null)
                    return false;
                else if (string.IsNullOrEmpty(Name_Ingredient))
                    return false;
                else if (string.IsNullOrEmpty(Quantity_Charge.ToString()))
                    return false;
                else if (Selected_Unit_Item == null)
                    return false;
                else if (Selected_UnitCharge_Item == null)
                    return false;
                else if (this.Selected_Area == null)
                    return false;
                else
                    return true;
            },
            (p) =>
            {
                using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                {
                    // The row is looked up again by the selected entity's Id in this context. If
                    // it no longer exists, nothing is saved, but the list is still reloaded.
                    Ingredient ingredient = data.Ingredients.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                    if (ingredient != null)
                    {
                        ingredient.Name_Ingredient = Name_Ingredient;
                        ingredient.Id_Unit_Ingredient = Selected_Unit_Item.Id;
                        ingredient.Name_Unit_Ingredient = Selected_Unit_Item.Unit_Name;
                        ingredient.Id_Unit_Charge = Selected_UnitCharge_Item.Id;
                        ingredient.Name_Unit_Charge = Selected_UnitCharge_Item.Unit_Name;
                        ingredient.Zone_Ingredient = this.Selected_Area.Id_Area;
                        // Only Edited_Date moves. Created_Date and Current_Quantity keep their
                        // stored values.
                        ingredient.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        ingredient.Zone_Name = this.Selected_Area.Name_Area;
                        ingredient.Quantity_Charge = Quantity_Charge;
                        data.Entry(ingredient).State = EntityState.Modified;
                        data.SaveChanges();
                        Reset_Input();
                    }
                    List_Ingredient = new ObservableCollection<Ingredient>(from c in data.Ingredients orderby c.Created_Date select c);
                }
            });
            Delete_Ingredient_Item = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;

                return true;
            },
            (p) =>
            {
                try
                {
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        // The parameter is expected to be the clicked Button, whose Tag holds the
                        // ingredient id as text; for example, Tag "12" gives id 12. Any other
                        // parameter, a null Tag or non-numeric text throws, and the empty catch
                        // below swallows it, so nothing is deleted and no message shows.
                        Button Selected_Data = (Button)p;
                        int Id_Ingredient = Convert.ToInt32((Selected_Data.Tag.ToString()));
                        Ingredient ingredient = data.Ingredients.Where(c => c.Id == Id_Ingredient).SingleOrDefault();
                        if (ingredient != null)
                        {
                            data.Ingredients.Remove(ingredient);
                            data.Entry(ingredient).State = EntityState.Deleted;
                            data.SaveChanges();
                            List_Ingredient.Remove(ingredient);
                        }
                        // The list is rebuilt from the database whether or not a row was removed.
                        List_Ingredient = new ObservableCollection<Ingredient>(from c in data.Ingredients orderby c.Created_Date select c);
                    }
                }
                catch (Exception)
                {
                }
            });

            // When the search box is empty or whitespace, the search shows the full list.
            Auto_Search_Ingredient = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                {
                    if (string.IsNullOrWhiteSpace(Search_Ingredient_Key))
                    {
                        List_Ingredient = new ObservableCollection<Ingredient>(from c in data.Ingredients orderby c.Created_Date select c);
                        return;
                    }
                    // The key is lowered once and compared against lowered names. The match
                    // therefore ignores case and finds the key anywhere in a name, so "ice"
                    // matches "Iced Tea". Surrounding spaces in the key are not trimmed.
                    string Search_Key = Search_Ingredient_Key.ToLower();
                    List_Ingredient = new ObservableCollection<Ingredient>(data.Ingredients.Where(c => c.Name_Ingredient.ToLower().Contains(Search_Key)).OrderBy(c => c.Created_Date));                    
                }
            });
        }
    }
}
