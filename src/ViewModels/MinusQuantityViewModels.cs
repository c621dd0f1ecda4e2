/*
 * Handles a return against one order line. It lowers the line's quantity and price, adds the items
 * back to product and ingredient stock, and records a Return_Products row in one save. It then
 * prints a return slip on the printers named in Fixed_Cost rows, closes the dialog and refreshes
 * the table. WindowLoaded has to run first: it stores the window that both return commands close,
 * and it sets the note and count that their checks read. The button command takes a negative
 * change from the clicked Button's Tag, while the Ok command subtracts a positive count typed into
 * Cus_Product_Quantity. Both commands then follow the same save-print-close-refresh sequence, and
 * each builds its slip with CreateFlowDocument.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorrovan.Models;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// View model behind the return dialog. It holds the typed count and reason, the id of the
    /// Ouput_Orders row being reduced, and the window to close once a return goes through.
    /// </summary>
    class MinusQuantityViewModels:BaseViewModels
    {
        /// <summary>
        /// Count for the Ok path. It is nullable so it can be set back to null after each attempt,
        /// which keeps the Ok command disabled until a fresh value is entered.
        /// </summary>
        private int? _Cus_Product_Quantity;
        /// <summary>
        /// Reason for the return. Both return commands stay disabled while it is blank after
        /// trimming. It is stored on the Return_Products row and printed under the product on the
        /// slip.
        /// </summary>
        private string _Return_Product_Note;

        public string Return_Product_Note
        {
            get => _Return_Product_Note;
            set { _Return_Product_Note = value; OnPropertyChanged("Return_Product_Note"); }
        }
        /// <summary>
        /// Id of the order line to reduce. The button path treats 0 as no line chosen and stays
        /// disabled. CreateFlowDocument also reads it to find the product name it prints.
        /// </summary>
        public int Id_Ouput_Orders { get; set; }
        public int? Cus_Product_Quantity
        {
            get => _Cus_Product_Quantity;
            set { _Cus_Product_Quantity = value; OnPropertyChanged("Cus_Product_Quantity"); }
        }

        public ListView ListView_Ouput_Orders { get; set; }
        /// <summary>
        /// Runs with the clicked Button as its parameter. The Button's Tag must hold a negative
        /// whole number, which is the signed change applied to the order line.
        /// </summary>
        public ICommand Minus_Product_Quantity_Button { get; set; }
        /// <summary>
        /// Runs the return using the count typed into Cus_Product_Quantity instead of a Tag value.
        /// </summary>
        public ICommand Minus_Product_Quantity_Ok { get; set; }
        public ICommand WindowLoaded { get; set; }
        
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders { get; set; }
        
        /// <summary>
        /// Set from the WindowLoaded parameter and closed after a successful return. It stays null
        /// until the load command has run.
        /// </summary>
        Window AddQuantityWindow { get; set; }

        public MinusQuantityViewModels()
        {
            // Enabled only for a non-null parameter. It resets the note to an empty string, so the
            // Trim calls in the other checks work on a string. It sets the count to 0, so Ok stays
            // disabled until a positive count is typed. It keeps the parameter as the dialog
            // window; the cast gives null if the parameter is not a Window.
            WindowLoaded = new RelayCommand<Object>((p => { if (p == null) return false; return true; }), (p =>
            {
                Return_Product_Note = "";
                Cus_Product_Quantity =0;
                AddQuantityWindow = p as Window;
            }));

            
            Minus_Product_Quantity_Button = new RelayCommand<Object>((p =>
            {
              
                var button = p as Button;
                // The Tag is parsed on every re-query of the command. A Tag of 0 or more disables
                // the button, so only decreases such as -1 or -2 can run.
                if (Convert.ToInt32(button.Tag.ToString()) >= 0) return false;
                        
                
                // Id 0 means no order line is selected, and the note must hold more than
                // whitespace.
                if (Id_Ouput_Orders == 0) return false;
                if (Return_Product_Note.Trim() == "") return false;
                return true;
            }), (p =>
            {
                // Each run opens its own context. The single SaveChanges call below writes every
                // change, and the context is disposed when the block ends, after the refresh.
                using (var db = new BilliardsDatabaseEntities())
                {
                    var button = p as Button;
                    // _Quantity stays negative through this whole path. Adding it shrinks the
                    // order line, and subtracting it grows product and ingredient stock.
                    int _Quantity = Convert.ToInt32(button.Tag.ToString());
                    // SingleOrDefault gives null when no row has this id. All changes are then
                    // skipped and only the table refresh runs.
                    var Ouput_Order_Item = db.Ouput_Orders.Where(c => c.Id == Id_Ouput_Orders).SingleOrDefault();

                    // A login window is constructed only to read the staff fields from its view
                    // model. Id_Sale and Name_Sale end up on the return record.
                    New_Login_Window New_Login_Window_Ins = new New_Login_Window();
                    LoginWindowViewModels New_Login_Window_Ins_Data = New_Login_Window_Ins.DataContext as LoginWindowViewModels;
                    string Name_Staff = New_Login_Window_Ins_Data.Id_Sale == null ? New_Login_Window_Ins_Data.Name_Login : New_Login_Window_Ins_Data.Name_Sale;
                    // Convert.ToInt32 turns a null Id_Table into 0. So ID_Table is 0 when the
                    // order line is missing, and that 0 still reaches the refresh at the end.
                    int ID_Table = Convert.ToInt32(Ouput_Order_Item?.Id_Table);

                    if (Ouput_Order_Item != null)
                    {
                        // Rejects a return larger than what the line holds. With 3 on the line and
                        // a Tag of -5, 3 + (-5) = -2, so the message is shown, nothing is saved
                        // and the dialog stays open.
                        if (Ouput_Order_Item.Product_Quantity + _Quantity < 0)
                        {
                            MessageBox.Show("Số lượng trả lớn hơn số lượng đang bán !");
                        }
                        else
                        {
                            // Picks the printing branch below. It stays 0 when the product row is
                            // missing or when the product's Active is outside 1 to 5.
                            int Status_Print_Type = 0;

                            // The product row supplies the category, Vietnamese name and stock
                            // count. When it is missing, no return record or stock change is made,
                            // but SaveChanges, printing and closing still run.
                            Product_Categorys Check_Product_Exis = db.Product_Categorys
                                .Where(c => c.Id == Ouput_Order_Item.Id_Product)
                                .SingleOrDefault();
                            if (Check_Product_Exis != null)
                            {
                                Return_Products Return_Product_Data_Model = new Return_Products();
                                Return_Product_Data_Model.Id_Category = Check_Product_Exis.Category_Id;
                                Return_Product_Data_Model.Id_Product = Check_Product_Exis.Id;
                                Return_Product_Data_Model.Name_Product = Check_Product_Exis.Vn_Product_Name;
                                // Negating the change gives a positive count, so a Tag of -2
                                // stores 2.
                                Return_Product_Data_Model.Quantity_Product = -_Quantity;
                                Return_Product_Data_Model.Reason_Product = Return_Product_Note;
                                // Keeps the line's quantity from before this return, because that
                                // value is overwritten further down.
                                Return_Product_Data_Model.Current_Quantity = Ouput_Order_Item.Product_Quantity;
                                // Created and edited times come from two reads of
                                // PreciseClockService's current time.
                                Return_Product_Data_Model.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                Return_Product_Data_Model.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                Return_Product_Data_Model.Id_Staff = New_Login_Window_Ins_Data.Id_Sale;
                                Return_Product_Data_Model.Name_Staff = New_Login_Window_Ins_Data.Name_Sale;
                                Return_Product_Data_Model.Id_Table = Ouput_Order_Item.Id_Table;

                                db.Return_Products.Add(Return_Product_Data_Model);
                                db.Entry(Return_Product_Data_Model).State = System.Data.Entity.EntityState.Added;

                                // Materialising the recipe rows into a list finishes that query
                                // before the loop runs more queries on the same context.
                                List<ProductIngredient> ProductIngredientItem = new List<ProductIngredient>(db.ProductIngredients
                                    .Where(c => c.Id_Product == Check_Product_Exis.Id));

                                foreach (ProductIngredient ingredientProduct in ProductIngredientItem)
                                {
                                    var IngredientItem = db.Ingredients
                                        .Where(c => c.Id == ingredientProduct.Id_Ingredient)
                                        .FirstOrDefault();


                                    // Gives each ingredient back its share. Subtracting
                                    // Use_Quantity times a negative change adds to stock: 0.5 per
                                    // item with _Quantity -2 adds 1.0.
                                    IngredientItem.Current_Quantity = IngredientItem.Current_Quantity - (ingredientProduct.Use_Quantity * _Quantity);

                                }

                                // The price is recomputed from the same sum used for the new
                                // quantity on the next line, so the two agree. Example: 3 items at
                                // 20000 reduced by 2 gives 1 × 20000 = 20000.
                                Ouput_Order_Item.Product_Price = (Ouput_Order_Item.Product_Quantity + _Quantity) *
                                                                 Ouput_Order_Item.Price_Unit;
                                Ouput_Order_Item.Product_Quantity = Ouput_Order_Item.Product_Quantity + _Quantity;
                                // Active receives the signed change, negative here. The Ok path
                                // stores its change with the same negative sign.
                                Ouput_Order_Item.Active = _Quantity;
                                // Subtracting the negative change returns the items to product
                                // stock: 10 - (-2) = 12.
                                Check_Product_Exis.Quantity = Check_Product_Exis.Quantity - _Quantity;

                                // The product's Active value from 1 to 5 is copied into the print
                                // type, which decides which printers get the slip.
                                if (Check_Product_Exis.Active == 1)
                                {
                                    Status_Print_Type = 1;
                                }

                                else if (Check_Product_Exis.Active == 2)
                                {
                                    Status_Print_Type = 2;
                                }

                                else if (Check_Product_Exis.Active == 3)
                                {
                                    Status_Print_Type = 3;
                                }
                                else if (Check_Product_Exis.Active == 4)
                                {
                                    Status_Print_Type = 4;
                                }
                                else if (Check_Product_Exis.Active == 5)
                                {
                                    Status_Print_Type = 5;
                                }
                                
                                
                            }

                            // Writes the return record and the order, product and ingredient
                            // changes in one call. Printing only starts afterwards, so a printing
                            // problem does not undo the return.
                            db.SaveChanges();

                            // Fixed_Cost rows serve as the printer table here: Reason_Price
                            // selects the role and Reason_Name holds the print queue name.
                            var items = db.Fixed_Cost;
                        
                            ObservableCollection<Fixed_Cost> List_Reason_Price_Data = new ObservableCollection<Fixed_Cost>(items);

                            string Package_Product_Printer_Name = ""; // Gói hàng
                            string Drink_Product_Printer_Name = "";   // Nước uống
                            string Foot_Product_Printer_Name = "";    // Đồ ăn

                            if (List_Reason_Price_Data.Count != 0)
                            {
                                // Reason_Price 0 sets the package printer, 1 the drink printer,
                                // and any other value the food printer. When several rows share a
                                // role, the last one read wins.
                                foreach (var model in List_Reason_Price_Data)
                                {
                                    if (model.Reason_Price == 0)
                                    {
                                        Package_Product_Printer_Name = model.Reason_Name;
                                    }
                                    else if (model.Reason_Price == 1)
                                    {
                                        Drink_Product_Printer_Name = model.Reason_Name;
                                    }
                                    else
                                    {
                                        Foot_Product_Printer_Name = model.Reason_Name;
                                    }
                                }
                            }


                            
                            
                            // Print types map to printers as follows. Type 0 uses the package
                            // printer, then also the food printer if one is named. Type 1 uses the
                            // drink printer, 3 the package printer and 4 the food printer. Type 2
                            // tries all three and 5 tries drink and food. Types 0, 1, 3 and 4
                            // print only when their printer name is set; otherwise no later branch
                            // matches and nothing prints.
                            if (Package_Product_Printer_Name != ""  && Package_Product_Printer_Name != null && Status_Print_Type == 0)
                            {
                                PrintDialog printDlg_A4 = new PrintDialog();
                                // A queue on the local print server is opened by name.
                                // PrintDocument then sends the job straight to that printer
                                // without showing the dialog.
                                printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Package_Product_Printer_Name);

                                // Passing null keeps the logged-in staff name on the slip. The
                                // negative change is printed as its absolute value.
                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                                
                                // The food copy is only attempted after the package slip has been
                                // sent, and only when a food printer is named.
                                if (!string.IsNullOrEmpty(Foot_Product_Printer_Name))
                                {
                                    PrintDialog printDlg_Own_A4 = new PrintDialog();
                                    printDlg_Own_A4.PrintQueue = new PrintQueue(new PrintServer(), Foot_Product_Printer_Name);

                                    var _Select_Print_Itemt = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Itemt.Name = "FlowDoc";
                                    var document_own_A4 = _Select_Print_Itemt as IDocumentPaginatorSource;
                                    printDlg_Own_A4.PrintDocument(document_own_A4.DocumentPaginator, "");
                                }
                                
                            }
                            else if (Drink_Product_Printer_Name != "" && Drink_Product_Printer_Name != null && Status_Print_Type == 1)
                            {
                                PrintDialog printDlg_A5 = new PrintDialog();
                                printDlg_A5.PrintQueue = new PrintQueue(new PrintServer(), Drink_Product_Printer_Name);

                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A5 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A5.PrintDocument(document_A5.DocumentPaginator, "");
                            }
                            else if (Package_Product_Printer_Name != "" &&  Package_Product_Printer_Name != null && Status_Print_Type == 3)
                            {
                                PrintDialog printDlg_A4 = new PrintDialog();
                                printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Package_Product_Printer_Name);

                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                            }
                            
                            else if (Foot_Product_Printer_Name != "" &&  Foot_Product_Printer_Name !=null && Status_Print_Type == 4)
                            {
                                PrintDialog printDlg_A3 = new PrintDialog();
                                printDlg_A3.PrintQueue = new PrintQueue(new PrintServer(), Foot_Product_Printer_Name);

                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A3 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A3.PrintDocument(document_A3.DocumentPaginator, "");
                            }
                        
                            else if (Status_Print_Type == 2)
                            {
                                // In the multi-printer types, each printer has its own try block
                                // and the names are not checked first. A failing queue skips only
                                // that printer, and the next one is still tried.
                                try
                                {
                                    PrintDialog printDlg_Own_A4 = new PrintDialog();
                                    printDlg_Own_A4.PrintQueue = new PrintQueue(new PrintServer(), Package_Product_Printer_Name);

                                    var _Select_Print_Itemt = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Itemt.Name = "FlowDoc";
                                    var document_own_A4 = _Select_Print_Itemt as IDocumentPaginatorSource;
                                    printDlg_Own_A4.PrintDocument(document_own_A4.DocumentPaginator, "");
                                
                                }
                                catch (Exception e)
                                {
                                }
                                
                                try
                                {
                                    PrintDialog printDlg_A4 = new PrintDialog();
                                    printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Drink_Product_Printer_Name);

                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }

                                try
                                {
                                    PrintDialog printDlg_A3 = new PrintDialog();
                                    printDlg_A3.PrintQueue = new PrintQueue(new PrintServer(), Foot_Product_Printer_Name);

                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_A3 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_A3.PrintDocument(document_A3.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }
                            }
                            else if (Status_Print_Type == 5)
                            {
                                // Type 5 sends the slip to the drink printer and then the food
                                // printer, each attempted independently.
                                try
                                {
                                    PrintDialog printDlg_Own_A4 = new PrintDialog();
                                    printDlg_Own_A4.PrintQueue = new PrintQueue(new PrintServer(), Drink_Product_Printer_Name);

                                    var _Select_Print_Itemt = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Itemt.Name = "FlowDoc";
                                    var document_own_A4 = _Select_Print_Itemt as IDocumentPaginatorSource;
                                    printDlg_Own_A4.PrintDocument(document_own_A4.DocumentPaginator, "");
                                
                                }
                                catch (Exception e)
                                {
                                }
                                
                                try
                                {
                                    PrintDialog printDlg_A4 = new PrintDialog();
                                    printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Foot_Product_Printer_Name);

                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,_Quantity);
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }
                            }     
                            
                            // Reached only after a return is accepted. A rejected count leaves the
                            // dialog open for another try.
                            AddQuantityWindow.Close();

                        }
                    }

                    // Runs on every path, including a rejected count and a missing order line,
                    // where ID_Table is 0.
                    HomePageMVVM2025.Instance.RefreshTableDatabase(ID_Table);
                }
                
                
            }));
            
            
            Minus_Product_Quantity_Ok = new RelayCommand<Object>((p =>
            {
                // With a null count the <= test is false, so the explicit null check is what
                // disables the command. A zero or negative count disables it as well.
                if (Cus_Product_Quantity <= 0 || Cus_Product_Quantity == null) return false;
                
                if (Return_Product_Note.Trim() == "") return false;
                return true;
            }), (p =>
            {
                // Same flow as the button command, except the count is positive and is subtracted
                // from the line rather than added.
                using (var db = new BilliardsDatabaseEntities())
                {

                    New_Login_Window New_Login_Window_Ins = new New_Login_Window();
                    LoginWindowViewModels New_Login_Window_Ins_Data = New_Login_Window_Ins.DataContext as LoginWindowViewModels;
                    string Name_Staff = New_Login_Window_Ins_Data.Id_Sale == null ? New_Login_Window_Ins_Data.Name_Login : New_Login_Window_Ins_Data.Name_Sale;
                    // Id_Ouput_Orders is not checked by this command's condition. An id with no
                    // row gives null here and only clears the count and refreshes.
                    var Ouput_Order_Item = db.Ouput_Orders.Where(c => c.Id == Id_Ouput_Orders).SingleOrDefault();
                    int ID_Table = Convert.ToInt32(Ouput_Order_Item?.Id_Table);

                    if (Ouput_Order_Item != null)
                    {
                        // With 3 on the line, typing 5 gives 3 - 5 = -2, which shows the same
                        // message and saves nothing.
                        if (Ouput_Order_Item.Product_Quantity - Cus_Product_Quantity < 0)
                        {
                            MessageBox.Show("Số lượng trả lớn hơn số lượng đang bán !");
                        }
                        else
                        {
                            // Only Active values 1 and 2 change the print type here. Products with
                            // Active 3, 4 or 5 keep type 0 and go to the package printer.
                            int Status_Print_Type = 0;

                            Product_Categorys Check_Product_Exis = db.Product_Categorys
                                .Where(c => c.Id == Ouput_Order_Item.Id_Product)
                                .SingleOrDefault();
                            if (Check_Product_Exis != null)
                            {
                                Return_Products Return_Product_Data_Model = new Return_Products();
                                Return_Product_Data_Model.Id_Category = Check_Product_Exis.Category_Id;
                                Return_Product_Data_Model.Id_Product = Check_Product_Exis.Id;
                                Return_Product_Data_Model.Name_Product = Check_Product_Exis.Vn_Product_Name;
                                // The count is stored positive here, as the button path also
                                // stores it in the same field.
                                Return_Product_Data_Model.Quantity_Product = Cus_Product_Quantity;
                                Return_Product_Data_Model.Reason_Product = Return_Product_Note;
                                Return_Product_Data_Model.Current_Quantity = Ouput_Order_Item.Product_Quantity;
                                Return_Product_Data_Model.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                Return_Product_Data_Model.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                                Return_Product_Data_Model.Id_Staff = New_Login_Window_Ins_Data.Id_Sale;
                                Return_Product_Data_Model.Name_Staff = New_Login_Window_Ins_Data.Name_Sale;
                                Return_Product_Data_Model.Id_Table = Ouput_Order_Item.Id_Table;

                                db.Return_Products.Add(Return_Product_Data_Model);
                                db.Entry(Return_Product_Data_Model).State = System.Data.Entity.EntityState.Added;

                                // Listing the recipe rows first finishes that query before the
                                // per-ingredient queries below.
                                List<ProductIngredient> ProductIngredientItem = new List<ProductIngredient>(db.ProductIngredients
                                    .Where(c => c.Id_Product == Check_Product_Exis.Id));

                                foreach (ProductIngredient ingredientProduct in ProductIngredientItem)
                                {
                                    var IngredientItem = db.Ingredients
                                        .Where(c => c.Id == ingredientProduct.Id_Ingredient)
                                        .FirstOrDefault();


                                    // Adds each ingredient's use back, with the count cast to
                                    // double? for the multiplication. Example: 0.5 per item times
                                    // 2 returned adds 1.0.
                                    IngredientItem.Current_Quantity = IngredientItem.Current_Quantity +
                                                                      (ingredientProduct.Use_Quantity *
                                                                       (double?)Cus_Product_Quantity);

                                }

                                // The new price is (line quantity - count) × Price_Unit, for
                                // example (3 - 2) × 20000 = 20000.
                                Ouput_Order_Item.Product_Price = (Ouput_Order_Item.Product_Quantity - Cus_Product_Quantity) *
                                                                 Ouput_Order_Item.Price_Unit;
                                Ouput_Order_Item.Product_Quantity = Ouput_Order_Item.Product_Quantity - Cus_Product_Quantity;
                                // Stores the change as a negative number, the same sign the button
                                // path stores.
                                Ouput_Order_Item.Active = (-Cus_Product_Quantity);
                                // Returned items go back to product stock: 10 + 2 = 12.
                                Check_Product_Exis.Quantity = Check_Product_Exis.Quantity + Cus_Product_Quantity;

                                if (Check_Product_Exis.Active == 1)
                                {
                                    Status_Print_Type = 1;
                                }

                                else if (Check_Product_Exis.Active == 2)
                                {
                                    Status_Print_Type = 2;
                                }

                            }

                            // Saves all changes in one call before any printing starts.
                            db.SaveChanges();

                            var items = db.Fixed_Cost;
                        
                            ObservableCollection<Fixed_Cost> List_Reason_Price_Data = new ObservableCollection<Fixed_Cost>(items);

                            string Package_Product_Printer_Name = "";
                            string Drink_Product_Printer_Name = "";
                            string Foot_Product_Printer_Name = "";
                            // Uses the same role mapping as the button path: 0 package, 1 drink,
                            // other food, with the last row per role winning.
                            if (List_Reason_Price_Data.Count != 0)
                            {
                                foreach (var model in List_Reason_Price_Data)
                                {
                                    if (model.Reason_Price == 0)
                                    {
                                        Package_Product_Printer_Name = model.Reason_Name;
                                    }
                                    else if (model.Reason_Price == 1)
                                    {
                                        Drink_Product_Printer_Name = model.Reason_Name;
                                    }
                                    else
                                    {
                                        Foot_Product_Printer_Name = model.Reason_Name;
                                    }
                                }
                            }

                            // Only print types 0, 1 and 2 are handled here. Type 0 needs a named
                            // package printer and type 1 a named drink printer; type 2 tries all
                            // three printers, each in its own try block.
                            if (Package_Product_Printer_Name != "" &&  Package_Product_Printer_Name !=null && Status_Print_Type == 0)
                            {
                                PrintDialog printDlg_A4 = new PrintDialog();
                                printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Package_Product_Printer_Name);

                                // Convert.ToInt32 turns the nullable count into the int the slip
                                // needs. The command's check has already required the count to be
                                // non-null and positive.
                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,Convert.ToInt32(Cus_Product_Quantity));
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                            }


                            else if ( Drink_Product_Printer_Name != "" &&  Drink_Product_Printer_Name !=null  && Status_Print_Type == 1)
                            {
                                PrintDialog printDlg_A5 = new PrintDialog();
                                printDlg_A5.PrintQueue = new PrintQueue(new PrintServer(), Drink_Product_Printer_Name);
                                var _Select_Print_Item = CreateFlowDocument(null,ID_Table,Convert.ToInt32(Cus_Product_Quantity));
                                _Select_Print_Item.Name = "FlowDoc";
                                var document_A5 = _Select_Print_Item as IDocumentPaginatorSource;
                                printDlg_A5.PrintDocument(document_A5.DocumentPaginator, "");
                            }
                        
                            else if (Status_Print_Type == 2)
                            {
                                try
                                {
                                    PrintDialog printDlg_C6 = new PrintDialog();
                                    printDlg_C6.PrintQueue = new PrintQueue(new PrintServer(), Package_Product_Printer_Name);
                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,Convert.ToInt32(Cus_Product_Quantity));
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_C6 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_C6.PrintDocument(document_C6.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }
                                try
                                {
                                    PrintDialog printDlg_A5 = new PrintDialog();
                                    printDlg_A5.PrintQueue = new PrintQueue(new PrintServer(), Drink_Product_Printer_Name);
                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,Convert.ToInt32(Cus_Product_Quantity));
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_A5 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_A5.PrintDocument(document_A5.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }
                                try
                                {
                                    PrintDialog printDlg_A4 = new PrintDialog();
                                    printDlg_A4.PrintQueue = new PrintQueue(new PrintServer(), Foot_Product_Printer_Name);

                                    var _Select_Print_Item = CreateFlowDocument(null,ID_Table,Convert.ToInt32(Cus_Product_Quantity));
                                    _Select_Print_Item.Name = "FlowDoc";
                                    var document_A4 = _Select_Print_Item as IDocumentPaginatorSource;
                                    printDlg_A4.PrintDocument(document_A4.DocumentPaginator, "");
                                }
                                catch (Exception e)
                                {
                                }
                            }
                            
                            // Closes the dialog only after a return is accepted.
                            AddQuantityWindow.Close();
                        }

                        // Runs whenever the order line exists, even after a rejected count, so Ok
                        // stays disabled until a new count is entered.
                        Cus_Product_Quantity=null;
                    }

                    // Refreshes the table whatever the outcome, with 0 when the order line was not
                    // found.
                    HomePageMVVM2025.Instance.RefreshTableDatabase(ID_Table);
                }
                
                
            }));
            
        }
        
       /// <summary>
       /// Builds the return slip in this order: club name, title with the current time, table and
       /// staff, the product with its returned count and reason, then a footer. The layout is sized
       /// for 80 mm or 57 mm rolls. A non-empty Printer_Name replaces the staff name shown; every
       /// call in this class passes null. On any error it shows a message and returns null.
       /// </summary>
       private FlowDocument CreateFlowDocument(string Printer_Name,int Id_Table,int Quantity_Return)
    {
        // Take absolute value to handle negative quantities
        Quantity_Return = (int)Math.Abs(Quantity_Return);
        
        // Create FlowDocument for thermal printer (80mm or 57mm)
        FlowDocument flowDocument = new FlowDocument();

        try
        {
            // A separate context is opened here for the club and table lookups and is disposed
            // once the slip is built.
            using (var db = new BilliardsDatabaseEntities())
            {
                // Get club info and table info
                var clubInfo = db.Club_Info.FirstOrDefault();
                // A missing table does not stop the slip; the fallback name below is printed
                // instead.
                var table = db.Tables.FirstOrDefault(t => t.Id == Id_Table);
                string clubName = clubInfo?.Club_Name ?? "";
                // Club_Logo is read as the paper-size flag. A missing row or value, or 0, selects
                // the wide 270 px layout, and any other number selects the narrow 165 px one.
                int logoSize = (clubInfo != null && clubInfo.Club_Logo != null) ? Convert.ToInt32(clubInfo.Club_Logo) : 0;

                // Set page width based on logo size (0 = 80mm ≈ 270px, 1 = 57mm ≈ 165px)
                // Keep PageWidth = ColumnWidth to prevent column distribution issues where text wraps onto 2 columns statically.
                double pageWidth = (logoSize == 0) ? 270 : 165;
                // Separator length in characters for each width. It is used for all three
                // separator lines built by BillPrintingHelpers.CreateBreakLine.
                int breakLineChars = (logoSize == 0) ? 44 : 32;
            
                flowDocument.PageWidth = pageWidth;
                flowDocument.ColumnWidth = pageWidth;
                flowDocument.MaxPageWidth = pageWidth;
                
                // SemiBold is the default for the whole document; the paragraphs and runs below
                // override it where they set their own weight.
                flowDocument.FontWeight = FontWeights.SemiBold;
                flowDocument.PagePadding = new Thickness(3);
                flowDocument.ColumnGap = 0;
                
                // Use monospace font for thermal printers
                flowDocument.FontFamily = new System.Windows.Media.FontFamily("Courier New");

                // Create section for content
                Section mainSection = new Section();

                // ========== HEADER ==========
                // Club name - Centered, bold
                Paragraph clubNamePara = new Paragraph();
                clubNamePara.FontSize = 12;
                clubNamePara.Margin = new Thickness(0, 0, 0, 3);
                clubNamePara.TextAlignment = TextAlignment.Center;
                clubNamePara.FontWeight = FontWeights.Bold;
                // An empty string when no Club_Info row exists, which leaves an empty centred
                // first line.
                clubNamePara.Inlines.Add(new Run(clubName.ToUpper()));
                
                // Bill type title
                Paragraph titlePara = new Paragraph();
                titlePara.FontSize = 14;
                titlePara.FontWeight = FontWeights.Bold;
                titlePara.TextAlignment = TextAlignment.Center;
                titlePara.Margin = new Thickness(0, 5, 0, 3);
                titlePara.Inlines.Add("PHIẾU TRẢ ĐỒ");
                titlePara.Inlines.Add(new LineBreak());
                // The time shown is read again when the slip is built, not taken from the saved
                // return record.
                titlePara.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm"))
                {
                    FontSize = 11,
                    FontWeight = FontWeights.Normal
                });
                titlePara.Inlines.Add(new LineBreak());
                titlePara.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineChars));

                // ========== INFO SECTION ==========
                Paragraph infoPara = new Paragraph();
                infoPara.FontSize = 11;
                infoPara.Margin = new Thickness(0, 3, 0, 3);
                infoPara.TextAlignment = TextAlignment.Left;

                // The fallback text is printed when no table matches, for example when ID_Table is
                // 0 because the order line was missing.
                string Table_Name = table?.Vn_Table_Name ?? "Không xác định";
                
                // Table name - larger, bold
                infoPara.Inlines.Add(new Run("Tên Bàn: ")
                {
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                });
                infoPara.Inlines.Add(new Run(Table_Name)
                {
                    FontSize = 16,
                    FontWeight = FontWeights.ExtraBold
                });
                infoPara.Inlines.Add(new LineBreak());

                // Staff name
                New_Login_Window loginWindowIns = new New_Login_Window();
                // Another login window is created only to read the staff. Name_Login is used when
                // Id_Sale is null, otherwise Name_Sale.
                LoginWindowViewModels loginIns = loginWindowIns.DataContext as LoginWindowViewModels;
                string staffName = loginIns.Id_Sale == null ? loginIns.Name_Login : loginIns.Name_Sale;

                // A non-empty Printer_Name replaces the staff name. With null, as every caller
                // here passes, the login name stays.
                if (!String.IsNullOrEmpty(Printer_Name))
                {
                    staffName = Printer_Name;
                }
                
                infoPara.Inlines.Add($"Nhân Viên: {staffName}");
                infoPara.Inlines.Add(new LineBreak());
                infoPara.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineChars));

                // Table header
                infoPara.Inlines.Add(new LineBreak());
                infoPara.Inlines.Add("DANH SÁCH TRẢ MÓN");

                // ========== PRODUCT LIST WITH TABLE ==========
                // Create table for product list
                System.Windows.Documents.Table productTable = new System.Windows.Documents.Table();
                // Two columns: the name column is 220 px on the wide layout and 130 px on the
                // narrow one, followed by a fixed 30 px count column.
                productTable.CellSpacing = 0;
                productTable.FontSize = 11;
                productTable.Margin = new Thickness(0, 5, 0, 5);
                
                // Column width depends on the paper size
                double tableWidth = (logoSize == 0) ? 220 : 130;
        
                // Create columns: Product Name, Quantity
                productTable.Columns.Add(new TableColumn() 
                { 
                    Width = new GridLength(tableWidth) // Product name column
                });
                productTable.Columns.Add(new TableColumn() 
                { 
                    Width = new GridLength(30) // Quantity column
                });
                
                // Header row for table
                TableRowGroup headerGroup = new TableRowGroup();
                TableRow headerRow = new TableRow();
                headerRow.FontWeight = FontWeights.Bold;
                
                // Each header cell gets a 1 px black bottom border, which draws a rule under the
                // column titles.
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Tên Món")) { Margin = new Thickness(0) ,FontSize = 11 })
                {
                    Padding = new Thickness(0, 2, 0, 2),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = Brushes.Black
                });
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("SL")) { Margin = new Thickness(0), FontSize = 11, TextAlignment = TextAlignment.Right })
                {
                    Padding = new Thickness(5, 2, 0, 2),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = Brushes.Black,
                    TextAlignment = TextAlignment.Right
                });
                headerGroup.Rows.Add(headerRow);
                productTable.RowGroups.Add(headerGroup);

                // Product list rows
                TableRowGroup itemsGroup = new TableRowGroup();
                
                // The order line is read through DataProvider.Ins.Data rather than the local
                // context, using the view model's Id_Ouput_Orders. Only its Product_Name is
                // printed; the count comes from the parameter.
                Ouput_Orders Ouput_Order_Item = Lorrovan.Models.DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Id_Ouput_Orders).FirstOrDefault();
                
                if (Ouput_Order_Item != null)
                {
                    string productName = Ouput_Order_Item.Product_Name ?? "";
                    // qty is already positive here, so a button Tag of -2 prints as 2.
                    int qty = Quantity_Return;
                    string note = Return_Product_Note ?? "";

                    TableRow productRow = new TableRow();
                    
                    // Product name cell
                    Paragraph namePara = new Paragraph(new Run(productName) 
                    { 
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                    });
                    namePara.Margin = new Thickness(0);
                    namePara.TextAlignment = TextAlignment.Left;
                    namePara.LineHeight = 1.0;
                    TableCell nameCell = new TableCell(namePara)
                    {
                        Padding = new Thickness(0, 2, 5, 2)
                    };

                    // Quantity cell - right aligned
                    Paragraph qtyPara = new Paragraph(new Run(qty.ToString()) { FontSize = 13, FontWeight = FontWeights.SemiBold })
                    {
                        Margin = new Thickness(0),
                        TextAlignment = TextAlignment.Right
                    };
                    TableCell qtyCell = new TableCell(qtyPara)
                    {
                        Padding = new Thickness(0, 2, 0, 2),
                        TextAlignment = TextAlignment.Right
                    };

                    productRow.Cells.Add(nameCell);
                    productRow.Cells.Add(qtyCell);
                    itemsGroup.Rows.Add(productRow);

                    // Add reason row if exists
                    if (!string.IsNullOrEmpty(note))
                    {
                        // Both commands refuse a blank note, so on their paths this italic reason
                        // row is always added. It spans both columns so long reasons can wrap
                        // across the full width.
                        TableRow reasonRow = new TableRow();
                        Paragraph reasonPara = new Paragraph(new Run($"  → Lý do: {note}")
                        {
                            FontSize = 12,
                            FontStyle = FontStyles.Italic,
                            Foreground = Brushes.Gray
                        })
                        {
                            Margin = new Thickness(0, 0, 0, 3),
                            LineHeight = 1.0
                        };

                        TableCell reasonCell = new TableCell(reasonPara)
                        {
                            ColumnSpan = 2,
                            Padding = new Thickness(0, 0, 0, 2)
                        };
                        reasonRow.Cells.Add(reasonCell);
                        itemsGroup.Rows.Add(reasonRow);
                    }
                }
                else
                {
                    // Empty row if no data
                    TableRow emptyRow = new TableRow();
                    // When the order line is not found, the table gets a single italic placeholder
                    // row spanning both columns instead of a product row.
                    Paragraph emptyPara = new Paragraph(new Run("(Không có món nào)") 
                    { 
                        FontStyle = FontStyles.Italic,
                        Foreground = Brushes.Gray 
                    })
                    { 
                        Margin = new Thickness(0),
                        TextAlignment = TextAlignment.Center
                    };
                    TableCell emptyCell = new TableCell(emptyPara)
                    { 
                        ColumnSpan = 2,
                        Padding = new Thickness(0, 5, 0, 5)
                    };
                    emptyRow.Cells.Add(emptyCell);
                    itemsGroup.Rows.Add(emptyRow);
                }
                productTable.RowGroups.Add(itemsGroup);

                

                // ========== FOOTER ==========
                Paragraph footerPara = new Paragraph();
                footerPara.FontSize = 11;
                footerPara.Margin = new Thickness(0, 3, 0, 0);
                footerPara.TextAlignment = TextAlignment.Center;
                footerPara.FontStyle = FontStyles.Italic;

                // The footer opens with the same width-dependent separator as the header, followed
                // by two centred italic lines.
                footerPara.Inlines.Add(BillPrintingHelpers.CreateBreakLine(breakLineChars));
                footerPara.Inlines.Add(new LineBreak());
                footerPara.Inlines.Add("PM Quản Lý Billiards Tắt/Bật Đèn Tự Động");
                footerPara.Inlines.Add(new LineBreak());
                footerPara.Inlines.Add(new Run("http://vendor.example - 0000.00.000") { FontSize = 10 });

                // Add all paragraphs and table to section
                mainSection.Blocks.Add(clubNamePara);
                mainSection.Blocks.Add(titlePara);
                mainSection.Blocks.Add(infoPara);
                // The product table sits between the info paragraph and the footer, and blocks
                // print top to bottom in the order they are added.
                mainSection.Blocks.Add(productTable);
                mainSection.Blocks.Add(footerPara);

                // Add section to flow document
                flowDocument.Blocks.Add(mainSection);
            }
        }
        catch (Exception ex)
        {
            // Any exception while querying or building is shown to the user, and null is returned
            // instead of a partly built document.
            MessageBox.Show($"Lỗi tạo phiếu trả đồ: {ex.Message}", "Lỗi", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }

        return flowDocument;
    }
        
    }
}
