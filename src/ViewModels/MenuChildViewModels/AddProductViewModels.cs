/*
 * Backs a product management screen. WindowLoaded reads categories, units and products from
 * BilliardsDatabaseEntities into bindable collections and fills _categoryCache, which
 * CreateCusProduct and UpdateCusProduct read to name each product's category, so it must run
 * before any list is built. Picking a row through Selected_Item copies its values into the form
 * properties. The add, edit, delete, toggle and search commands each open their own database
 * context, write or query Product_Categorys, then patch or rebuild List_Product_Category. Add,
 * edit and delete then ask AddProductToGameViewModels.Instance to reload its menu.
 */
using Lorrovan.Models;
using Lorrovan.Webs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static AutoUpdaterDotNET.AutoUpdater;
using static System.Net.Mime.MediaTypeNames;

namespace Lorrovan.ViewModels.MenuChildViewModels
{
    internal class AddProductViewModels : BaseViewModels
    {
        private string _Vn_Product_Name;
        private string _Kr_Product_Name;
        private string _Search_Product_Key;
        private string _Product_Image;
        private int _Price_Output;
        private bool _Price_Input;
        private ObservableCollection<Menu_Categorys> _List_Category;
        private Menu_Categorys _Selected_Category_Item;
        private Unit_Product _Selected_Unit_Item;
        private Cus_Product_Category _Selected_Item;
        private Product_Area _Selected_Area;
        private ObservableCollection<Product_Area> _List_Area;
        private ObservableCollection<Cus_Product_Category> _List_Product_Category;
        private ObservableCollection<Unit_Product> _List_Unit;
        /// <summary>
        /// Category rows keyed by their Id, rebuilt in WindowLoaded, so building a product's
        /// Category_Name needs no database call.
        /// </summary>
        private Dictionary<int, Menu_Categorys> _categoryCache;
        /// <summary>
        /// Maps a stored image path to the string from LoadImage.LoadImageSource, so each path is
        /// loaded at most once for the life of this view model; entries are never removed.
        /// </summary>
        private Dictionary<string, string> _imageCache;

        public ObservableCollection<Menu_Categorys> List_Category
        {
            get => _List_Category; set
            {
                _List_Category = value;
                OnPropertyChanged("List_Category");
            }
        }
        public Menu_Categorys Selected_Category_Item
        {
            get => _Selected_Category_Item; set
            {
                _Selected_Category_Item = value;
                OnPropertyChanged("Selected_Category_Item");
            }
        }
        /// <summary>
        /// Chosen display area; its Id_Area is what Add and Edit write into the product's Active
        /// column.
        /// </summary>
        public Product_Area Selected_Area
        {
            get { return _Selected_Area; }
            set { _Selected_Area = value; OnPropertyChanged("Selected_Area"); }
        }

        private Nullable<double> _VAT_Product;
        public Nullable<double> VAT_Product
        {
            get { return _VAT_Product; }
            set { _VAT_Product = value; OnPropertyChanged("VAT_Product"); }
        }

        public ObservableCollection<Product_Area> List_Area
        {
            get { return _List_Area; }
            set { _List_Area = value; OnPropertyChanged("List_Area"); }
        }
        public string Search_Product_Key
        {
            get => _Search_Product_Key; set
            {
                _Search_Product_Key = value;
                OnPropertyChanged("Search_Product_Key");
            }
        }
        public string Product_Image
        {
            get => _Product_Image; set
            {
                _Product_Image = value;
                OnPropertyChanged("Product_Image");
            }
        }
        public string Vn_Product_Name
        {
            get => _Vn_Product_Name; set
            {
                _Vn_Product_Name = value;
                OnPropertyChanged("Vn_Product_Name");
            }
        }
        public string Kr_Product_Name
        {
            get => _Kr_Product_Name; set
            {
                _Kr_Product_Name = value;
                OnPropertyChanged("Kr_Product_Name");
            }
        }
        /// <summary>
        /// Form-side flag for the integer Price_Input column: it is read as 0 for false and any
        /// other number for true, and saved back as 1 or 0.
        /// </summary>
        public bool Price_Input
        {
            get => _Price_Input; set
            {
                _Price_Input = value;
                OnPropertyChanged("Price_Input");
            }
        }
        public int Price_Output
        {
            get => _Price_Output; set
            {
                _Price_Output = value;
                OnPropertyChanged("Price_Output");
            }
        }

