/*
 * Brings the application's SQL Server database up to the schema this window expects, then opens
 * the main window. The constructor first runs the DbCreator setup calls. It then walks a fixed
 * sequence of guarded steps: each step calls one probe method, which either asks
 * INFORMATION_SCHEMA.COLUMNS about a column or reads a mapped table through the shared data
 * context, and runs CREATE TABLE or ALTER TABLE commands only when the probe returns false. Every
 * step has its own try block, so a failure is swallowed and the next step still runs. After that
 * the constructor loads the XAML, attaches MainViewModels, creates the shared snackbar queue,
 * keeps the machine awake, asks for a first login when Server_Accounts is empty, and starts
 * fingerprint-reader setup on a background task.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Lorrovan.Models;
using System.Windows.Media.Effects;
namespace Lorrovan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared snackbar queue that any code can post to through the class rather than through an
        /// instance. It stays null until a MainWindow constructor gets past its schema steps. Each
        /// new MainWindow replaces it with a fresh three-second queue bound to that window's
        /// GlobalSnackbar, which is why the fingerprint callback reaches it with a null-conditional
        /// call.
        /// </summary>
        public static SnackbarMessageQueue GlobalMessageQueue { get; private set; }
        // "<gameId>_<tableName>" of the last game started (HomePageMVVM2025).
        public static string GlobalNameTable { get; set; }



        public System.Windows.Threading.DispatcherTimer Timer_Server_Counter;
        /// <summary>
        /// Static counter raised once by each constructor that reaches the server-account check. It
        /// is raised before SingleOrDefault runs, so it counts attempts even when that query
        /// throws. Because it is static, the count spans every MainWindow created in the process.
        /// </summary>
        internal static int CheckLoad;
        /// <summary>
        /// Reports whether the Windows account running the process is in the built-in
        /// Administrators role, using a WindowsPrincipal built from the current WindowsIdentity.
        /// Under User Account Control, a process started without elevation gets false even for a
        /// member of that group, because its token has the group filtered out.
        /// </summary>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Returns true when Game_Orders has an IsFree column. The query counts matching rows in
        /// INFORMATION_SCHEMA.COLUMNS and FirstOrDefault yields that count, so 1 means present and
        /// 0 means absent. Any other count also gives false; for example, 2 arises when two schemas
        /// each hold a Game_Orders table with that column. On false the constructor adds IsFree as
        /// a nullable int.
        /// </summary>
        internal bool Check_Is_Free_Game()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Game_Orders' AND COLUMN_NAME = 'IsFree'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a lost connection or a denied catalog read, reads as
                // "column missing", so the caller goes on to attempt the ALTER. If that ALTER
                // fails too, the caller's own catch swallows it.
                return false;
            }
        }
        /// <summary>
        /// Probes Device_Tokens.Min_Level. On false the constructor adds both Permission and
        /// Min_Level, so Min_Level stands for the pair: a database that has Min_Level but lacks
        /// Permission is left as it is.
        /// </summary>
        internal bool Check_Min_Level()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Device_Tokens' AND COLUMN_NAME = 'Min_Level'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Fixed_Cost.Copy_Number; on false the constructor adds it as a nullable int. The
        /// constructor has no step that creates Fixed_Cost, so on a database without that table the
        /// ALTER throws and is swallowed.
        /// </summary>
        internal bool Check_Copy_Number()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Fixed_Cost' AND COLUMN_NAME = 'Copy_Number'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Users.Fingerprint_Template. A false result adds Fingerprint_Template (image) and
        /// Fingerprint_Quality (int) to Users as two separate commands. Only the first column is
        /// probed, so once the template column exists, later starts skip the whole pair.
        /// </summary>
        internal bool Check_User_Fingerprint()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Users' AND COLUMN_NAME = 'Fingerprint_Template'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes ProductIngredients.Id_Ingredient. The constructor runs this before the step that
        /// creates ProductIngredients. On a database without that table the count is 0, the ALTER
        /// fails on the missing table and is swallowed, and the later CREATE supplies the column
        /// instead.
        /// </summary>
        internal bool Check_Id_Ingredient()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'ProductIngredients' AND COLUMN_NAME = 'Id_Ingredient'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Ingredients.Current_Quantity, the float stock column. On a fresh database the
        /// Ingredients CREATE runs earlier without this column, so this probe returns false and the
        /// ALTER adds the column in the same startup.
        /// </summary>
        internal bool Check_Current_Quantity_Ingredient()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Ingredients' AND COLUMN_NAME = 'Current_Quantity'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes ProductIngredients.Current_Quantity, which is a different table from the
        /// Ingredients probe above. Like the Id_Ingredient probe, it runs before ProductIngredients
        /// can be created, so on a fresh database its ALTER fails quietly and the CREATE supplies
        /// the column.
        /// </summary>
        internal bool Check_Current_Quantity()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'ProductIngredients' AND COLUMN_NAME = 'Current_Quantity'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Customer_Name, which the constructor treats as the marker for a block
        /// of eight customer and price columns. The eight ALTERs run as separate commands, so a
        /// failure part-way leaves the earlier columns in place. Once Customer_Name exists, the
        /// block does not run again.
        /// </summary>
        internal bool Check_Is_Accumulates_VAT()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Customer_Name'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Game_Orders.Id_Event. The step it guards also adds Game_Orders.Note, which has no
        /// probe of its own. Accumulates has a separate Id_Event probe,
        /// CheckAlter_Accumulates_Id_Events.
        /// </summary>
        internal bool Check_Id_Event()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Game_Orders' AND COLUMN_NAME = 'Id_Event'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Setting_Coms.Type_Com. A false result triggers both the schema change and a pass
        /// over the loaded Setting_Coms entities that removes those whose Type_Com prints as empty,
        /// so this probe gates a data change as well.
        /// </summary>
        internal bool Check_Type_Com()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Setting_Coms' AND COLUMN_NAME = 'Type_Com'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Event_Discounts.Event_Active. On false the constructor adds it as a nullable int,
        /// so existing discount rows read NULL there until something sets them.
        /// </summary>
        internal bool Check_Event_Discount_Active()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Event_Discounts' AND COLUMN_NAME = 'Event_Active'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Customers.Fingerprint_Template. This is a separate probe from
        /// Check_User_Fingerprint, which looks at the same column name in Users; each table is
        /// checked and altered on its own.
        /// </summary>
        internal bool Check_Fingerprint_Template()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Customers' AND COLUMN_NAME = 'Fingerprint_Template'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Customers.Fingerprint_Quality. Customers gets its template and quality columns
        /// through two separate probes, whereas Users gets both from one probe.
        /// </summary>
        internal bool Check_Fingerprint_Quality()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Customers' AND COLUMN_NAME = 'Fingerprint_Quality'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Id_Emp_Discount; on false the constructor adds it as a nullable int.
        /// Like every column probe here, it matches the table by name alone, in any schema.
        /// </summary>
        internal bool Check_Id_Emp_Discount()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Id_Emp_Discount'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Product_Categorys.Tax_GTGT. The step it guards adds Tax_GTGT, Tax_TNCN and
        /// VAT_Product in that order. If VAT_Product already exists, the third command throws after
        /// the first two have been applied, and the exception is swallowed.
        /// </summary>
        internal bool Check_Tax_GTGT()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Product_Categorys' AND COLUMN_NAME = 'Tax_GTGT'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Product_Categorys.VAT_Product. It backs up the Tax_GTGT step: if that step
        /// stopped before adding VAT_Product, this one adds it; if VAT_Product already exists,
        /// nothing runs.
        /// </summary>
        internal bool Check_Tax_Product()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Product_Categorys' AND COLUMN_NAME = 'VAT_Product'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Ouput_Orders.Discount_Percent. The constructor's ALTER names the same table, so a
        /// false result adds the column there as a nullable float.
        /// </summary>
        internal bool Check_Discount_Percent()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Ouput_Orders' AND COLUMN_NAME = 'Discount_Percent'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Tests for the Customer_Cards table by copying the whole set into an
        /// ObservableCollection. The copy makes the context run a SELECT over the mapped columns
        /// and read every row; the collection is then discarded, and only whether the query throws
        /// matters. A missing table throws and gives false. So does any other query error, such as
        /// a mapped column the table lacks; the constructor's CREATE TABLE then fails on the
        /// existing table and is swallowed.
        /// </summary>
        internal bool CheckTableExistsCustomerCards()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Customer_Cards>(DataProvider.Ins.Data.Customer_Cards);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the same read-everything test for Stocktake_Sheets. The constructor runs it before
        /// the Stocktake_Details check. Neither CREATE declares a foreign key between the two
        /// tables, so their order does not affect the DDL.
        /// </summary>
        internal bool CheckTableExistsStocktake_Sheets()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Stocktake_Sheets>(DataProvider.Ins.Data.Stocktake_Sheets);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Stocktake_Details. A false result creates the table with Id_Sheet as
        /// a plain int column and no constraint tying it to Stocktake_Sheets.
        /// </summary>
        internal bool CheckTableExistsStocktake_Details()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Stocktake_Details>(DataProvider.Ins.Data.Stocktake_Details);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Training_Cards, made by reading all of its rows. When this returns
        /// false, the constructor creates the table with Emp_Created_Id, Emp_Name, Created_Date and
        /// Updated_Date as NOT NULL.
        /// </summary>
        internal bool CheckTableExistTrainingCards()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Training_Cards>(DataProvider.Ins.Data.Training_Cards);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Training_Card_Times. On false, the table is created with Card_Id NOT
        /// NULL and every other data column nullable, including Apply_Days as nvarchar(50).
        /// </summary>
        internal bool CheckTableExistTrainingCardTimes()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Training_Card_Times>(DataProvider.Ins.Data.Training_Card_Times);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Device_Tokens. The constructor runs it before Check_Min_Level, so a
        /// table created here without Permission or Min_Level gets both columns a few steps later
        /// in the same startup.
        /// </summary>
        internal bool CheckTableDeviceTokesn()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Device_Tokens>(DataProvider.Ins.Data.Device_Tokens);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Inventory_Period. On false the table is created with its four
        /// quantity columns NOT NULL and defaulting to 0.
        /// </summary>
        internal bool CheckTableInventory_Period()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Inventory_Period>(DataProvider.Ins.Data.Inventory_Period);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Output_Product_Orders. Its CREATE leaves every column except the
        /// identity Id nullable.
        /// </summary>
        internal bool CheckTableExistsOutputProductOrders()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Output_Product_Orders>(DataProvider.Ins.Data.Output_Product_Orders);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Supplier_VAT. Besides Id, its CREATE requires only Created_Date and
        /// Updated_Date.
        /// </summary>
        internal bool CheckTableExistsSuppliersVAT()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Supplier_VAT>(DataProvider.Ins.Data.Supplier_VAT);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Table_Transfer_History. On false the table is created with every
        /// column NOT NULL and no defaults, so each insert must supply all of them except the
        /// identity Id.
        /// </summary>
        internal bool CheckTableTransfer()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Table_Transfer_History>(DataProvider.Ins.Data.Table_Transfer_History);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Campaigns, read through the context's Campaigns set, whose entity
        /// type is Campaign.
        /// </summary>
        internal bool CheckTableExistsCampaigns()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Campaign>(DataProvider.Ins.Data.Campaigns);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for History_Ingredients. Its step is the first schema step the
        /// constructor runs after the DbCreator calls.
        /// </summary>
        internal bool CheckTableHistoryIngredient()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<History_Ingredients>(DataProvider.Ins.Data.History_Ingredients);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Detail_Products. When the table is absent, it is created with every
        /// column NOT NULL.
        /// </summary>
        internal bool CheckTableExistsDetailProducts()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Detail_Products>(DataProvider.Ins.Data.Detail_Products);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Vouchers. Its CREATE holds paired Discount_* and Remain_Discount_*
        /// columns for game, product and hours, all nullable ints.
        /// </summary>
        internal bool CheckTableExistsVouchers()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Voucher>(DataProvider.Ins.Data.Vouchers);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Customer_Buy_Cards. On false the table is created with only
        /// Id_Customer and Id_Card required.
        /// </summary>
        internal bool CheckTableExistsCustomerBuyCards()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Customer_Buy_Cards>(DataProvider.Ins.Data.Customer_Buy_Cards);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Ingredients. The step it guards runs before the Current_Quantity
        /// probe for Ingredients, and the CREATE here does not include that column.
        /// </summary>
        internal bool CheckTableExistsIngredients()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Ingredient>(DataProvider.Ins.Data.Ingredients);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Detail_Event_Combos. Its CREATE stores Id_Categorys as nvarchar(300)
        /// text rather than as a key column.
        /// </summary>
        internal bool CheckTableExistsDetailEvent()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Detail_Event_Combos>(DataProvider.Ins.Data.Detail_Event_Combos);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Return_Products. Its CREATE makes every column except Id nullable.
        /// </summary>
        internal bool CheckTableExistsIReturnProducts()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Return_Products>(DataProvider.Ins.Data.Return_Products);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for ProductIngredients. Its step runs after the Id_Ingredient and
        /// Current_Quantity probes for the same table. Its CREATE lists both columns, so a freshly
        /// created table needs neither ALTER.
        /// </summary>
        internal bool CheckTableExistsProductIngredients()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<ProductIngredient>(DataProvider.Ins.Data.ProductIngredients);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Existence test for Notification_Logs. On false the table is created with Data_Json as
        /// ntext and every column except Id nullable.
        /// </summary>
        internal bool CheckTableExistsNotification_Logs()
        {
            try
            {
                var a = new System.Collections.ObjectModel.ObservableCollection<Notification_Logs>(DataProvider.Ins.Data.Notification_Logs);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Probes Input_Orders.Id_Ingredients; on false the constructor adds it as a nullable int.
        /// The constructor has no step that creates Input_Orders, so without that table the ALTER
        /// fails silently.
        /// </summary>
        internal bool CheckAlter_Input()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Input_Orders' AND COLUMN_NAME = 'Id_Ingredients'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Table_Detail_Prices.Apply_Days; on false the constructor adds it as nvarchar(50)
        /// NULL. It is one of three steps that reshape Table_Detail_Prices, together with
        /// Table_Type_Name and the Price type check.
        /// </summary>
        internal bool CheckAlter_Apply_Days()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Table_Detail_Prices' AND COLUMN_NAME = 'Apply_Days'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Table_Detail_Prices.Table_Type_Name; on false the constructor adds it as
        /// nvarchar(500) NULL.
        /// </summary>
        internal bool CheckAlter_Table_Type_Name()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Table_Detail_Prices' AND COLUMN_NAME = 'Table_Type_Name'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Event_Discounts.Id_Categorys. On false the constructor adds it as nvarchar(300)
        /// NULL, the same type Detail_Event_Combos uses for its Id_Categorys.
        /// </summary>
        internal bool Check_Event_Discount_Cate()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Event_Discounts' AND COLUMN_NAME = 'Id_Categorys'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Product_Categorys.Special_Price. The constructor adds it as a nullable int,
        /// unlike the float tax columns on the same table.
        /// </summary>
        internal bool Check_Special_Price()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Product_Categorys' AND COLUMN_NAME = 'Special_Price'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Event_Discounts.Is_Special; on false the constructor adds it as a nullable int.
        /// </summary>
        internal bool Check_Is_Special()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Event_Discounts' AND COLUMN_NAME = 'Is_Special'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Unlike the other probes, this one also filters on DATA_TYPE = 'int', so it returns true
        /// only when Table_Detail_Prices.Price exists and is already an int. For example, a Price
        /// stored as float gives a count of 0 and false, and so does a table with no Price at all.
        /// SQL Server ignores the line breaks and indentation in the query text. The bare catch
        /// still returns false on any failure.
        /// </summary>
        internal bool Check_Detail_Price_Int()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("\r\n                SELECT COUNT(*) \r\n                FROM INFORMATION_SCHEMA.COLUMNS \r\n                WHERE TABLE_NAME = 'Table_Detail_Prices' \r\n                AND COLUMN_NAME = 'Price' \r\n                AND DATA_TYPE = 'int'\r\n            ").FirstOrDefault();
                return a == 1;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Total_Price; on false the constructor adds it as a nullable int.
        /// </summary>
        internal bool CheckAlter_Accumulates_Total_Price()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Total_Price'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Note; on false the constructor adds it as nvarchar(500) NULL.
        /// Game_Orders.Note comes from a different step.
        /// </summary>
        internal bool CheckAlter_Accumulates_Note()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Note'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Id_Product. The constructor adds it as nvarchar(500), not int, so the
        /// column holds text and code reading it gets a string.
        /// </summary>
        internal bool CheckAlter_Accumulates_Id_Product()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Id_Product'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Total_Game; on false the constructor adds it as a nullable int.
        /// </summary>
        internal bool CheckAlter_Accumulates_Total_Price_Game()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Total_Game'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Campaign_Id; on false the constructor adds it as a nullable int.
        /// Campaigns is created in an earlier step, but no constraint links the two tables.
        /// </summary>
        internal bool CheckAlter_Accumulates_Campaign_Id()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Campaign_Id'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Club_Info.Tax, which the constructor adds as a nullable int. The Tax_Product and
        /// Tax_Game columns on Club_Info are floats and come from separate probes.
        /// </summary>
        internal bool CheckAlter_Club_Info_Tax()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Club_Info' AND COLUMN_NAME = 'Tax'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Club_Info.Tax_Product; on false the constructor adds it as a nullable float.
        /// </summary>
        internal bool CheckAlter_Club_Info_Tax_Product()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Club_Info' AND COLUMN_NAME = 'Tax_Product'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Club_Info.Tax_Game; on false the constructor adds it as a nullable float.
        /// </summary>
        internal bool CheckAlter_Club_Info_Tax_Game()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Club_Info' AND COLUMN_NAME = 'Tax_Game'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Total_Product; on false the constructor adds it as a nullable int.
        /// </summary>
        internal bool CheckAlter_Accumulates_Total_Price_Product_Product()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Total_Product'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Taxt_Product. The ALTER it guards uses the same column name, so once
        /// that ALTER succeeds, the step is skipped on every later start.
        /// </summary>
        internal bool CheckAlter_Accumulates_Tax_Product()
        {
            try
            {

                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Taxt_Product'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Taxt_Game and guards the ALTER that adds that same name as a nullable
        /// int.
        /// </summary>
        internal bool CheckAlter_Accumulates_Tax_Game()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Taxt_Game'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Probes Accumulates.Id_Event. It is separate from Check_Id_Event, which probes the same
        /// column name on Game_Orders.
        /// </summary>
        internal bool CheckAlter_Accumulates_Id_Events()
        {
            try
            {
                int a = DataProvider.Ins.Data.Database.SqlQuery<int>("SELECT Count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Accumulates' AND COLUMN_NAME = 'Id_Event'").FirstOrDefault();
                if (a == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs synchronously on the UI thread, in this order: database setup and schema steps,
        /// then XAML and view model, then the account check. Because all of it happens in the
        /// constructor, every schema query finishes before the window can be shown, and a slow
        /// database delays the first paint.
        /// </summary>
        public MainWindow()
        {
            try
            {

                // The five DbCreator calls share one try block. A throw in any of them skips the
                // calls after it, shows its message in a MessageBox, and lets the constructor go
                // on to the schema steps.
                DbCreator.createDbFile();

                DbCreator.createDbConnection();
                DbCreator.createTables();
                DbCreator.createBankingAccountTable();
                DbCreator.createNotePrint();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            try
            {
                // From here on, each schema step has its own try with an empty catch. A failed
                // probe or command leaves that change undone until the next start, and does not
                // stop the steps after it.
                if (CheckTableHistoryIngredient() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [History_Ingredients] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_OutputOrders] int NOT NULL , [Id_Product] int NOT NULL , [Id_Ingredient] int NOT NULL , [Use_Quantiry] float NOT NULL , [Created_Date] datetime NOT NULL , [Updated_Date] datetime NOT NULL , [Id_Staff] int NOT NULL , [Name_Staff] nvarchar(100) NOT NULL , [Name_Product] nvarchar(300) NOT NULL , [Name_Ingredient] nvarchar(500) NOT NULL );");
                    // The primary key is added by a separate ALTER after CREATE TABLE. If the
                    // CREATE succeeds but this ALTER fails, the table stays without a key, and the
                    // existence probe will not retry the constraint on later starts.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [History_Ingredients] ADD CONSTRAINT [PK_History_Ingredients] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {

                if (CheckTableExistsDetailProducts() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Detail_Products] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Product] int NOT NULL , [Category_Id] int NOT NULL , [Product_Quantity] int NOT NULL , [Created_Date] datetime NOT NULL , [Id_Staff] int NOT NULL , [Name_Staff] nvarchar(100) NOT NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Detail_Products] ADD CONSTRAINT [PK_Detail_Products] PRIMARY KEY ([Id]);");
                }

            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsCampaigns() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Campaigns] ( [Id] int IDENTITY (1,1) NOT NULL , [Campaign_Name] nvarchar(300) NULL , [Campaign_Note] ntext NULL , [User_Id] int NULL , [Created_Dated] datetime NULL , [Edited_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Campaigns] ADD CONSTRAINT [PK_Campaigns] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                // Customers gets its template column here and its quality column in a later step,
                // each behind its own probe.
                if (Check_Fingerprint_Template() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Customers] ADD [Fingerprint_Template] image NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Id_Emp_Discount() == false)
                {
                    // SQL Server accepts the missing spaces around the bracketed names, so this
                    // text runs as written; several later ALTERs rely on the same thing.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Id_Emp_Discount] int NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Tax_GTGT() == false)
                {
                    // These are three separate commands, and each is applied as soon as it runs,
                    // so one that throws does not undo those before it.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Product_Categorys] ADD [Tax_GTGT] float NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Product_Categorys] ADD [Tax_TNCN] float NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Product_Categorys] ADD [VAT_Product] float NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Tax_Product() == false)
                {
                    // Runs after the Tax_GTGT step, so it sees any VAT_Product that step added and
                    // acts only when that step did not reach it.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Product_Categorys] ADD [VAT_Product] float NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Fingerprint_Quality() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Customers] ADD [Fingerprint_Quality] int NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableTransfer() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Table_Transfer_History] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Game] int NOT NULL , [From_Table] int NOT NULL , [To_Table] int NOT NULL , [Transfer_Time] datetime NOT NULL , [Minutes_At_Transfer] int NOT NULL , [Price_At_Transfer] int NOT NULL , [From_Table_Type] int NOT NULL , [From_Table_Price] int NOT NULL , [Created_Date] datetime NOT NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Transfer_History] ADD CONSTRAINT [PK_Table_Transfer_History] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsVouchers() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Vouchers] ( [Id] int IDENTITY (1,1) NOT NULL , [Voucher_Code] nvarchar(100) NULL , [Voucher_Type] int NULL , [Voucher_Class] int NULL , [User_Id] int NULL , [Discount_Game] int NULL , [Discount_Product] int NULL , [Discount_Hours] int NULL ,[Remain_Discount_Game] int NULL,[Remain_Discount_Product] int NULL ,[Remain_Discount_Hours] int NULL, [Voucher_Expried] datetime NULL , [Campaign_Id] int NULL , [Created_Date] datetime NULL , [Edited_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Vouchers] ADD CONSTRAINT [PK_Vouchers] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableDeviceTokesn() == false)
                {
                    // Created_Date and Last_Updated default to GETDATE() and Is_Active to 1, so an
                    // insert that leaves them out gets the server's current time and an active
                    // flag.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Device_Tokens] ( [Id] int IDENTITY (1,1) NOT NULL , [User_Account] nvarchar(50) NULL , [Device_Token] nvarchar(500) NOT NULL , [Device_Type] nvarchar(20) NULL , [Device_Name] nvarchar(100) NULL , [Created_Date] datetime DEFAULT (GETDATE()) NULL , [Last_Updated] datetime DEFAULT (GETDATE()) NULL , [Is_Active] bit DEFAULT (1) NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Device_Tokens] ADD CONSTRAINT [PK__Device_Tokens] PRIMARY KEY ([Id])");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableInventory_Period() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Inventory_Period] ( [Id] int IDENTITY (1,1) NOT NULL , [Period_Type] nvarchar(20) NOT NULL , [Period_Start_Date] datetime NOT NULL , [Period_End_Date] datetime NOT NULL , [Id_Product] int NULL , [Id_Ingredient] int NULL , [Product_Name] nvarchar(200) NOT NULL , [Unit] nvarchar(50) NULL , [Beginning_Quantity] float DEFAULT (0) NOT NULL , [Input_Quantity] float DEFAULT (0) NOT NULL , [Output_Quantity] float DEFAULT (0) NOT NULL , [Ending_Quantity] float DEFAULT (0) NOT NULL , [Id_Staff] int NOT NULL , [Staff_Name] nvarchar(100) NULL , [Note] nvarchar(500) NULL , [Created_Date] datetime NOT NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Inventory_Period] ADD CONSTRAINT [PK__Inventory_Period] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsStocktake_Sheets() == false)
                {
                    // Status and the three totals default to 0, so a new sheet row needs only its
                    // code, period bounds, staff id and creation date.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Stocktake_Sheets] ( [Id] int IDENTITY (1,1) NOT NULL , [Sheet_Code] nvarchar(30) NOT NULL , [Status] tinyint DEFAULT (0) NOT NULL , [Period_Start] datetime NOT NULL , [Period_End] datetime NOT NULL , [Id_Staff] int NOT NULL , [Staff_Name] nvarchar(100) NULL , [Created_Date] datetime NOT NULL , [Applied_Date] datetime NULL , [Applied_Staff_Name] nvarchar(100) NULL , [Note] nvarchar(500) NULL , [Total_Items] int DEFAULT (0) NOT NULL , [Total_Short] int DEFAULT (0) NOT NULL , [Total_Over] int DEFAULT (0) NOT NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Stocktake_Sheets] ADD CONSTRAINT [PK_Stocktake_Sheets] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsStocktake_Details() == false)
                {
                    // Actual_Quantity and Adjust_Quantity are nullable while the other quantities
                    // default to 0, so NULL there stays distinct from a counted 0.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Stocktake_Details] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Sheet] int NOT NULL , [Item_Type] tinyint NOT NULL , [Id_Product] int NULL , [Id_Ingredient] int NULL , [Item_Name] nvarchar(300) NOT NULL , [Unit] nvarchar(50) NULL , [Warehouse_Type] tinyint NULL , [Beginning_Quantity] float DEFAULT (0) NOT NULL , [Bought_Quantity] float DEFAULT (0) NOT NULL , [Sold_Quantity] float DEFAULT (0) NOT NULL , [Other_Quantity] float DEFAULT (0) NOT NULL , [System_Quantity] float DEFAULT (0) NOT NULL , [Actual_Quantity] float NULL , [Adjust_Quantity] float NULL , [Note] nvarchar(500) NULL , [Counted_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Stocktake_Details] ADD CONSTRAINT [PK_Stocktake_Details] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsCustomerCards() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Customer_Cards] ( [Id] int IDENTITY (1,1) NOT NULL , [Name_Card] nvarchar(100) NULL , [Discount_Game] int NULL , [Discount_Product] int NULL , [Type_Card] int NULL , [Total_Money_Card] int NULL , [Class_Money_Card] int NULL , [Real_Price_Card] int NULL , [Created_Date] datetime NULL , [Updated_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Customer_Cards] ADD CONSTRAINT [PK_Customer_Cards] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistTrainingCards() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Training_Cards] ( [Id] int IDENTITY (1,1) NOT NULL , [Name_Card] nvarchar(300) NULL , [Price_Card] int NULL , [Discount_Product] int NULL , [Free_Product] int NULL , [Free_List_Category_Id] nvarchar(100) NULL , [Free_Product_Id] int NULL , [Code_Card] nvarchar(100) NULL , [Active_Card] int NULL , [Max_Card] int NULL , [Emp_Created_Id] int NOT NULL , [Emp_Name] nvarchar(100) NOT NULL , [Created_Date] datetime NOT NULL , [Updated_Date] datetime NOT NULL , [Training_Minutes] int NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Training_Cards] ADD CONSTRAINT [PK_Training_Cards] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistTrainingCardTimes() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Training_Card_Times] ( [Id] int IDENTITY (1,1) NOT NULL , [Card_Id] int NOT NULL , [Start_Time] datetime NULL , [End_Time] datetime NULL , [Discount_Game] int NULL , [Emp_Created_Id] int NULL , [Emp_Name] nvarchar(100) NULL , [Created_Date] datetime NULL , [Updated_Date] datetime NULL , [Apply_Days] nvarchar(50) NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Training_Card_Times] ADD CONSTRAINT [PK_Training_Card_Times] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsOutputProductOrders() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Output_Product_Orders] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Product] int NULL , [Id_Ingredients] int NULL , [Product_Name] nvarchar(255) NULL , [Quantity] int NULL , [Id_Staff] int NULL , [Staff_Name] nvarchar(100) NULL , [Warehouse_Type] tinyint NULL , [Created_Date] datetime NULL , [Unit_Product] nvarchar(100) NULL , [Reason] nvarchar(500) NULL , [Updated_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Output_Product_Orders] ADD CONSTRAINT [PK_Output_Product_Orders] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Is_Accumulates_VAT() == false)
                {
                    // The eight columns are added in a fixed order; a throw at any point skips the
                    // rest for this start, and the Customer_Name probe then keeps the block from
                    // running again.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_Name] nvarchar(300) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_TaxCode] nvarchar(50) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_Phone] nvarchar(20) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_Address] nvarchar(300) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_Email] nvarchar(300) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Customer_Status] int NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Up_Price_Game] int NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Accumulates] ADD[Up_Price_Product] int NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsSuppliersVAT() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Supplier_VAT] ( [Id] int IDENTITY (1,1) NOT NULL , [S_Name] nvarchar(500) NULL , [S_API_URL] nvarchar(500) NULL , [S_MST] nvarchar(100) NULL , [S_Account] nvarchar(100) NULL , [S_Password] nvarchar(500) NULL , [Created_Date] datetime NOT NULL , [Updated_Date] datetime NOT NULL , [Id_Staff] int NULL , [Note] nvarchar(500) NULL , [Active] int NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Supplier_VAT] ADD CONSTRAINT [PK_Supplier_VAT] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (Check_Discount_Percent() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Ouput_Orders] ADD[Discount_Percent] float NULL;");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsCustomerBuyCards() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Customer_Buy_Cards] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Customer] int NOT NULL , [Id_Card] int NOT NULL , [Type_Card] int NULL , [Buy_Date] datetime NULL , [Exp_Date] datetime NULL , [Total_Card_Money] int NULL , [Total_Use_Money_Card] int NULL , [Current_Money_Card] int NULL , [Total_Payment_Card] int NULL , [Created_Date] datetime NULL , [Updated_Date] datetime NULL , [Id_Staff] int NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Customer_Buy_Cards] ADD CONSTRAINT [PK_Customer_Buy_Cards] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (CheckTableExistsDetailEvent() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Detail_Event_Combos] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Event] int NOT NULL , [Quantity_Free] int NULL , [Id_Categorys] nvarchar(300) NULL , [Created_Date] datetime NULL , [Edited_Date] datetime NULL , [Id_Staff] int NULL ); ");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Detail_Event_Combos] ADD CONSTRAINT [PK_Detail_Event_Combos] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }

            try
            {

                if (CheckTableExistsIngredients() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Ingredients] ( [Id] int IDENTITY (1,1) NOT NULL , [Name_Ingredient] nvarchar(100) NOT NULL , [Id_Unit_Ingredient] int NOT NULL , [Name_Unit_Ingredient] nvarchar(100) NOT NULL , [Id_Unit_Charge] int NOT NULL , [Name_Unit_Charge] nvarchar(100) NOT NULL , [Zone_Ingredient] int NOT NULL , [Created_Date] datetime NOT NULL , [Edited_Date] datetime NOT NULL , [Zone_Name] nvarchar(100) NOT NULL , [Quantity_Charge] int NULL ); ");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Ingredients] ADD CONSTRAINT[PK_Ingredients] PRIMARY KEY([Id]);");
                }
            }
            catch (Exception ex) { }
            try
            {
                if (CheckTableExistsIReturnProducts() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Return_Products] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Product] int  NULL , [Name_Product] nvarchar(300)  NULL , [Id_Category] int  NULL , [Reason_Product] nvarchar(300)  NULL , [Quantity_Product] int  NULL , [Created_Date] datetime  NULL , [Edited_Date] datetime  NULL , [Id_Staff] int  NULL , [Name_Staff] nvarchar(100)  NULL , [Id_Table] int  NULL , [Current_Quantity] int  NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Return_Products] ADD CONSTRAINT [PK_Return_Products] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex) { }
            try
            {
                if (Check_Current_Quantity_Ingredient() == false)
                {
                    // Runs after the Ingredients step, so a table created moments earlier gets its
                    // Current_Quantity column here in the same startup.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Ingredients] ADD [Current_Quantity] float NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Id_Ingredient() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [ProductIngredients] ADD [Id_Ingredient] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Current_Quantity() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [ProductIngredients] ADD [Current_Quantity] float NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Is_Free_Game() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Game_Orders] ADD [IsFree] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Min_Level() == false)
                {
                    // Permission is added first, so if the Min_Level command then fails, the probe
                    // still returns false next start and Permission's ADD throws on the existing
                    // column, leaving Min_Level unadded until that throw stops happening.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Device_Tokens] ADD [Permission] nvarchar(30) NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Device_Tokens] ADD [Min_Level] tinyint NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Copy_Number() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Fixed_Cost] ADD [Copy_Number] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_User_Fingerprint() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Users] ADD [Fingerprint_Template] image NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Users] ADD [Fingerprint_Quality] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Id_Event() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Game_Orders] ADD [Id_Event] int NULL;");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Game_Orders] ADD [Note] nvarchar(500) NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Type_Com() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Setting_Coms] ADD [Type_Com] int NULL;");
                    // The list is a copy of every Setting_Coms row, loaded after the new column
                    // exists, so the loop can call Remove on the set without changing the
                    // collection it is iterating.
                    var lstCom = new System.Collections.Generic.List<Setting_Coms>(DataProvider.Ins.Data.Setting_Coms);
                    if (lstCom.Count != 0)
                    {
                        foreach (var item in lstCom)
                        {
                            // The test goes through ToString(), so it matches any Type_Com whose
                            // text form is null or empty.
                            if (String.IsNullOrEmpty(item.Type_Com.ToString()))
                            {
                                // Remove marks the entity as deleted in the shared context; the
                                // row leaves the database only when that context next saves
                                // changes.
                                DataProvider.Ins.Data.Setting_Coms.Remove(item);
                            }
                        }
                    }
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Event_Discount_Active() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE[Event_Discounts] ADD[Event_Active] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Is_Special() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Event_Discounts] ADD [Is_Special] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Special_Price() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Product_Categorys] ADD [Special_Price] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {

                if (CheckTableExistsProductIngredients() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [ProductIngredients] ( [Id] int IDENTITY (1,1) NOT NULL , [Id_Product] int NOT NULL , [Id_Zone] int NOT NULL , [Name_Zone] nvarchar(100) NOT NULL , [Use_Quantity] float NOT NULL , [Unit_Id] int NOT NULL , [Unit_Name] nvarchar(100) NOT NULL , [UnitCharge_Id] int NOT NULL , [UnitCharge_Name] nvarchar(100) NOT NULL , [UnitCharge_Quantity] float NOT NULL , [Created_Date] datetime NOT NULL , [Edited_Date] datetime NOT NULL , [Use_Ingredients] nvarchar(300) NULL , [Unit_ToCharge_Id] int NULL , [Unit_ToCharge_Name] nvarchar(200) NULL , [Unit_ToCharge_Quantity] int NULL , [Id_Ingredient] int NULL , [Current_Quantity] float NULL );");
                    // When this creates the table, it already includes the Id_Product and unit
                    // columns. Id_Ingredient and Current_Quantity are part of this CREATE as well.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [ProductIngredients] ADD CONSTRAINT [PK_ProductIngredients] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex) { }
            try
            {
                if (CheckTableExistsNotification_Logs() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("CREATE TABLE [Notification_Logs] ( [Id] int IDENTITY (1,1) NOT NULL , [Category] nvarchar(50) NULL , [Level] tinyint NULL , [Title] nvarchar(200) NULL , [Body] nvarchar(1000) NULL , [Data_Json] ntext NULL , [Staff_Name] nvarchar(100) NULL , [Created_Date] datetime NULL );");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Notification_Logs] ADD CONSTRAINT [PK_Notification_Logs] PRIMARY KEY ([Id]);");
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (CheckAlter_Input() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Input_Orders] ADD [Id_Ingredients] int NULL;");
                }

            }
            catch (Exception ex) { }

            try
            {
                if (CheckAlter_Apply_Days() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Detail_Prices] ADD [Apply_Days] nvarchar(50) NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Table_Type_Name() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Detail_Prices] ADD [Table_Type_Name] nvarchar(500) NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Total_Price() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Total_Price] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Note() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Note] nvarchar(500) NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Tax_Product() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Taxt_Product] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Tax_Game() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Taxt_Game] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Id_Product() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Id_Product] nvarchar(500) NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Id_Events() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Id_Event] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Club_Info_Tax() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Club_Info] ADD [Tax] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Club_Info_Tax_Product() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Club_Info] ADD [Tax_Product] float NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Club_Info_Tax_Game() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Club_Info] ADD [Tax_Game] float NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Campaign_Id() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Campaign_Id] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Total_Price_Game() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Total_Game] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (CheckAlter_Accumulates_Total_Price_Product_Product() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Accumulates] ADD [Total_Product] int NULL;");
                }

            }
            catch (Exception ex) { }
            try
            {
                if (Check_Event_Discount_Cate() == false)
                {
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Event_Discounts] ADD [Id_Categorys] nvarchar(300) NULL;");
                }

            }
            catch (Exception ex) { }

            try
            {
                if (Check_Detail_Price_Int() == false)
                {
                    // Dropping the column discards every stored Price. The ADD below recreates it,
                    // and SQL Server fills each existing row with the default 0; for example, a
                    // row priced 50000 as float reads 0 afterwards. If Price has its own default
                    // constraint or index, SQL Server refuses the DROP, the catch's ADD fails
                    // because the name is still taken, and the column keeps its old type.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Detail_Prices] DROP COLUMN [Price];");
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Detail_Prices] ADD [Price] int NOT NULL DEFAULT 0;");
                }
            }
            catch (Exception ex)
            {
                // If the check, drop or add above throws, this adds Price again as int NOT NULL
                // DEFAULT 0. A failure here is swallowed like the other schema steps, so
                // InitializeComponent still runs.
                try
                {
                    // Worked case for a table with no Price column at all: the probe returns
                    // false, the DROP throws, and this ADD creates Price, so the table ends up in
                    // the same shape as after a type change.
                    DataProvider.Ins.Data.Database.ExecuteSqlCommand("ALTER TABLE [Table_Detail_Prices] ADD [Price] int NOT NULL DEFAULT 0;");
                }
                catch (Exception) { }
            }
            // InitializeComponent builds the XAML tree, including the GlobalSnackbar element used
            // a few lines below, so it has to come before any code that touches named elements.
            InitializeComponent();
            // A new MainViewModels becomes the binding source for the whole window, and the XAML
            // bindings resolve against it.
            DataContext = new ViewModels.MainViewModels();
            // Loaded fires only after the constructor returns and the window is laid out, so
            // WindowLoaded runs after the account check and after the fingerprint task has been
            // queued. The window itself is passed as the command parameter.
            Loaded += (s, e) => (DataContext as ViewModels.MainViewModels).WindowLoaded.Execute(this);
            // Each snackbar message stays three seconds. Storing the queue in the static makes it
            // reachable from code that has no reference to this window.
            GlobalMessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(3));
            GlobalSnackbar.MessageQueue = GlobalMessageQueue;

            // Called from the constructor on the UI thread. Under Win32 rules, ES_CONTINUOUS keeps
            // the request in force until that thread ends or another call changes it, so sleep and
            // screen-off stay blocked while the app runs.
            NativeMethods.SetThreadExecutionState(
                EXECUTION_STATE.ES_CONTINUOUS |        // Đặt cờ để giữ hiệu ứng liên tục
                EXECUTION_STATE.ES_SYSTEM_REQUIRED |   // Hệ thống không nên chuyển sang chế độ ngủ
                EXECUTION_STATE.ES_DISPLAY_REQUIRED    // Màn hình không tắt
            );

            try
            {
                CheckLoad++;
                // SingleOrDefault gives null for an empty Server_Accounts table and the row when
                // there is exactly one. With two or more rows it throws, the outer catch shows the
                // message, and neither the login nor the fingerprint task runs.
                var check = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();
                if (check == null)
                {
                    // First_Login is created and shown only for an empty Server_Accounts table;
                    // with one row, the constructor goes straight on to queue the fingerprint
                    // task.
                    var login = new First_Login();
                    // ShowDialog blocks the constructor until First_Login closes. The fingerprint
                    // task below is only queued after that. Closed without a vendor login (Alt+F4,
                    // taskbar) it ends the program as its "Thoát" button does, and the fingerprint
                    // reader is not started.
                    if (login.ShowDialog() != true) { Application.Current.Shutdown(); return; }
                }

                // Initialize fingerprint device in background (non-blocking)
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // The task runs on a thread-pool thread and is never awaited, so the
                    // constructor returns at once. The try around the whole body keeps any
                    // exception from leaving the task faulted and unobserved.
                    try
                    {
                        // The config is read here on the background thread. When useFingerPrinter
                        // is false, the task ends without touching the device or the UI.
                        var config = ViewModels.ConfigManager.LoadConfig();
                        if (config.useFingerPrinter)
                        {
                            // Add small delay to let UI load first
                            await System.Threading.Tasks.Task.Delay(1500);

                            // Each status line goes to both the debugger output and standard
                            // output, so it appears whichever one is being watched.
                            System.Diagnostics.Debug.WriteLine("[MainWindow] 🔄 Initializing fingerprint device in background...");
                            System.Console.WriteLine("[MainWindow] 🔄 Initializing fingerprint device in background...");

                            // InitializeAsync reports success as a bool. A false result and a
                            // thrown exception take different paths: false is handled below, and
                            // only an exception reaches the catch.
                            var initialized = await Services.ZKFingerManager.Instance.InitializeAsync();

                            // Update UI on main thread
                            this.Dispatcher.Invoke(() =>
                            {
                                // This block runs on the UI thread through Dispatcher.Invoke, and
                                // the background thread waits for it, so the snackbar queue is
                                // only touched from the thread that owns the window.
                                if (initialized)
                                {
                                    System.Diagnostics.Debug.WriteLine("[MainWindow] ✅ Fingerprint device ready");
                                    System.Console.WriteLine("[MainWindow] ✅ Fingerprint device ready");
                                    // The message goes to whatever queue the static holds when
                                    // this runs, which is this window's queue unless another
                                    // MainWindow has been constructed since.
                                    GlobalMessageQueue?.Enqueue("✅ Máy vân tay sẵn sàng");
                                }
                                else
                                {
                                    // An unavailable reader is only logged, and the user sees no
                                    // snackbar for it.
                                    System.Diagnostics.Debug.WriteLine("[MainWindow] ⚠\uFE0F Fingerprint device not available");
                                    System.Console.WriteLine("[MainWindow] ⚠\uFE0F Fingerprint device not available");
                                }
                            });
                        }
                    }
                    catch (Exception fpEx)
                    {
                        // Errors from loading the config or from device setup end here and are
                        // only logged, so the window keeps running without the reader.
                        System.Diagnostics.Debug.WriteLine($"[MainWindow] ❌ Fingerprint init error: {fpEx.Message}");
                        System.Console.WriteLine($"[MainWindow] ❌ Fingerprint init error: {fpEx.Message}");
                    }
                });
            }    
            catch (Exception ex)
            {
                // Reached when the account query fails, for example with two Server_Accounts rows,
                // or when creating or showing First_Login throws. The message is shown, and the
                // window still finishes constructing without the fingerprint task.
                MessageBox.Show(ex.Message);
            }
            
        }
    }
}
