/*
 * Keeps the bill state for one table's detail screen: game and product subtotals, discounts,
 * markups, service fees, taxes and the final total, plus the selections and inputs that drive
 * them. Choosing an event discount runs a strategy over the rows selected in ListView_Game_Orders,
 * clamps what it returns, and hands off to ApplyTaxAndServiceFee, which recomputes fees, tax and
 * Total_Money from the shared fields. Voucher and customer helpers work out discount amounts from
 * the same selected rows and the loaded config. The event markups, the per-line product discounts
 * and _discountSource are written by the discount step and read by the fee step.
 * ClearDiscountSource and ResetAllPricing zero that state so the next discount source starts from
 * nothing.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels.EventDiscountStrategies;
using Lorrovan.ViewModels.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Backing values for the game and product subtotals: event discounts are clamped to them,
        /// and the tax and final-total step starts from them.
        /// </summary>
        int _Game_Money = 0;
        int _Product_Money = 0;
        /// <summary>
        /// Loaded once when the view model is built; CalculateCustomerDiscountOnRemaining reloads
        /// it into this field on every call, while GetTaxAndFeeConfig loads its own local copy.
        /// </summary>
        Models.AppConfig config = ConfigManager.LoadConfig();

        ObservableCollection<Models.Game_And_Product_Orders> _List_Game_And_Product_Orders;
        public ObservableCollection<Models.Game_And_Product_Orders> List_Game_And_Product_Orders
        {
            get { return _List_Game_And_Product_Orders; }
            set { _List_Game_And_Product_Orders = value; OnPropertyChanged("List_Game_And_Product_Orders"); }
        }

        FrameworkElement _AddProductMenuView;
        public FrameworkElement AddProductMenuView
        {
            get { return _AddProductMenuView; }
            set { _AddProductMenuView = value; OnPropertyChanged("AddProductMenuView"); }
        }

        string _Input_Note_Accumulate;
        public string Input_Note_Accumulate
        {
            get { return _Input_Note_Accumulate; }
            set { _Input_Note_Accumulate = value; OnPropertyChanged("Input_Note_Accumulate"); }
        }

        ObservableCollection<Models.Menu_Categorys> _List_Category;
        public ObservableCollection<Models.Menu_Categorys> List_Category
        {
            get { return _List_Category; }
            set { _List_Category = value; OnPropertyChanged("List_Category"); }
        }

        /// <summary>
        /// Zeroes every pricing field and drops the event and customer selections.
        /// ClearDiscountSource runs first, so markups and line discounts are gone before the money
        /// fields are set to zero.
        /// </summary>
        private void ResetAllPricing()
        {
            ClearStaffSelection();
            ClearDiscountSource();
            _discountSource = DiscountSource.None;

            Service_Fee_Game = 0;
            Service_Fee_Product = 0;
            Discount_Event_Game_Old = 0;
            Discount_Event_Product_Old = 0;
            Discount_Old = 0;
            Discount_Product_Old = 0;
            A_Minus = 0;
            // Setting the event selection to null goes through its setter, which only raises the
            // change notification for null, so no strategy runs during the reset.
            Selected_Event_Discount_Item = null;
            Selected_User_Item = null;
            Game_Money = 0;
            Total_Money = 0;
            Product_Money = 0;
            Tax_Game = 0;
            Tax_Product = 0;
            Total_Tax = 0;
        }

        // ── TaxService: Tax & Fee sub-flow (helpers + apply) ──
        private Helpers.TaxAndFeeConfig GetTaxAndFeeConfig()
        {
            // SingleOrDefault gives null when there is no club row, and the ?? 0 fallbacks then
            // mean zero tax; it throws if there is more than one row.
            var clubInfo = Models.DataProvider.Ins.Data.Club_Info.SingleOrDefault();
            // A fresh load on each call means edited service fee percentages apply at the next
            // recalculation.
            var config = ConfigManager.LoadConfig();
            return new Helpers.TaxAndFeeConfig
            {
                TaxGamePercent      = (int?)clubInfo?.Tax_Game ?? 0,
                TaxProductPercent   = (int?)clubInfo?.Tax_Product ?? 0,
                ServiceFeeGamePercent    = config?.serviceFeeGame ?? 0,
                ServiceFeeProductPercent = config?.serviceFeeProduct ?? 0
            };
        }

        /// <summary>
        /// Copies only the tax figures; service fees and Total_Money are left as they are.
        /// </summary>
        private void ApplyTaxAndFeeResult(Helpers.TaxAndFeeResult result)
        {
            Tax_Game = result.TaxGame;
            Tax_Product = result.TaxProduct;
            Total_Tax = result.TotalTax;
        }
        // ── Hết TaxService khối ──

        public SerialPort Serial_Port
        {
            get { return _Serial_Port; }
            set { _Serial_Port = value; OnPropertyChanged("Serial_Port"); }
        }

        public SerialPort Serial_Port_On_Off
        {
            get { return _Serial_Port_On_Off; }
            set { _Serial_Port_On_Off = value; OnPropertyChanged("Serial_Port_On_Off"); }
        }

        int _Discount = 0;
        public int Discount
        {
            get { return _Discount; }
            set { _Discount = value; OnPropertyChanged("Discount"); }
        }

        int _A_Plus = 0;
        public int A_Plus
        {
            get { return _A_Plus; }
            set { _A_Plus = value; OnPropertyChanged("A_Plus"); }
        }

        int _Total_Up_Price_Game = 0; // Event/Promotion tăng GamePrice (PromotionGame)
        public int Total_Up_Price_Game
        {
            get { return _Total_Up_Price_Game; }
            set { _Total_Up_Price_Game = value; OnPropertyChanged("Total_Up_Price_Game"); }
        }

        int _Total_Up_Price_Product = 0; // Event/Promotion tăng GamePrice (PromotionProduct)
        public int Total_Up_Price_Product
        {
            get { return _Total_Up_Price_Product; }
            set { _Total_Up_Price_Product = value; OnPropertyChanged("Total_Up_Price_Product"); }
        }

        int _A_Minus = 0;
        public int A_Minus
        {
            get { return _A_Minus; }
            set
            {
                _A_Minus = value;
                OnPropertyChanged("A_Minus");
            }
        }

        int _Give_Money = 0;
        public int Give_Money
        {
            get { return _Give_Money; }
            set { _Give_Money = value; OnPropertyChanged("Give_Money"); }
        }

        int _Rep_Money = 0;
        public int Rep_Money
        {
            get { return _Rep_Money; }
            set { _Rep_Money = value; OnPropertyChanged("Rep_Money"); }
        }

        int _Tax_Game = 0;
        public int Tax_Game
        {
            get { return _Tax_Game; }
            set { _Tax_Game = value; OnPropertyChanged("Tax_Game"); }
        }

        int _Tax_Product = 0;
        public int Tax_Product
        {
            get { return _Tax_Product; }
            set { _Tax_Product = value; OnPropertyChanged("Tax_Product"); }
        }

        int _Total_Tax = 0;
        public int Total_Tax
        {
            get { return _Total_Tax; }
            set { _Total_Tax = value; OnPropertyChanged("Total_Tax"); }
        }

        /// <summary>
        /// ApplyTaxAndServiceFee sets this to the game markup plus the product markup plus the
        /// total service fee, so it is more than the game markup alone. The setter also logs every
        /// assignment to the debug output.
        /// </summary>
        int _Up_Price_Game_Money = 0; // = Event Tăng Game 
        public int Up_Price_Game_Money
        {
            get { return _Up_Price_Game_Money; }
            set
            {
                _Up_Price_Game_Money = value;
                OnPropertyChanged("Up_Price_Game_Money");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] Up_Price_Game_Money SET to: {value:N0}đ");
            }
        }

        int _Total_Money = 0;
        public int Total_Money
        {
            get { return _Total_Money; }
            set { _Total_Money = value; OnPropertyChanged("Total_Money"); }
        }

        int _Discount_Product = 0;
        public int Discount_Product
        {
            get { return _Discount_Product; }
            set { _Discount_Product = value; OnPropertyChanged("Discount_Product"); }
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a binding does not refresh when code
        /// assigns them. Selected_Voucher is nulled when an event is chosen and in
        /// ResetDiscountState.
        /// </summary>
        public Voucher Selected_Voucher { get; set; }
        public int Total_All_Minutes { get; set; }

        bool _isPrintTemp = false;
        public bool IsPrintTemp
        {
            get { return _isPrintTemp; }
            set { _isPrintTemp = value; OnPropertyChanged("IsPrintTemp"); }
        }

        bool _isReturnProduct = false;
        public bool isReturnProduct
        {
            get { return _isReturnProduct; }
            set { _isReturnProduct = value; OnPropertyChanged("isReturnProduct"); }
        }

        public int Id_Table { get; set; }

        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Event_Current_Game { get; set; }
        public ICommand IdentifyCustomerCommand { get; set; }
        public ICommand IdentifyStaffCommand { get; set; }
        public ICommand Selected_All_Game { get; set; }
        public ICommand Auto_Search_User { get; set; }
        public ICommand Auto_Search_Product { get; set; }
        public ICommand Add_Product_To_Game_Command { get; set; }
        public ICommand Add_A_Minus_Command { get; set; }
        public ICommand Normal_Checkout_Command { get; set; }
        public ICommand Normal_Checkout_Without_Print_Command { get; set; }
        public ICommand CK_Checkout_Command { get; set; }
        public ICommand Transform_Table_Command { get; set; }
        public ICommand Add_Customer_Command { get; set; }
        public ICommand Add_Staff_Command { get; set; }
        public ICommand Change_Start_Time_Command { get; set; }
        public ICommand Delete_Game_Command { get; set; }
        public ICommand Print_Bill_Command { get; set; }
        public ICommand Change_Discount_Game { get; set; }
        public ICommand Voucher_Code_Enter { get; set; }
        public ICommand Open_Menu_Product { get; set; }
        public ICommand Return_Product_Current { get; set; }

        string _Title_UserControl;
        public string Title_UserControl
        {
            get { return _Title_UserControl; }
            set { _Title_UserControl = value; OnPropertyChanged("Title_UserControl"); }
        }

        ObservableCollection<Models.Cus_Game_Orders> _List_Game_Orders = null;

        Models.Game_And_Product_Orders _Selected_Game_Order_Item = null;
        ObservableCollection<Models.Cus_Customers> _List_Users;

        public ICommand Game_Orders_Selection_Changed { get; set; }

        Models.Cus_Product_Category _Selected_Product_Category_Item = null;

        Models.Event_Discounts _Selected_Event_Discount_Item = null;
        ObservableCollection<Models.Event_Discounts> _List_Event_Discounts = null;

        // Event tăng giá game/đồ
        private int _eventUpPriceGame = 0;
        private int _eventUpPriceProduct = 0;
        /// <summary>
        /// Maps an order line Id to the product discount given to that line. It is filled by an
        /// event strategy result or by the percent branch of VoucherProductDiscount, and passed to
        /// the tax helper. Null means no per-line split.
        /// </summary>
        private Dictionary<int, int> _productLineDiscounts;

        bool _isAllowInputCustomer = true;
        ObservableCollection<Models.Cus_Ouput_Orders> _List_Output_Orders = null;
        Models.Cus_Ouput_Orders _Selected_Output_Order_Item = null;
        ObservableCollection<Models.Cus_Ouput_Orders> _Selected_Output_Orders_Items = null;

        ListView ListView_Ouput_Orders { get; set; }
        /// <summary>
        /// Its SelectedItems feed the event context, the voucher line lists and the product list
        /// for tax, so those paths need it set before they run.
        /// </summary>
        public ListView ListView_Game_Orders { get; set; }

        public Cus_Product_Category Selected_Product_Category_Item
        {
            get { return _Selected_Product_Category_Item; }
            set { _Selected_Product_Category_Item = value; OnPropertyChanged("Selected_Product_Category_Item"); }
        }

        public ObservableCollection<Cus_Customers> List_Users
        {
            get { return _List_Users; }

            set { _List_Users = value; OnPropertyChanged("List_Users"); }
        }

        public Models.Game_And_Product_Orders Selected_Game_Order_Item
        {
            get { return _Selected_Game_Order_Item; }

            set { _Selected_Game_Order_Item = value; OnPropertyChanged("Selected_Game_Order_Item"); }
        }

        public ObservableCollection<Models.Cus_Game_Orders> List_Game_Orders
        {
            get { return _List_Game_Orders; }
            set { _List_Game_Orders = value; OnPropertyChanged("List_Game_Orders"); }
        }

        /// <summary>
        /// Choosing a non-null event wipes the staff selection, the voucher and any earlier
        /// discount, then prices the selected rows with the event's strategy. Any exception rolls
        /// the discount back and shows a message. Null only notifies.
        /// </summary>
        public Models.Event_Discounts Selected_Event_Discount_Item
        {
            get { return _Selected_Event_Discount_Item; }
            set
            {
                _Selected_Event_Discount_Item = value;
                OnPropertyChanged("Selected_Event_Discount_Item");
                if (Selected_Event_Discount_Item != null)
                {
                    try
                    {
                        // Only one discount source is active at a time: the staff and voucher
                        // discounts are removed before the event's values are written.
                        ClearStaffSelection();
                        // Xóa voucher khi chọn event để tránh conflict giảm /phút + giảm cố định
                        VoucherCodeInput = null;
                        Selected_Voucher = null;
                        // ── Discount/Model + TaxService ──
                        ClearDiscountSource();
                        A_Minus = 0;
                        // The source is marked Event only after ClearDiscountSource, because
                        // clearing does not reset it.
                        _discountSource = DiscountSource.Event;

                        // Tạo Context và tính toán
                        var strategy = EventDiscountStrategyFactory.GetStrategy(Selected_Event_Discount_Item.Event_Type.Value);
                        // The strategy gets no customer and no manual reduction, and it gets the
                        // current subtotals. An event with no Event_Type has already thrown on
                        // .Value above, and that exception goes to the catch.
                        var context = new EventDiscountStrategies.DiscountContext
                        {
                            EventDiscount = Selected_Event_Discount_Item,
                            SelectedItems = ListView_Game_Orders.SelectedItems.Cast<Models.Game_And_Product_Orders>().ToList(),
                            TableId = Id_Table,
                            SelectedUser = null,
                            AMinus = 0,
                            CurrentGameMoney = Game_Money,
                            CurrentProductMoney = Product_Money
                        };

                        var result = strategy.Calculate(context);

                        // Apply kết quả
                        Discount = Math.Min(result.Discount, Game_Money);
                        // Both discounts are capped at their subtotal: if the strategy returns
                        // 120000 for game while Game_Money is 100000, Discount becomes 100000.
                        Discount_Product = Math.Min(result.DiscountProduct, Product_Money);

                        // Event tăng giá game/đồ
                        _eventUpPriceGame = result.Total_Up_Price_Game;
                        // The markups and line discounts are only stored here;
                        // ApplyTaxAndServiceFee is what folds them into fees and the total.
                        _eventUpPriceProduct = result.Total_Up_Price_Product;
                        _productLineDiscounts = result.ProductLineDiscounts;

                        // A_Minus was just set to zero, so only the discount is taken off. With
                        // Game_Money 200000, Discount 50000 and Accumulate 5, A_Plus is 150000 × 5
                        // / 100 = 7500. A negative base gives 0.
                        if (Selected_User_Item != null)
                            A_Plus = Math.Max(0, (Game_Money - Discount - A_Minus) * Selected_User_Item.Customer.Accumulate.Value / 100);

                        // ── TaxService: Tax & Fee (dùng helpers + apply) ──
                        ApplyTaxAndServiceFee();

                        // After the fee step, a total below zero is shown as 0.
                        Total_Money = Total_Money < 0 ? 0 : Total_Money;
                        System.Diagnostics.Debug.WriteLine(
                            $"[EVENT DISCOUNT] Type={Selected_Event_Discount_Item.Event_Type} " +
                            $"Giảm game={Discount:N0}đ, đồ={Discount_Product:N0}đ, " +
                            $"Tăng game={_eventUpPriceGame:N0}đ, đồ={_eventUpPriceProduct:N0}đ → Total_Money={Total_Money:N0}đ");
                    }
                    catch (Exception ex)
                    {
                        // Resetting to null re-enters this setter, but the null check skips
                        // recalculation. Any discounts set above are cleared and totals recomputed.
                        Selected_Event_Discount_Item = null;
                        // Zeroes whatever the failed attempt had already written. The inner try
                        // swallows a second failure, such as a missing list view, so the message
                        // box still appears.
                        ClearDiscountSource();
                        _discountSource = DiscountSource.None;
                        try { ApplyTaxAndServiceFee(); } catch { }
                        MessageBox.Show($"Chọn game và đồ thanh toán trước!\n{ex.Message}");
                    }
                }
            }
        }

        public ObservableCollection<Models.Event_Discounts> List_Event_Discounts
        {
            get { return _List_Event_Discounts; }

            set { _List_Event_Discounts = value; OnPropertyChanged("List_Event_Discounts"); }
        }

        public bool isAllowInputCustomer
        {
            get { return _isAllowInputCustomer; }

            set { _isAllowInputCustomer = value; OnPropertyChanged("isAllowInputCustomer"); }
        }

        public ObservableCollection<Models.Cus_Ouput_Orders> List_Output_Orders
        {
            get { return _List_Output_Orders; }

            set { _List_Output_Orders = value; OnPropertyChanged("List_Output_Orders"); }
        }

        public Models.Cus_Ouput_Orders Selected_Output_Order_Item
        {
            get { return _Selected_Output_Order_Item; }

            set { _Selected_Output_Order_Item = value; OnPropertyChanged("Selected_Output_Order_Item"); }
        }

        public ObservableCollection<Models.Cus_Ouput_Orders> Selected_Output_Orders_Items
        {
            get { return _Selected_Output_Orders_Items; }

            set { _Selected_Output_Orders_Items = value; OnPropertyChanged("Selected_Output_Orders_Items"); }
        }

        Models.Cus_Customers _Selected_User_Item = null;

        string _VoucherCodeInput = null;
        string _StaffSearchInput = null;
        bool _suppressStaffSearch = false;
        bool _IsStaffSuggestionOpen = false;
        Models.User _Selected_Staff_Item = null;


        public string VoucherCodeInput
        {
            get
            {
                return _VoucherCodeInput;
            }

            set { _VoucherCodeInput = value; OnPropertyChanged("VoucherCodeInput"); }
        }

        /// <summary>
        /// Each change of the text runs a staff search, unless the staff setter is writing the
        /// chosen name into the box.
        /// </summary>
        public string StaffSearchInput
        {
            get { return _StaffSearchInput; }

            set
            {
                _StaffSearchInput = value;
                OnPropertyChanged("StaffSearchInput");
                if (_suppressStaffSearch) return;
                SearchStaff(value);
            }
        }

        public bool IsStaffSuggestionOpen
        {
            get { return _IsStaffSuggestionOpen; }

            set { _IsStaffSuggestionOpen = value; OnPropertyChanged("IsStaffSuggestionOpen"); }
        }

        public ObservableCollection<Models.User> List_Staff_Suggestions
        {
            get { return _List_Staff_Suggestions; }

            set { _List_Staff_Suggestions = value; OnPropertyChanged("List_Staff_Suggestions"); }
        }

        public Models.User Selected_Staff_Item
        {
            get
            {
                return _Selected_Staff_Item;
            }

            // Null clears the selection and only notifies. Otherwise the suggestion list closes,
            // the staff member's name goes into the search box, and that staff member's discount
            // is applied.
            set
            {
                _Selected_Staff_Item = value;
                OnPropertyChanged("Selected_Staff_Item");

                if (value == null)
                    return;

                IsStaffSuggestionOpen = false;
                // The flag stays raised only while the name is written, so filling the box does
                // not start a new search; it is lowered before ApplyStaffDiscount runs.
                _suppressStaffSearch = true;
                StaffSearchInput = value.Real_Name;
                _suppressStaffSearch = false;

                ApplyStaffDiscount(value);
            }
        }
        // ── Discount/Model + TaxService: private void ResetDiscountState() ──
        private void ResetDiscountState()
        {
            // The old discounts are added back to the total before they are zeroed: a total of
            // 180000 with Discount 20000 becomes 200000. Markups and fees are not taken out of the
            // total here.
            Total_Money = Total_Money + Discount + Discount_Product;
            Discount = 0;
            Discount_Product = 0;
            Up_Price_Game_Money = 0;
            A_Plus = 0;
            A_Minus = 0;
            VoucherCodeInput = null;
            Selected_Voucher = null;
            Selected_User_Item = null;
        }
        // ── Hết Discount/Model khối ──

        // ── Discount/Model + TaxService: private void ApplyDiscountResult() ──
        private void ApplyDiscountResult(EventDiscountStrategies.DiscountResult result)
        {
            // Logs the incoming values and then copies them into the bound properties, including
            // the Game_Money and Product_Money subtotals. It does not touch taxes, fees or
            // Total_Money.
            System.Diagnostics.Debug.WriteLine("════════════════════════════════════════");
            System.Diagnostics.Debug.WriteLine("[ApplyDiscountResult] BẮT ĐẦU");
            System.Diagnostics.Debug.WriteLine($"  Game_Money        = {result.GameMoney:N0}đ");
            System.Diagnostics.Debug.WriteLine($"  Product_Money     = {result.ProductMoney:N0}đ");
            System.Diagnostics.Debug.WriteLine($"  Discount          = {result.Discount:N0}đ");
            System.Diagnostics.Debug.WriteLine($"  Discount_Product  = {result.DiscountProduct:N0}đ");
            System.Diagnostics.Debug.WriteLine($"  UpPriceGameMoney  = {result.UpPriceGameMoney:N0}đ");
            System.Diagnostics.Debug.WriteLine($"  A_Plus            = {result.APlus:N0}đ");

            Game_Money = result.GameMoney;
            Product_Money = result.ProductMoney;
            Discount = result.Discount;
            Discount_Product = result.DiscountProduct;
            Up_Price_Game_Money = result.UpPriceGameMoney;
            Total_Up_Price_Game = result.Total_Up_Price_Game;
            Total_Up_Price_Product = result.Total_Up_Price_Product;
            A_Plus = result.APlus;
        }
        // ── Hết Discount/Model khối ──

        public int Service_Fee_Game { get; private set; }
        public int Service_Fee_Product { get; private set; }

        // ── Discount/Model: private int VoucherGameDiscount() ──
        private int VoucherGameDiscount(int value)
        {
            // A value up to 100 is read as a percentage and anything above as a fixed amount, so
            // 100 means 100% while 101 means 101. Zero and negative values also take the
            // percentage branch.
            if (value <= 100)
            {
                // Only selected game rows that are not payment lines count. Each line price, with
                // null read as 0, is rounded before the percentage is allocated.
                var lines = ListView_Game_Orders.SelectedItems.Cast<Models.Game_And_Product_Orders>()
                    .Where(i => !i.Is_Product && !i.Is_Payment)
                    .Select(i => RoundUpToThousand(i.Total_Price ?? 0))
                    .ToList();
                // The percentage is split per line with the rounding function applied to each
                // share. The sum is then capped at Game_Money.
                var allocated = BillAllocator.PercentPerLine(lines, value, RoundUpToThousand);
                return Math.Min(allocated.Sum(), Game_Money);
            }
            // A fixed amount is first capped at Game_Money, then rounded; the outer Math.Min keeps
            // the result at or below Game_Money even if rounding raised it.
            return Math.Min(RoundUpToThousand(Math.Min(value, Game_Money)), Game_Money);
        }
        // ── Hết Discount/Model khối ──

        // ── Discount/Model: private int VoucherProductDiscount() ──
        private int VoucherProductDiscount(int value)
        {
            // Same boundary as the game case: 100 or less is a percentage, more is a fixed amount.
            if (value <= 100)
            {
                var lines = ListView_Game_Orders.SelectedItems.Cast<Models.Game_And_Product_Orders>()
                    .Where(i => i.Is_Product && !i.Is_Payment)
                    .ToList();
                var prices = lines.Select(i => i.Total_Price ?? 0).ToList();
                var allocated = BillAllocator.PercentPerLine(prices, value, RoundUpToThousand);
                // Each percentage call replaces the whole map, keyed by line Id. A repeated Id
                // keeps the last share. The PercentPerLine result needs at least as many entries
                // as there are lines. The fixed-amount branch leaves any earlier map in place.
                _productLineDiscounts = new Dictionary<int, int>();
                for (int i = 0; i < lines.Count; i++)
                    _productLineDiscounts[lines[i].Id] = allocated[i];
                return Math.Min(allocated.Sum(), Product_Money);
            }
            // Fixed amounts are capped at Product_Money before and after rounding, and no per-line
            // split is made.
            return Math.Min(RoundUpToThousand(Math.Min(value, Product_Money)), Product_Money);
        }
        // ── Hết Discount/Model khối ──

        // ── Discount/Model + TaxService: private void ClearDiscountSource() ──
        private void ClearDiscountSource()
        {
            // Zeroes the discount and markup outputs and drops the line map. A_Minus, Total_Money,
            // taxes, fees and _discountSource are left alone, so callers recompute or reset them.
            Discount = 0;
            Discount_Product = 0;
            Up_Price_Game_Money = 0;
            Total_Up_Price_Game = 0;
            Total_Up_Price_Product = 0;
            _eventUpPriceGame = 0;
            _eventUpPriceProduct = 0;
            _productLineDiscounts = null;
            A_Plus = 0;
        }
        // ── Hết Discount/Model khối ──

        // ── TaxService: private void ApplyTaxAndServiceFee() ──
        private void ApplyTaxAndServiceFee()
        {
            // Reads Game_Money, Product_Money, both discounts, the event markups and the line map
            // as they stand, so these must be set first. The product list comes from the selected
            // rows that are products and not payment lines.
            var taxConfig = GetTaxAndFeeConfig();

            // Parse products from ListView
            var products = ListView_Game_Orders.SelectedItems.Cast<Models.Game_And_Product_Orders>()
                .Where(i => i.Is_Product && !i.Is_Payment)
                .ToList();

            // Compute tax and service fee via helper
            var result = BillingHelper.CalculateTaxAndServiceFee(
                Game_Money, Product_Money,
                Discount, Discount_Product,
                taxConfig, products,
                _productLineDiscounts,
                _eventUpPriceGame,
                _eventUpPriceProduct);

            // Apply result → ViewModel state
            Service_Fee_Game = result.ServiceFeeGame;
            Service_Fee_Product = result.ServiceFeeProduct;
            Total_Up_Price_Game = _eventUpPriceGame;
            Total_Up_Price_Product = _eventUpPriceProduct;
            // Markups from both sides and the service fee are summed into one up-charge, which is
            // passed to the final total.
            Up_Price_Game_Money = _eventUpPriceGame + _eventUpPriceProduct + result.TotalServiceFee;
            Tax_Game = result.TaxGame;
            Tax_Product = result.TaxProduct;
            // The total tax is rebuilt from the two parts just assigned, not taken from the
            // helper's own total.
            Total_Tax = Tax_Game + Tax_Product;

            // Runs last, after the up-charge and the tax are set, because the final total uses
            // both.
            Total_Money = BillingHelper.CalculateFinalTotal(
                Game_Money, Product_Money,
                Discount, Discount_Product,
                Up_Price_Game_Money, Total_Tax);

            System.Diagnostics.Debug.WriteLine(
                $"[ApplyTaxAndServiceFee] Giảm game={Discount:N0} đồ={Discount_Product:N0} | " +
                $"Event tăng game={_eventUpPriceGame:N0} đồ={_eventUpPriceProduct:N0} | " +
                $"Phí game={Service_Fee_Game:N0} đồ={Service_Fee_Product:N0} | " +
                $"VAT game={Tax_Game:N0} đồ={Tax_Product:N0} | Total_Money={Total_Money:N0}");
        }
        // ── Hết TaxService khối ──

        public static int CalculateDiscount(List<Models.Game_And_Product_Orders> products, int Max_Discount)
        {
            // Adds up the unit prices of the most expensive Max_Discount units. With A at 50000 ×
            // 2 and B at 30000 × 3 and Max_Discount 3, the result is 50000 + 50000 + 30000 =
            // 130000.
            List<Models.Game_And_Product_Orders> sortedProducts = products.OrderByDescending(p => p.Price_Per_Unit).ToList();

            int total = 0;
            int itemCount = 0;

            foreach (var product in sortedProducts)
            {
                for (int i = 0; i < product.Quantity; i++)
                {
                    total += product.Price_Per_Unit.Value;
                    itemCount++;

                    // The check fires only on an exact match. If Max_Discount is 0, negative or
                    // larger than the unit count, the loops finish and every unit is summed.
                    if (itemCount == Max_Discount)
                    {
                        return total;
                    }
                }
            }

            return total;
        }
        // ── Discount/Model: private (int, int, int) CalculateCustomerDiscountOnRemaining() ──
        private (int gameDisc, int prodDisc, int accDisc) CalculateCustomerDiscountOnRemaining(int remainingGameMoney, int remainingProductMoney)
        {
            // Needs Selected_User_Item with a Customer. The customer's Discount, Discount_Product
            // and Accumulate are read with .Value, so null fields throw.
            config = ConfigManager.LoadConfig();

            int dGame = Selected_User_Item.Customer.Discount.Value;
            int dProd = Selected_User_Item.Customer.Discount_Product.Value;

            // A config switch that is turned off sets that base percentage to 0. A missing config
            // keeps both percentages.
            if (config != null && !config.allowDiscountGame) dGame = 0;
            if (config != null && !config.allowDiscountProduct) dProd = 0;

            DateTime currentDate = PreciseClockService.Instance.CurrentTime.DateTime;
            var customerCard = DataProvider.Ins.Data.Customer_Buy_Cards
                .Where(c => c.Id_Customer == Selected_User_Item.Customer.Id && c.Exp_Date >= currentDate)
                .OrderByDescending(c => c.Created_Date)
                .FirstOrDefault();

            // The newest unexpired bought card replaces both percentages outright, including any
            // the config switch had zeroed.
            if (customerCard != null)
            {
                var customerCardInfo = DataProvider.Ins.Data.Customer_Cards.FirstOrDefault(c => c.Id == customerCard.Id_Card);
                if (customerCardInfo != null)
                {
                    dGame = customerCardInfo.Discount_Game.Value;
                    dProd = customerCardInfo.Discount_Product.Value;
                }
            }

            // Lifetime spend is the sum of the customer's accumulate rows; with no rows, or only
            // null prices, it is 0.
            int totalPayment = DataProvider.Ins.Data.Accumulates
                .Where(c => c.Id_Customer == Selected_User_Item.Customer.Id)
                .Sum(c => c.Total_Price) ?? 0;

            // Picks the loyalty card (Type_Card 1) with the highest game discount whose spend
            // threshold has been reached.
            var loyaltyCard = DataProvider.Ins.Data.Customer_Cards
                .Where(c => c.Type_Card == 1 && c.Class_Money_Card <= totalPayment)
                .OrderByDescending(c => c.Discount_Game)
                .FirstOrDefault();

            // Each side takes the larger of the two percentages on its own. A base of 5 game and
            // 10 product against a card of 8 and 3 gives 8 and 10.
            if (loyaltyCard != null)
            {
                dGame = Math.Max(dGame, loyaltyCard.Discount_Game.Value);
                dProd = Math.Max(dProd, loyaltyCard.Discount_Product.Value);
            }

            // Integer division truncates: 305500 at 10% gives 30550 before rounding.
            int gameDisc = remainingGameMoney * dGame / 100;
            int prodDisc = remainingProductMoney * dProd / 100;

            gameDisc = RoundUpToThousand(gameDisc);
            prodDisc = RoundUpToThousand(prodDisc);

            int afterDiscount = remainingGameMoney - gameDisc - A_Minus;
            // Uses the rounded game discount and the current A_Minus and is not clamped, so it can
            // come out negative. With 300000 remaining, a 30000 discount, A_Minus 20000 and
            // Accumulate 5, the result is 250000 × 5 / 100 = 12500.
            int accDisc = afterDiscount * Selected_User_Item.Customer.Accumulate.Value / 100;

            return (gameDisc, prodDisc, accDisc);
        }
        // ── Hết Discount/Model khối ──
    }
}