        private Nullable<int> _Special_Price;
        public Nullable<int> Special_Price
        {
            get => _Special_Price; set
            {
                _Special_Price = value;
                OnPropertyChanged("Special_Price");
            }
        }

        /// <summary>
        /// Not sent to the database on add, which always stores 0; only Selected_Item loading and
        /// ClearForm set it.
        /// </summary>
        private int _Quantity = 0;
        public int Quantity
        {
            get => _Quantity; set
            {
                _Quantity = value;
                OnPropertyChanged("Quantity");
            }
        }

        /// <summary>
        /// Separate from the product's Active column, which Add and Edit fill from Selected_Area;
        /// in this class it is only reset by ClearForm.
        /// </summary>
        private bool _Active = true;
        public bool Active
        {
            get => _Active; set
            {
                _Active = value;
                OnPropertyChanged("Active");
            }
        }
        public Unit_Product Selected_Unit_Item
        {
            get => _Selected_Unit_Item; set
            {
                _Selected_Unit_Item = value;
                OnPropertyChanged("Selected_Unit_Item");
            }
        }
        public ObservableCollection<Cus_Product_Category> List_Product_Category
        {
            get => _List_Product_Category; set
            {
                _List_Product_Category = value;
                OnPropertyChanged("List_Product_Category");
            }
        }
        public ObservableCollection<Unit_Product> List_Unit
        {
            get => _List_Unit; set
            {
                _List_Unit = value;
                OnPropertyChanged("List_Unit");
            }
        }
        /// <summary>
        /// Setting a row fills every form field from it, so the edit command later writes back
        /// whatever is shown; setting null, as ClearForm does, changes only this property and
        /// leaves the fields as they are.
        /// </summary>
        public Cus_Product_Category Selected_Item
        {
            get => _Selected_Item; set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");

                if (Selected_Item != null)
                {
                    Vn_Product_Name = Selected_Item.Vn_Product_Name;
                    Kr_Product_Name = Selected_Item.Kr_Product_Name;
                    // Matches the unit by name, because products store Unit_Name text rather than
                    // an id; with no match the unit becomes null.
                    Selected_Unit_Item = List_Unit.FirstOrDefault(c => c.Unit_Name == Selected_Item.Unit_Product);
                    if (Selected_Item.Price_Input == 0) Price_Input = false; else Price_Input = true;
                    // Expects Price_Ouput and Quantity to hold values, since .Value on an empty
                    // nullable throws InvalidOperationException.
                    Price_Output = Selected_Item.Price_Ouput.Value;
                    Quantity = Selected_Item.Quantity.Value;
                    Product_Image = Selected_Item.Product_Image;
                    Special_Price = Selected_Item.Special_Price;
                    VAT_Product = Selected_Item.VAT_Product;
                    // If the category id is missing or not in the cache, the previous category
                    // selection is kept rather than cleared.
                    if (_categoryCache != null && Selected_Item.Category_Id.HasValue &&
                    _categoryCache.TryGetValue(Selected_Item.Category_Id.Value, out var category))
                    {
                        Selected_Category_Item = category;
                    }
                    // The stored Active value is looked up among the Id_Area values; for example 3
                    // selects the area with Id_Area 3, while a value not in List_Area gives null,
                    // and a following edit then saves 0.
                    var areaItem = List_Area.FirstOrDefault(c => c.Id_Area == Selected_Item.Active);
                    Selected_Area = areaItem;
                }
            }
        }

        public ICommand WindowLoaded { get; set; }
        public ICommand Detail_Ingredients { get; set; }
        public ICommand Add_Product_Category { get; set; }
        public ICommand Auto_Search_Product { get; set; }
        public ICommand Browse_Image_Command { get; set; }
        public ICommand Edit_Product_Category { get; set; }
        public ICommand Update_Active_Command { get; set; }
        public ICommand AddDetailProduct { get; set; }
        public ICommand Delete_This_Product { get; set; }

