/*
 * Lets the user build the ingredient recipe of one product. Id_Product names the product and must
 * be set before WindowLoaded runs. WindowLoaded sets the title and loads the units and the
 * product's ProductIngredient rows. Typing in Product_Name drives Auto_Search_Product, which fills
 * a result list of matching ingredients. Picking an ingredient, or an existing recipe row, fills
 * the inputs that the add, edit and delete commands read. Apart from the title lookup, every read
 * and write goes through the shared DataProvider.Ins.Data context, so the rows held in
 * List_Product_Ingredients are the same tracked objects those commands change or remove.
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
    #region 
    /// <summary>
    /// A plain holder pairing an optional id with ingredient name text. Its constructor does
    /// nothing.
    /// </summary>
    internal class Suggestion_Ingredient_Products
    {
        public int? Id { get; set; }
        public string Use_Ingredients { get; set; }
        public Suggestion_Ingredient_Products()
        {

        }
    }
    #endregion

    internal class AddIngredientsViewModels : BaseViewModels
    {
        private string _Title_Add_Ingredients;
        private string _Product_Name;
        /// <summary>
        /// Show_Result_Panel and Show_Result_Products always change together. Both become Visible
        /// when a search runs, and both become Hidden once a choice is made or the search text is
        /// blank.
        /// </summary>
        private Visibility _Show_Result_Panel;
        /// <summary>
        /// This is saved as ProductIngredient.Use_Quantity, together with the id and name of
        /// Selected_Unit_Product.
        /// </summary>
        private double _Use_Quantity;
        private Unit_Product _Selected_Unit_Product;
        private ObservableCollection<Unit_Product> _List_Unit;

        /// <summary>
        /// Holds the ingredient chosen from the search results. Its Id is written to both
        /// UnitCharge_Id and Id_Ingredient of a recipe row.
        /// </summary>
        private Ingredient _Selected_Item_Use_Ingredients;
        /// <summary>
        /// Holds the recipe row chosen from List_Product_Ingredients. Edit finds the row to update
        /// by this entity's Id.
        /// </summary>
        private ProductIngredient _Selected_Item_Ingredient;

        private ObservableCollection<Ingredient> _List_Ingredients;
        private ObservableCollection<ProductIngredient> _List_Product_Ingredients;
        /// <summary>
        /// Identifies the product whose recipe is edited. WindowLoaded filters rows by it, and Add
        /// writes it into each new row.
        /// </summary>
        public int Id_Product { get; set; }
        public double Use_Quantity { get => _Use_Quantity; set { _Use_Quantity = value; OnPropertyChanged("Use_Quantity"); } }
        public Unit_Product Selected_Unit_Product { get => _Selected_Unit_Product; set { _Selected_Unit_Product = value; OnPropertyChanged("Selected_Unit_Product"); } }
        public string Product_Name { get => _Product_Name; set { _Product_Name = value; OnPropertyChanged("Product_Name"); } }
        public Visibility Show_Result_Panel { get => _Show_Result_Panel; set { _Show_Result_Panel = value; OnPropertyChanged("Show_Result_Panel"); } }
        public Visibility Show_Result_Products { get => _Show_Result_Products; set { _Show_Result_Products = value; OnPropertyChanged("Show_Result_Products"); } }

        public string Title_Add_Ingredients { get => _Title_Add_Ingredients; set { _Title_Add_Ingredients = value; OnPropertyChanged("Title_Add_Ingredients"); } }
        public ObservableCollection<Unit_Product> List_Unit { get => _List_Unit; set { _List_Unit = value; OnPropertyChanged("List_Unit"); } }
        public Ingredient Selected_Item_Use_Ingredients
        {
            get => _Selected_Item_Use_Ingredients;
            set
            {
                _Selected_Item_Use_Ingredients = value;
                OnPropertyChanged("Selected_Item_Use_Ingredients");
                // Choosing a search result copies its name into Product_Name and hides both result
                // panels.
                if (Selected_Item_Use_Ingredients != null)
                {
                    Product_Name = Selected_Item_Use_Ingredients.Name_Ingredient;
                    Show_Result_Panel = Visibility.Hidden;
                    Show_Result_Products = Visibility.Hidden;
                }            
            }
        }
        public ProductIngredient Selected_Item_Ingredient
        {
            get => _Selected_Item_Ingredient;
            set
            {
                _Selected_Item_Ingredient = value;
                OnPropertyChanged("Selected_Item_Ingredient");
                // The ingredient is found through UnitCharge_Id, which Add and Edit fill with the
                // ingredient's Id. Assigning Selected_Item_Use_Ingredients then overwrites
                // Product_Name with the ingredient's current name. The name stored in
                // Use_Ingredients stays visible only when no ingredient matches.
                if (Selected_Item_Ingredient != null)
                {
                    
                    Product_Name = Selected_Item_Ingredient.Use_Ingredients;
                    Use_Quantity = Selected_Item_Ingredient.Use_Quantity;
                    Ingredient Select_Item_Use_Ingredients = DataProvider.Ins.Data.Ingredients.Where(c => c.Id == Selected_Item_Ingredient.UnitCharge_Id).SingleOrDefault();
                    if (Select_Item_Use_Ingredients != null)
                    {
                        Selected_Item_Use_Ingredients = Select_Item_Use_Ingredients;
                    }
                    // If no unit matches Unit_Id, the previous unit selection is kept.
                    Unit_Product Selected_Item_Unit_Product = DataProvider.Ins.Data.Unit_Product.Where(c => c.Id == Selected_Item_Ingredient.Unit_Id).SingleOrDefault();
                    if (Selected_Item_Unit_Product != null)
                    {
                        Selected_Unit_Product = Selected_Item_Unit_Product;
                    }
                    Show_Result_Panel = Visibility.Hidden;
                    Show_Result_Products = Visibility.Hidden;
                }
            }
        }
      
        public ObservableCollection<Ingredient> List_Ingredients { get => _List_Ingredients; set { _List_Ingredients = value; OnPropertyChanged("List_Ingredients"); } }


        public ObservableCollection<ProductIngredient> List_Product_Ingredients { get => _List_Product_Ingredients; set { _List_Product_Ingredients = value; OnPropertyChanged("List_Product_Ingredients"); } }

        public ICommand WindowLoaded { get; set; }
        public ICommand Auto_Search_Product { get; set; }

        public ICommand AddIngredientsProduct { get; set; }
        public ICommand EditIngredientsProduct { get; set; }
        public ICommand DeleteIngredientsProduct { get; set; }

        /// <summary>
        /// Clears every input. The two selections are set to null, and their setters skip all
        /// lookups for null.
        /// </summary>
        internal void Reset_Input()
        {
            Product_Name = "";
            Use_Quantity = 0;
            Selected_Unit_Product = null;
            Selected_Item_Use_Ingredients = null;
            Selected_Item_Ingredient = null;
        }
        /// <summary>
        /// Starts as Visible. Field initializers run before the constructor body wherever the field
        /// is declared.
        /// </summary>
        private Visibility _Show_Result_Products = Visibility.Visible;
        public AddIngredientsViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            },
            (p) =>
            {
                try
                {
                    // This default title stays when no product matches Id_Product. Otherwise it
                    // gains the product name and id, for example ending in "/ Id : 5" for product
                    // 5.
                    Title_Add_Ingredients = "Thêm Nguyên Vật Liệu ";
                    List_Ingredients = new ObservableCollection<Ingredient>();
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        // Only this title lookup uses a short-lived context. Everything after it
                        // reads through the shared DataProvider context.
                        Product_Categorys Products = data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                        if (Products != null)
                        {
                            Title_Add_Ingredients = "Thêm Nguyên Vật Liệu : " + Products.Vn_Product_Name + "/ Id : " + Products.Id;
                        }
                    }
                    List_Unit = new ObservableCollection<Unit_Product>(DataProvider.Ins.Data.Unit_Product);
                    List_Product_Ingredients = new ObservableCollection<ProductIngredient>(DataProvider.Ins.Data.ProductIngredients.Where(c => c.Id_Product == Id_Product));
                    Reset_Input();
                }
                catch (Exception E)
                {
                    // Any failure during loading is reported as a message box, and the remaining
                    // steps are skipped.
                    MessageBox.Show(E.Message);
                }
            });

            Auto_Search_Product = new RelayCommand<object>((p) =>
            {
                // Whenever CanExecute is queried, a blank or whitespace-only Product_Name also
                // hides both panels, even though the command itself never runs.
                if (string.IsNullOrEmpty(Product_Name))
                {
                    Show_Result_Products = Visibility.Hidden;
                    Show_Result_Panel = Visibility.Hidden;
                    return false;
                }
                else if (string.IsNullOrWhiteSpace(Product_Name))
                {
                    Show_Result_Products = Visibility.Hidden;
                    Show_Result_Panel = Visibility.Hidden;
                    return false;
                }
                return true;
            },
            (p) =>
            {
                Show_Result_Panel = Visibility.Visible;
                Show_Result_Products = Visibility.Visible;
                // The match ignores case and can fall anywhere in a name. The result list is not
                // ordered.
                List_Ingredients = new ObservableCollection<Ingredient>(DataProvider.Ins.Data.Ingredients.Where(c => c.Name_Ingredient.ToLower().Contains(Product_Name.ToLower())));
            });

            AddIngredientsProduct = new RelayCommand<object>((p) =>
            {
                if (string.IsNullOrEmpty(Product_Name))
                {
                    return false;
                }
                else if (string.IsNullOrWhiteSpace(Product_Name))
                {
                    return false;
                }
                else if (Selected_Item_Use_Ingredients == null)
                    return false;
                else if (string.IsNullOrEmpty(Use_Quantity.ToString()))
                    return false;
                else if (string.IsNullOrWhiteSpace(Use_Quantity.ToString()))
                    return false;
                else if (Selected_Unit_Product == null)
                {
                    return false;
                }

                return true;
            },
            (p) =>
            {
                // Rejects an ingredient that this product already uses. SingleOrDefault throws if
                // two such rows already exist.
                ProductIngredient Check_Ingredients = DataProvider.Ins.Data.ProductIngredients.Where(c => c.Id_Product == Id_Product && c.UnitCharge_Id == Selected_Item_Use_Ingredients.Id).SingleOrDefault();
                if (Check_Ingredients != null)
                {
                    MessageBox.Show("Nguyên Vật Liệu Đã Tồn Tại Trong Sản Phẩm Này !");
                }
                else
                {
                    ProductIngredient Add_New = new ProductIngredient();
                    Add_New.Id_Product = Id_Product;
                    Add_New.Use_Quantity = Use_Quantity;
                    Add_New.Unit_Id = Selected_Unit_Product.Id;
                    Add_New.Unit_Name = Selected_Unit_Product.Unit_Name;
                    Add_New.UnitCharge_Id = Selected_Item_Use_Ingredients.Id;
                    Add_New.Use_Ingredients = Selected_Item_Use_Ingredients.Name_Ingredient;
                    Add_New.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    Add_New.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    Add_New.Id_Ingredient = Selected_Item_Use_Ingredients.Id;
                    // The zone and charge-quantity fields are always filled with 0 or an empty
                    // string for rows added here.
                    Add_New.Id_Zone = 0;
                    Add_New.Name_Zone = "";
                    Add_New.UnitCharge_Quantity = 0;
                    Add_New.UnitCharge_Name = "";

                    DataProvider.Ins.Data.ProductIngredients.Add(Add_New);
                    DataProvider.Ins.Data.Entry(Add_New).State = EntityState.Added;
                    DataProvider.Ins.Data.SaveChanges();
                    // The new entity is appended to the list directly instead of reloading it.
                    List_Product_Ingredients.Add(Add_New);
                    Reset_Input();
                }
            });

            EditIngredientsProduct = new RelayCommand<object>((p) =>
            {
                // Edit is enabled only with a recipe row selected and the same inputs that Add
                // needs.
                if (this.Selected_Item_Ingredient == null) return false;
                else if (string.IsNullOrEmpty(Product_Name))
                {
                    return false;
                }
                else if (string.IsNullOrWhiteSpace(Product_Name))
                {
                    return false;
                }
                else if (Selected_Item_Use_Ingredients == null)
                    return false;
                else if (string.IsNullOrEmpty(Use_Quantity.ToString()))
                    return false;
                else if (string.IsNullOrWhiteSpace(Use_Quantity.ToString()))
                    return false;
                else if (Selected_Unit_Product == null)
                {
                    return false;
                }

                return true;
            },
            (p) =>
            {
                // The edit finds the row by id and overwrites its ingredient, unless another row of
                // the same product already uses that ingredient.
                ProductIngredient Check_Ingredients = DataProvider.Ins.Data.ProductIngredients.Where(c => c.Id == Selected_Item_Ingredient.Id).SingleOrDefault();
                if (Check_Ingredients == null)
                {
                    MessageBox.Show("Nguyên Vật Liệu Đã Không Tồn Tại Trong Sản Phẩm Này !");
                }
                else if (DataProvider.Ins.Data.ProductIngredients.Any(c => c.Id_Product == Check_Ingredients.Id_Product && c.Id != Check_Ingredients.Id && c.UnitCharge_Id == Selected_Item_Use_Ingredients.Id))
                {
                    MessageBox.Show("Nguyên Vật Liệu Đã Tồn Tại Trong Sản Phẩm Này !");
                }
                else
                {
                    Check_Ingredients.Use_Quantity = Use_Quantity;
                    Check_Ingredients.Unit_Id = Selected_Unit_Product.Id;
                    Check_Ingredients.Unit_Name = Selected_Unit_Product.Unit_Name;
                    Check_Ingredients.UnitCharge_Id = Selected_Item_Use_Ingredients.Id;
                    Check_Ingredients.Use_Ingredients = Selected_Item_Use_Ingredients.Name_Ingredient;
                    Check_Ingredients.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    Check_Ingredients.Id_Ingredient = Selected_Item_Use_Ingredients.Id;

                    // Check_Ingredients comes from the shared context, so it is the same object
                    // List_Product_Ingredients holds. The list is not rebuilt, and the row's
                    // fields change in place. Id_Product and the zone fields keep their stored
                    // values.
                    DataProvider.Ins.Data.Entry(Check_Ingredients).State = EntityState.Modified;
                    DataProvider.Ins.Data.SaveChanges();
                    Reset_Input();
                }
            });

            DeleteIngredientsProduct = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;

                return true;
            },
            (p) =>
            {
                // The parameter is expected to be the clicked Button, whose Tag holds the recipe
                // row's Id as text; Tag "7" targets row 7. There is no catch here, so a missing or
                // non-numeric Tag throws out of the command.
                Button Selected_Data = (Button)p;
                int Id_Ingredient = Convert.ToInt32((Selected_Data.Tag.ToString()));

                ProductIngredient Check_Ingredients = DataProvider.Ins.Data.ProductIngredients.Where(c => c.Id == Id_Ingredient).SingleOrDefault();
                if (Check_Ingredients == null)
                {
                    MessageBox.Show("Nguyên Vật Liệu Đã Không Tồn Tại Trong Sản Phẩm Này !");
                }
                else
                {
                    DataProvider.Ins.Data.ProductIngredients.Remove(Check_Ingredients);
                    DataProvider.Ins.Data.Entry(Check_Ingredients).State = EntityState.Deleted;
                    DataProvider.Ins.Data.SaveChanges();
                    // The shared context returns the tracked instance the list already holds,
                    // which lets Remove find it without a reload.
                    List_Product_Ingredients.Remove(Check_Ingredients);
                    Reset_Input();
                }
            });
        }
    }
}
