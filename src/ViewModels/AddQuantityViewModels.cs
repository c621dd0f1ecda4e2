/*
 * Records a sale of one product for a table from a quantity dialog. One command takes the quantity
 * from the clicked button's Tag, the other from the typed Cus_Product_Quantity; both then follow
 * the same path. That path reads the product and the signed-in staff, adds an order row, appends a
 * numbered line to List_Output_Orders and lowers the product's stock. It then saves once and
 * closes the window that WindowLoaded stored, so WindowLoaded must run before either command
 * executes.
 */
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class AddQuantityViewModels : BaseViewModels
    {
        /// <summary>
        /// Product key; both handlers look the product up by it, and the row found supplies the
        /// name and unit price copied into the order.
        /// </summary>
        public int Id_Product { get; set; }

        private int? _Cus_Product_Quantity;
        /// <summary>
        /// Bound to the typed quantity; Add_Product_Quantity_Ok stays disabled while it is null or
        /// not positive.
        /// </summary>
        public int? Cus_Product_Quantity
        {
            get { return _Cus_Product_Quantity; }
            set { _Cus_Product_Quantity = value; OnPropertyChanged("Cus_Product_Quantity"); }
        }
        /// <summary>
        /// Zero means the sale is not tied to a game; any other value is written to the order's
        /// Id_Game.
        /// </summary>
        public int Id_Game { get; set; }
        public int Id_Table { get; set; }
        public ListView ListView_Ouput_Orders { get; set; }
        public ICommand Add_Product_Quantity_Button { get; set; }
        public ICommand Add_Product_Quantity_Ok { get; set; }
        public ICommand WindowLoaded { get; set; }

        /// <summary>
        /// Not assigned in this class, so it must be set before a command executes; each new line
        /// is appended here with the next Stt.
        /// </summary>
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders { get; set; }

        
        /// <summary>
        /// Captured by WindowLoaded; both handlers close it after saving.
        /// </summary>
        private Window AddQuantityWindow { get; set; }


        public AddQuantityViewModels()
        {

            // The command parameter is expected to be the window itself, and it is stored so the
            // handlers can close it.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                if (p == null)
                    return false;
                return true;
            }, (p) =>
            {
                AddQuantityWindow = p as Window;
            });
            // Enabled only when the button's Tag parses to a positive number; a Tag of "3" adds
            // three units.
            Add_Product_Quantity_Button = new RelayCommand<object>((p) =>
            {
                Button bt = p as Button;
                if (Convert.ToInt32(bt.Tag.ToString()) <= 0)
                    return false;
                else if (string.IsNullOrEmpty(Id_Product.ToString()))
                {
                    MessageBox.Show("Sản phẩm bạn chọn không đúng !");
                    return false;
                }

                return true;
            }, (p) =>
            {

                Button bt = p as Button;
                // The Tag is parsed again here because CanExecute keeps no result.
                int add_quantity = Convert.ToInt32(bt.Tag.ToString());
                // SingleOrDefault returns null if no product has this id, and the initializer
                // below then throws.
                Product_Categorys product = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                Cus_Product_Category Selected_Product_Category_Item = new Cus_Product_Category()
                {
                    Id = product.Id,
                    Vn_Product_Name = product.Vn_Product_Name,
                    Kr_Product_Name = product.Kr_Product_Name,
                    Price_Ouput = product.Price_Ouput,
                    Product_Image = product.Product_Image,
                    Quantity = product.Quantity,
                    Unit_Product = product.Unit_Product
                };
                // A LoginWindow is created only to read its view model, the one every login
                // window shares (App.xaml), which holds the signed-in staff.
                LoginWindow Login_Window = new LoginWindow();
                LoginWindowViewModels Login_VM = Login_Window.DataContext as LoginWindowViewModels;
                // The sales login wins when present: with Id_Sale set, both the name and the id
                // come from the sale fields, otherwise from the login fields.
                string Staff_Name = Login_VM.Id_Sale != null ? Login_VM.Name_Sale : Login_VM.Name_Login;
                int? id_staff = Login_VM.Id_Sale != null ? Login_VM.Id_Sale : Login_VM.Id_Login;
                Cus_Ouput_Orders Billing_Item = new Cus_Ouput_Orders();
                // The two branches build the same order and differ only in whether Id_Game is
                // written.
                if (Id_Game == 0)
                {
                    Ouput_Orders Output_Orders_item;
                    // The line total is unit price times quantity, e.g. 15000 × 3 = 45000, and
                    // Price_Unit keeps the unit price so the total can be checked later.
                    Output_Orders_item = new Ouput_Orders()
                    {
                        Id_Product = Id_Product,
                        Id_Staff = id_staff,
                        Id_Table = Id_Table,
                        Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                        Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                        Product_Price = Selected_Product_Category_Item.Price_Ouput * add_quantity,
                        Product_Quantity = add_quantity,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Staff_Name = Staff_Name
                    };
                    Billing_Item.Output_Order = Output_Orders_item;

                    DataProvider.Ins.Data.Ouput_Orders.Add(Output_Orders_item);
                    // Reads the product again from the context; this is the instance whose
                    // Quantity is lowered and saved.
                    Product_Categorys selected_Product_Category_Item_Cs = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();

                    if (List_Output_Orders.Count > 0)
                        Billing_Item.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                    else
                        Billing_Item.Stt = 1;
                    List_Output_Orders.Add(Billing_Item);
                    // Stock drops by the sold amount, e.g. 10 − 3 = 7; nothing here stops it going
                    // below zero.
                    selected_Product_Category_Item_Cs.Quantity = selected_Product_Category_Item_Cs.Quantity - add_quantity;
                }
                else
                {
                    // Same steps as the branch above, with the order also linked to Id_Game.
                    Ouput_Orders Output_Orders_item;
                    Output_Orders_item = new Ouput_Orders()
                    {
                        Id_Product = Id_Product,
                        Id_Staff = id_staff,
                        Id_Table = Id_Table,
                        Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                        Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                        Product_Price = Selected_Product_Category_Item.Price_Ouput * add_quantity,
                        Product_Quantity = add_quantity,
                        Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                        Staff_Name = Staff_Name,
                        Id_Game = Id_Game
                    };
                    Billing_Item.Output_Order = Output_Orders_item;

                    DataProvider.Ins.Data.Ouput_Orders.Add(Output_Orders_item);

                    Product_Categorys selected_Product_Category_Item_Cs = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                    if (List_Output_Orders.Count > 0)
                        Billing_Item.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                    else
                        Billing_Item.Stt = 1;
                    List_Output_Orders.Add(Billing_Item);

                    selected_Product_Category_Item_Cs.Quantity = selected_Product_Category_Item_Cs.Quantity - add_quantity;
                }


                // One SaveChanges stores the new order and the stock change together.
                DataProvider.Ins.Data.SaveChanges();

                AddQuantityWindow.Close();
            });
            // Confirms a typed quantity; it must be non-null and above zero before the button
            // enables.
            Add_Product_Quantity_Ok = new RelayCommand<object>((p) =>
            {
                if (string.IsNullOrEmpty(Cus_Product_Quantity.ToString()))
                {
                    return false;
                }
                if (Cus_Product_Quantity <= 0)
                    return false;
                else if (string.IsNullOrEmpty(Id_Product.ToString()))
                {
                    MessageBox.Show("Sản phẩm bạn chọn không đúng !");
                    return false;
                }
                return true;

            }, (p) =>
            {
                // Any failure in lookup, saving or closing shows its message and leaves the dialog
                // open.
                try
                {
                    Product_Categorys product = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Id_Product).SingleOrDefault();
                    Cus_Product_Category Selected_Product_Category_Item = new Cus_Product_Category()
                    {
                        Id = product.Id,
                        Vn_Product_Name = product.Vn_Product_Name,
                        Kr_Product_Name = product.Kr_Product_Name,
                        Price_Ouput = product.Price_Ouput,
                        Product_Image = product.Product_Image,
                        Quantity = product.Quantity,
                        Unit_Product = product.Unit_Product
                    };
                    LoginWindow Login_Window = new LoginWindow();
                    LoginWindowViewModels Login_VM = Login_Window.DataContext as LoginWindowViewModels;
                    string Staff_Name = Login_VM.Id_Sale != null ? Login_VM.Name_Sale : Login_VM.Name_Login;
                    int? id_staff = Login_VM.Id_Sale != null ? Login_VM.Id_Sale : Login_VM.Id_Login;
                    Cus_Ouput_Orders Billing_Item = new Cus_Ouput_Orders();
                    if (Id_Game == 0)
                    {
                        Ouput_Orders Output_Orders_item;
                        // Cus_Product_Quantity is nullable, so the price product and stock
                        // subtraction are lifted operations; CanExecute has already required a
                        // positive value.
                        Output_Orders_item = new Ouput_Orders()
                        {
                            Id_Product = Id_Product,
                            Id_Staff = id_staff,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput * Cus_Product_Quantity,
                            Product_Quantity = Cus_Product_Quantity,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = Staff_Name
                        };
                        Billing_Item.Output_Order = Output_Orders_item;

                        DataProvider.Ins.Data.Ouput_Orders.Add(Output_Orders_item);

                        Product_Categorys selected_Product_Category_Item_Cs = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        // Same numbering rule as the button command: last Stt plus one, or 1 for
                        // an empty list.
                        if (List_Output_Orders.Count > 0)
                            Billing_Item.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else
                            Billing_Item.Stt = 1;

                        List_Output_Orders.Add(Billing_Item);

                        // Stock falls by the typed amount, e.g. 20 − 4 = 16.
                        selected_Product_Category_Item_Cs.Quantity = selected_Product_Category_Item_Cs.Quantity - Cus_Product_Quantity;
                    }
                    else
                    {
                        Ouput_Orders Output_Orders_item;
                        Output_Orders_item = new Ouput_Orders()
                        {
                            Id_Product = Id_Product,
                            Id_Staff = id_staff,
                            Id_Table = Id_Table,
                            Product_Name = Selected_Product_Category_Item.Vn_Product_Name,
                            Price_Unit = Selected_Product_Category_Item.Price_Ouput,
                            Product_Price = Selected_Product_Category_Item.Price_Ouput * Cus_Product_Quantity,
                            Product_Quantity = Cus_Product_Quantity,
                            Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                            Staff_Name = Staff_Name,
                            Id_Game = Id_Game
                        };
                        Billing_Item.Output_Order = Output_Orders_item;

                        DataProvider.Ins.Data.Ouput_Orders.Add(Output_Orders_item);

                        Product_Categorys selected_Product_Category_Item_Cs = DataProvider.Ins.Data.Product_Categorys.Where(c => c.Id == Selected_Product_Category_Item.Id).SingleOrDefault();
                        if (List_Output_Orders.Count > 0)
                            Billing_Item.Stt = List_Output_Orders.LastOrDefault().Stt + 1;
                        else
                            Billing_Item.Stt = 1;
                        List_Output_Orders.Add(Billing_Item);

                        selected_Product_Category_Item_Cs.Quantity = selected_Product_Category_Item_Cs.Quantity - Cus_Product_Quantity;
                    }

                    // Saves the order row and the new stock level in one call before the dialog
                    // closes.
                    DataProvider.Ins.Data.SaveChanges();

                    AddQuantityWindow.Close();
                }
                catch (Exception ex)
                {
                    // Only the message is shown.
                    MessageBox.Show(ex.Message);
                }

            });
        }
    }
}