        public AddProductViewModels()
        {
            _categoryCache = new Dictionary<int, Menu_Categorys>();
            _imageCache = new Dictionary<string, string>();
            // Enabled only when a parameter is passed; the parameter must be a Button whose Tag
            // converts to the product id.
            Detail_Ingredients = new RelayCommand<Object>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    int Id_Product = System.Convert.ToInt32((p as Button).Tag);
                    AddIngredients wd = new AddIngredients();
                    var vm = wd.DataContext as AddIngredientsViewModels;
                    // The id is set before ShowDialog so the ingredient window's view model
                    // already knows its product while it is open.
                    vm.Id_Product = Id_Product;
                    wd.ShowDialog();
                    wd.Activate();
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });

            WindowLoaded = new RelayCommand<Object>((p) =>
            {
                return true;
            }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // The area list is built in code and not read from the database; its order
                        // is not the order of the ids, and each id matches a branch of the
                        // Name_Area mapping in CreateCusProduct.
                        List_Area = new ObservableCollection<Product_Area>
                        {
                             new Product_Area { Id_Area = 0, Name_Area = "Bar / Thu Ngân" },
                             new Product_Area { Id_Area = 5, Name_Area = "Bếp / Thu Ngân" },
                             new Product_Area { Id_Area = 1, Name_Area = "Bếp" },
                             new Product_Area { Id_Area = 3, Name_Area = "Bar" },
                             new Product_Area { Id_Area = 4, Name_Area = "Thu Ngân" },
                             new Product_Area { Id_Area = 2, Name_Area = "Tất Cả" },
                        };
                        // Newest categories first, ordered by descending Id.
                        var menu_categorys = db.Menu_Categorys.OrderByDescending(c => c.Id).ToList();
                        List_Category = new ObservableCollection<Menu_Categorys>(menu_categorys);
                        // Cleared before refilling, so a second load drops categories that no
                        // longer exist and keeps one entry per Id.
                        _categoryCache.Clear();
                        foreach (var cat in menu_categorys)
                        {
                            _categoryCache[cat.Id] = cat;
                        }
                        // Units are loaded before any product row can be selected, because the
                        // Selected_Item setter searches List_Unit.
                        List_Unit = new ObservableCollection<Unit_Product>(db.Unit_Product.ToList());
                        // Products are converted only after _categoryCache is filled, because
                        // CreateCusProduct reads it to set Category_Name.
                        var product_categorys = db.Product_Categorys.OrderByDescending(c => c.Id).ToList();
                        List_Product_Category = new ObservableCollection<Cus_Product_Category>();
                        foreach (var product in product_categorys)
                        {
                            var cusProduct = CreateCusProduct(product);
                            List_Product_Category.Add(cusProduct);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            });

            Browse_Image_Command = new RelayCommand<Object>((p) =>
            {
                return true;
            }, (p) =>
            {
                try
                {
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                    openFileDialog.DefaultExt = ".jpg";
                    openFileDialog.RestoreDirectory = true;
                    openFileDialog.Filter = "Image Files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All Files (*.*)|*.*";

                    if (openFileDialog.ShowDialog() == true)
                    {
                        // Seconds since the Unix epoch from the application clock, appended to the
                        // file name so repeated picks of one file get distinct names; for example
                        // cola.png at 1000 seconds becomes cola1000.png.
                        var unixTimestamp = System.Convert.ToInt32((PreciseClockService.Instance.CurrentTime.DateTime - new System.DateTime(1970, 1, 1)).TotalSeconds);
                        string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                        string fileExtension = System.IO.Path.GetExtension(openFileDialog.FileName);
                        string newFileName = $"{fileNameWithoutExtension}{unixTimestamp}{fileExtension}";

                        // The copy goes into an Images folder under the current working directory,
                        // so the stored path depends on where the program was started.
                        string destinationPath = System.IO.Path.Combine(Environment.CurrentDirectory + @"\Images\", newFileName);
                        // Compared in lower case, so .PNG and .Jpg also count as images; any other
                        // extension is copied unchanged.
                        bool isImageFile = fileExtension.ToLower() == ".jpg" ||
                                          fileExtension.ToLower() == ".jpeg" ||
                                          fileExtension.ToLower() == ".png" ||
                                          fileExtension.ToLower() == ".bmp";

                        if (isImageFile)
                        {
                            // Returns a success flag; on false the original file is copied
                            // instead, so a path is stored either way.
                            bool success = ImageOptimizer.OptimizeImage(openFileDialog.FileName, destinationPath, 800, 800, 80L);

                            if (success)
                            {
                                var optimizedSize = new System.IO.FileInfo(destinationPath).Length;
                                var originalFileInfo = new System.IO.FileInfo(openFileDialog.FileName);
                                // Example: a 2,000,000 byte original saved as 500,000 bytes gives
                                // 1,500,000 saved bytes, 75.0%, shown as 1.9 MB and 488.3 KB.
                                var savedBytes = originalFileInfo.Length - optimizedSize;

                                // If the result is not smaller, no message is written, but the
                                // optimized file is still used.
                                if (savedBytes > 0)
                                {
                                    double savingsPercent = (double)savedBytes / originalFileInfo.Length * 100;
                                    string message = $"Ảnh đã được tối ưu hóa!\n" +
                                                   $"Kích thước gốc: {FormatFileSize(originalFileInfo.Length)}\n" +
                                                   $"Sau tối ưu: {FormatFileSize(optimizedSize)}\n" +
                                                   $"Tiết kiệm: {savingsPercent:F1}%";
                                    // The summary goes only to the console; the user sees no
                                    // dialog on success.
                                    Console.WriteLine("[AddProduct] " + message);
                                }
                                Product_Image = destinationPath;
                            }
                            else
                            {
                                // Fallback: copy trực tiếp nếu không tối ưu được
                                System.IO.File.Copy(openFileDialog.FileName, destinationPath, true);
                                Product_Image = destinationPath;
                                Console.WriteLine("[AddProduct] Không thể tối ưu, đã copy ảnh gốc");
                            }
                        }
                        else
                        {
                            // Không phải ảnh JPG/PNG/BMP, copy như thường
                            System.IO.File.Copy(openFileDialog.FileName, destinationPath, true);
                            Product_Image = destinationPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the dialog, optimizing or copying leaves Product_Image
                    // unchanged.
                    System.Windows.MessageBox.Show($"Lỗi khi xử lý ảnh: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Console.WriteLine($"[AddProduct] Error: {ex.Message}");
                }
            });

            Delete_This_Product = new RelayCommand<Object>((p) =>
            {
                return true;
            }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // The parameter must be a Button whose Tag holds the product id.
                        int Id_Product = Convert.ToInt32((p as Button).Tag);
                        Product_Categorys product_Categorys = db.Product_Categorys.Find(Id_Product);
                        if (product_Categorys != null)
                        {
                            // Asks for confirmation only when the product exists; nothing is
                            // removed unless the answer is Yes.
                            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("Bạn chắc chắn muốn xóa chứ ?", "????", System.Windows.MessageBoxButton.YesNo);
                            if (messageBoxResult == System.Windows.MessageBoxResult.Yes)
                            {
                                db.Product_Categorys.Remove(product_Categorys);
                                db.SaveChanges();
                                // The row is removed from the list by id only after SaveChanges
                                // succeeds, so the list matches the database.
                                var cusProduct = List_Product_Category.FirstOrDefault(c => c.Id == Id_Product);
                                if (cusProduct != null)
                                {
                                    List_Product_Category.Remove(cusProduct);
                                }
                            }
                        }
                        // Runs after every delete attempt, including when the product was not
                        // found or the user chose No.
                        AddProductToGameViewModels.Instance.ReloadMenuAfterCommand();
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.MessageBox.Show(System.Convert.ToString(ex.Message));
                    }
                }
            });

            // Enabled only with a non-null product, though the window is opened without using it.
            AddDetailProduct = new RelayCommand<Cus_Product_Category>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    AddDetailProductWindow wd = new AddDetailProductWindow();
                    wd.ShowActivated = true;
                    wd.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(System.Convert.ToString(ex.Message));
                }
            });

            Update_Active_Command = new RelayCommand<Object>((p) =>
            {
                return true;
            }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // A checked box gives 1 and an unchecked one 0, written into the same
                        // Active column that Add and Edit fill with an area id;
                        // List_Product_Category is not updated here.
                        byte Active;
                        if ((p as CheckBox).IsChecked.Value)
                            Active = 1;
                        else
                            Active = 0;
                        // The parameter must be a CheckBox whose Tag holds the product id.
                        int Id = Convert.ToInt32((p as CheckBox).Tag.ToString());
                        Product_Categorys product_Categorys = db.Product_Categorys.Find(Id);
                        if (product_Categorys != null)
                        {
                            product_Categorys.Active = Active;
                            db.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            });

            Add_Product_Category = new RelayCommand<Object>((p) =>
            {
                // Enabled only with a category and a unit chosen and at least one of the two names
                // filled in.
                if (Selected_Category_Item == null || Selected_Unit_Item == null)
                    return false;

                if (string.IsNullOrEmpty(Vn_Product_Name) && string.IsNullOrEmpty(Kr_Product_Name))
                    return false;

                // A duplicate needs both names equal; the check covers only rows now in
                // List_Product_Category, which after a search holds just the matches.
                bool isDuplicate = List_Product_Category.Any(c =>
                    c.Kr_Product_Name == Kr_Product_Name && c.Vn_Product_Name == Vn_Product_Name);

                return !isDuplicate;
            }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // With no area chosen the product is saved with 0.
                        int areaValue = Selected_Area?.Id_Area ?? 0;
                        var newProduct = new Product_Categorys
                        {
                            Vn_Product_Name = Vn_Product_Name,
                            Kr_Product_Name = Kr_Product_Name,
                            Price_Input = Price_Input == true ? 1 : 0,
                            Price_Ouput = Price_Output,
                            Quantity = 0,
                            Product_Image = Product_Image,
                            Unit_Product = Selected_Unit_Item.Unit_Name,
                            VAT_Product = VAT_Product,
                            Special_Price = Special_Price,
                            Active = areaValue,
                            Category_Id = Selected_Category_Item.Id,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                        };

                        // SaveChanges runs before the list item is built so the new product's
                        // generated Id is copied into it.
                        db.Product_Categorys.Add(newProduct);
                        db.SaveChanges();
                        var cusProduct = CreateCusProduct(newProduct);
                        // Inserted at the top to keep the list's newest-first order without
                        // reloading it.
                        List_Product_Category.Insert(0, cusProduct);
                        // The form is cleared only after a successful save; category, unit and
                        // area selections are not reset by ClearForm.
                        ClearForm();
                        AddProductToGameViewModels.Instance.ReloadMenuAfterCommand();
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            });

            Edit_Product_Category = new RelayCommand<Object>((p) =>
            {
                // Enabled only with a row selected and at least one name filled in; a unit must
                // also be selected, or the save throws and shows the message.
                if (Selected_Item == null)
                    return false;
                if (string.IsNullOrEmpty(Vn_Product_Name) && string.IsNullOrEmpty(Kr_Product_Name))
                    return false;

                return true;
            }, (p) =>
            {
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        int areaValue = Selected_Area?.Id_Area ?? 0;
                        var product = db.Product_Categorys.Find(Selected_Item.Id);
                        if (product != null)
                        {
                            // Both prices are read before the entity is overwritten, so the old
                            // and new values can be passed to NotificationEvents.PriceChanged
                            // after the save.
                            long? oldOutput = product.Price_Ouput != null ? (long?)product.Price_Ouput : null;
                            long? oldSpecial = product.Special_Price != null ? (long?)product.Special_Price : null;

                            product.Vn_Product_Name = Vn_Product_Name;
                            product.Kr_Product_Name = Kr_Product_Name;
                            product.Price_Input = Price_Input == true ? 1 : 0;
                            product.Price_Ouput = Price_Output;
                            product.Product_Image = Product_Image;
                            product.VAT_Product = VAT_Product;
                            // With no category selected the product is stored with Category_Id 0.
                            product.Category_Id = Selected_Category_Item?.Id ?? 0;
                            product.Unit_Product = Selected_Unit_Item.Unit_Name;
                            product.Active = areaValue;
                            product.Special_Price = Special_Price;

                            db.SaveChanges();
                            var current_staff = NotificationEvents.CurrentStaff();
                            NotificationEvents.PriceChanged("Giá bán", product.Vn_Product_Name, oldOutput, (long?)product.Price_Ouput, current_staff);
                            NotificationEvents.PriceChanged("Giá đặc biệt", product.Vn_Product_Name, oldSpecial, (long?)product.Special_Price, current_staff);
                            // Updates the selected list object in place, so the row already in
                            // List_Product_Category shows the new values without a reload.
                            UpdateCusProduct(Selected_Item, product);
                            ClearForm();
                            AddProductToGameViewModels.Instance.ReloadMenuAfterCommand();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
            });

            Auto_Search_Product = new RelayCommand<Object>((p) => true, (p) =>
            {
                try
                {
                    using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                    {
                        List<Product_Categorys> product_Categorys;

                        // An empty key lists every product; otherwise a product matches when
                        // either name contains the key, newest first.
                        if (string.IsNullOrEmpty(Search_Product_Key))
                        {
                            product_Categorys = db.Product_Categorys
                                .OrderByDescending(c => c.Id)
                                .ToList();
                        }
                        else
                        {
                            product_Categorys = db.Product_Categorys
                                .Where(c => (c.Vn_Product_Name != null && c.Vn_Product_Name.Contains(Search_Product_Key)) ||
                                           (c.Kr_Product_Name != null && c.Kr_Product_Name.Contains(Search_Product_Key)))
                                .OrderByDescending(c => c.Id)
                                .ToList();
                        }

                        // The list is replaced with a new collection rather than cleared, and the
                        // property setter sends one change notice for it.
                        List_Product_Category = new ObservableCollection<Cus_Product_Category>();
                        foreach (var product in product_Categorys)
                        {
                            var cusProduct = CreateCusProduct(product);
                            List_Product_Category.Add(cusProduct);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            });
        }

        /// <summary>
        /// Copies a database row into the display type, turning the image path into a cached image
        /// string and adding the area label and category name.
        /// </summary>
        private Cus_Product_Category CreateCusProduct(Product_Categorys product)
        {
            var cusProduct = new Cus_Product_Category
            {
                Id = product.Id,
                Kr_Product_Name = product.Kr_Product_Name,
                Vn_Product_Name = product.Vn_Product_Name,
                Price_Ouput = product.Price_Ouput,
                Quantity = product.Quantity,
                Unit_Product = product.Unit_Product,
                Price_Input = product.Price_Input,
                Category_Id = product.Category_Id,
                Active = product.Active,
                Special_Price = product.Special_Price,
                VAT_Product = product.VAT_Product,
                Product_Image = GetCachedImageSource(product.Product_Image),
            };
            // Values 1 to 5 get their own label; any other value, 0 included, falls through to
            // "Bar / Thu Ngân", matching the area list entry with Id_Area 0.
            cusProduct.Name_Area = product.Active == 1 ? "Bếp" : product.Active == 2 ? "Tất Cả" : product.Active == 3 ? "Bar" : product.Active == 4 ? "Thu Ngân" : product.Active == 5 ? "Bếp / Thu Ngân" : "Bar / Thu Ngân";
            // Category_Name is set only when the category is in _categoryCache; otherwise it keeps
            // its default.
            if (product.Category_Id.HasValue &&
                _categoryCache.TryGetValue(product.Category_Id.Value, out var category))
            {
                cusProduct.Category_Name = category.Vn_Category_Name;
            }

            return cusProduct;
        }

        /// <summary>
        /// Copies an edited row onto an existing display object with the same mapping as
        /// CreateCusProduct, except Id, which is unchanged.
        /// </summary>
        private void UpdateCusProduct(Cus_Product_Category cusProduct, Product_Categorys product)
        {
            cusProduct.Vn_Product_Name = product.Vn_Product_Name;
            cusProduct.Kr_Product_Name = product.Kr_Product_Name;
            cusProduct.Category_Id = product.Category_Id;
            cusProduct.Price_Input = product.Price_Input;
            cusProduct.Price_Ouput = product.Price_Ouput;
            cusProduct.Quantity = product.Quantity;
            cusProduct.VAT_Product = product.VAT_Product;
            cusProduct.Special_Price = product.Special_Price;
            cusProduct.Product_Image = GetCachedImageSource(product.Product_Image);
            cusProduct.Unit_Product = product.Unit_Product;
            cusProduct.Active = product.Active;
            cusProduct.Name_Area = product.Active == 1 ? "Bếp" : product.Active == 2 ? "Tất Cả" : product.Active == 3 ? "Bar" : product.Active == 4 ? "Thu Ngân" : product.Active == 5 ? "Bếp / Thu Ngân" : "Bar / Thu Ngân";
            if (product.Category_Id.HasValue && _categoryCache.TryGetValue(product.Category_Id.Value, out var category))
            {
                cusProduct.Category_Name = category.Vn_Category_Name;
            }
        }

        /// <summary>
        /// An empty or null path returns null without touching the cache.
        /// </summary>
        private string GetCachedImageSource(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return null;

            // A path seen before returns its stored value, including a stored null, so a failed
            // load is not retried.
            if (_imageCache.TryGetValue(imagePath, out string cachedSource))
                return cachedSource;

            var imageSource = LoadImage.LoadImageSource(imagePath)?.ToString();
            _imageCache[imagePath] = imageSource;
            return imageSource;
        }

        /// <summary>
        /// Resets only the entered values and Selected_Item; List_Product_Category and the
        /// category, unit and area selections stay as they are.
        /// </summary>
        private void ClearForm()
        {
            Vn_Product_Name = null;
            Kr_Product_Name = null;
            Price_Input = false;
            Price_Output = 0;
            Quantity = 0;
            Active = true;
            Selected_Item = null;
            Product_Image = null;
            VAT_Product = null;
            Special_Price = null;
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", and
        /// 1048576 gives "1.0 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            else
                return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
