/*
 * Loads the billing detail for the table whose id is in Id_Table. It reads the config and club
 * settings, resets the payment, discount and voucher state, and looks up the table and the cashier
 * name for the title. It then fills List_Game_And_Product_Orders as one flat list in three passes:
 * unpaid games for the table, each followed by its unpaid products; then already-paid games that
 * still carry unpaid products; then products not tied to any game. List_Game_Orders gets one entry
 * per game row with the same Stt, and the single stt counter runs through all three passes. The
 * load ends by building the list of event discounts that are active today.
 */
using Lorrovan.Models;
using Lorrovan.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Reloads the detail view for the table in Id_Table. It clears the payment and discount
        /// state from the previous open, then rebuilds the row lists from the database. Everything
        /// runs inside one try whose catch shows the error message, so any exception stops the load. The
        /// lists then keep whatever was filled up to that point.
        /// </summary>
        private void Load_Table_Detail(object p)
        {
            // The one try covers the config read, every database query and the LoginWindow
            // construction, so any failure on the way lands in the message-box catch at the end.
            try
            {
                // The config is read again on each load, so edits to it take effect the next time
                // the detail is opened. The two flags are copied from it before any database work.
                config = ConfigManager.LoadConfig();
                isAllowInputCustomer = config.isAllowInputCustomer;
                isReturnProduct = config.isReturnProduct;
                // One context serves every query below and is disposed when the using block ends.
                // The entity objects stored on the rows, Game_Order_Item and Output_Order_Item,
                // stay referenced after that.
                using (var dbContext = new BilliardsDatabaseEntities())
                {
                    // Only the first Club_Info row is consulted.
                    var inforClub = dbContext.Club_Info.FirstOrDefault();
                    if (inforClub != null)
                    {
                        // IsPrintTemp becomes true only for a non-null, non-zero tax. A tax of 10
                        // gives true, and null or 0 gives false. With no club row at all,
                        // IsPrintTemp keeps whatever value it had before.
                        if (inforClub.Tax != null && inforClub.Tax != 0)
                            IsPrintTemp = true;
                        else
                            IsPrintTemp = false;
                    }
                    // These resets run before the table lookup, so state left from the previous
                    // open is cleared even when the table turns out not to exist.
                    VoucherCodeInput = null;
                    Selected_Voucher = null;
                    Discount_Old = 0;
                    Discount_Product_Old = 0;
                    Discount_Event_Game_Old = 0;
                    Discount_Event_Product_Old = 0;
                    Input_Note_Accumulate = null;
                    // List_Users is replaced with an empty collection, not cleared in place, so
                    // anything still holding the old collection keeps the old items.
                    List_Users = new ObservableCollection<Cus_Customers>();
                    Selected_Game_Order_Item = null;
                    Check_Add_Product_Orther = 0;
                    // ClearDiscountSource is called first, and then _discountSource is set to None
                    // explicitly, so the source ends at None whatever that call does with it.
                    ClearDiscountSource();
                    _discountSource = DiscountSource.None;
                    Total_Up_Price_Game = 0;
                    Total_Up_Price_Product = 0;
                    Give_Money = 0;
                    Rep_Money = 0;
                    Selected_Event_Discount_Item = null;
                    Up_Price_Game_Money = 0;
                    Selected_User_Item = null;
                    // SingleOrDefault returns null when no table matches and throws when more than
                    // one row shares the id. A throw goes to the outer catch.
                    var rs = dbContext.Tables.Where(c => c.Id == Id_Table).SingleOrDefault();
                    // Returning here leaves the title and both row lists from the previous load in
                    // place, because they are only replaced after this point.
                    if (rs == null)
                        return;
                    // A new LoginWindow is built only to read its DataContext. The cashier name
                    // comes from that view model: when Id_Sale is null the login name is used,
                    // otherwise the sale name.
                    LoginWindow loginWindow = new LoginWindow();
                    LoginWindowViewModels dataContext = loginWindow.DataContext as LoginWindowViewModels;
                    int? Id_Login = dataContext.Id_Sale;
                    string Name_Login = string.Empty;
                    if (Id_Login == null)
                    {
                        Name_Login = dataContext.Name_Login;
                    }
                    else
                    {
                        Name_Login = dataContext.Name_Sale;
                    }
                    // Only the exact culture name "vi-VN" gets the Vietnamese title. Every other
                    // culture gets the Korean one. Both show the Vietnamese and Korean table names
                    // and the cashier name.
                    if (System.Threading.Thread.CurrentThread.CurrentCulture.ToString() == "vi-VN")
                        Title_UserControl = "Chi tiết bàn : " + rs.Vn_Table_Name + " ( " + rs.Kr_Table_Name + " ) | Nhân viên thu ngân : " + Name_Login;
                    else
                        Title_UserControl = "테이블상세 : " + rs.Vn_Table_Name + " ( " + rs.Kr_Table_Name + " ) | 계산원 : " + Name_Login;
                    // Both row collections are recreated rather than cleared, so bindings receive
                    // new collection instances on every load.
                    List_Game_Orders = new ObservableCollection<Cus_Game_Orders>();
                    // Only unpaid games of this table are taken. Games still running (End_Time
                    // null) sort first, then finished games by latest end. End times of 10:00,
                    // none and 11:00 come out in the order none, 11:00, 10:00.
                    var all_item_game = new ObservableCollection<Game_Orders>(dbContext.Game_Orders.Where(c => ((c.Paid_Date == null) && (c.Id_Table == Id_Table))).OrderBy(c => c.End_Time == null ? 0 : 1).ThenByDescending(c => c.End_Time));
                    // stt numbers the rows the user sees. Only game rows and standalone product
                    // rows increment it. Product rows nested under a game get no Stt.
                    int stt = 0;
                    List_Game_And_Product_Orders = new ObservableCollection<Game_And_Product_Orders>();
                    foreach (var item in all_item_game)
                    {
                        stt++;
                        // The event name is looked up only when the game has an Id_Event. When the
                        // event row is missing, the name stays empty and no suffix is added to the
                        // label.
                        string _Event_Name = string.Empty;
                        if (item.Id_Event != null)
                        {
                            var Event_Info = dbContext.Event_Discounts.Where(c => c.Id == item.Id_Event).FirstOrDefault();
                            if (Event_Info != null)
                            {
                                _Event_Name = Event_Info.Event_Name;
                            }
                        }
                        var _Item = new Game_And_Product_Orders();
                        _Item.Id = item.Id;
                        _Item.Stt = stt;
                        _Item.Item_Name = "Tiền giờ";
                        // With an event, the label becomes two lines: the fixed label, then the
                        // event name after a newline.
                        if (!string.IsNullOrEmpty(_Event_Name))
                        {
                            _Item.Item_Name = _Item.Item_Name + "\nKM : " + _Event_Name;
                        }
                        _Item.Id_Table_Transform = item.Id_Table_Transform;
                        // The transfer table name is the Vietnamese table name, or an empty string
                        // when Id_Table_Transform matches no table.
                        var tbTransform = dbContext.Tables.Where(c => c.Id == item.Id_Table_Transform).SingleOrDefault();
                        string Name_Table_Transform = string.Empty;
                        if (tbTransform != null)
                        {
                            Name_Table_Transform = tbTransform.Vn_Table_Name;
                        }
                        _Item.Name_Table_Transform = Name_Table_Transform;
                        _Item.Id_Staff = item.Id_Staff;
                        // An Id_Staff whose text form is empty counts as absent and gives
                        // "Unknow". Otherwise it is converted to an int and used as a Users id.
                        if (!string.IsNullOrEmpty(item.Id_Staff.ToString()))
                        {
                            int Id_Customer = Convert.ToInt32(item.Id_Staff);
                            // A failed lookup or a missing user row both end as "Unknow", so one
                            // bad staff id does not abort the whole load.
                            try
                            {
                                var Name_Customer = dbContext.Users.Where(x => x.Id == Id_Customer).SingleOrDefault();
                                if (Name_Customer != null)
                                {
                                    _Item.Staff_Call_Name = Name_Customer.Real_Name;
                                }
                                else
                                    _Item.Staff_Call_Name = "Unknow";
                            }
                            catch (Exception)
                            {
                                _Item.Staff_Call_Name = "Unknow";
                            }
                        }
                        else
                            _Item.Staff_Call_Name = "Unknow";
                        _Item.Id_Customer = item.Id_Customer;
                        _Item.Created_Date = item.Created_Date;
                        _Item.Start_Time = item.Start_Time;
                        _Item.End_Time = item.End_Time;
                        _Item.Price_Per_Unit = item.Price_Unit;
                        _Item.Total_Price = item.Price_Game;
                        _Item.Quantity = item.Count_Minutes;
                        _Item.Is_Product = false;
                        _Item.Game_Order_Item = item;

                        // This sum covers every Ouput_Orders row of the game, paid or not, with
                        // any quantity. The product rows listed below cover only unpaid, non-zero
                        // lines. For example, products of 30 (paid) and 20 (unpaid) give a total
                        // of 50, while only the 20 line is listed.
                        var relate = dbContext.Ouput_Orders.Where(c => c.Id_Game == _Item.Id).Sum(c => c.Product_Price);
                        // A sum that Convert.ToInt32 cannot turn into an int, for instance one
                        // outside the Int32 range, is replaced by 0 and does not stop the load.
                        try
                        {
                            relate = Convert.ToInt32(relate);
                        }
                        catch (Exception)
                        {
                            relate = 0;
                        }
                        _Item.Total_Price_All_Record = relate;
                        // The Cus_Game_Orders entry mirrors the game row with the same Stt and
                        // holds the raw Game_Orders entity.
                        Cus_Game_Orders itemNew = new Cus_Game_Orders();
                        itemNew.Stt = stt;
                        if (!string.IsNullOrEmpty(item.Id_Customer))
                        {
                            // Id_Customer is text here and goes through Convert.ToInt32.
                            // Non-numeric text throws, which this loop does not catch, so the
                            // outer catch ends the load.
                            int Id_Customer = Convert.ToInt32(item.Id_Customer);
                            var cus = dbContext.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault();
                            _Item.Customer_Name = cus.Real_Name;
                        }
                        else
                            itemNew.Customer_Name = null;
                        itemNew.Game_Order = item;
                        // The game entry and its display row are added before its products, so in
                        // the flat list every game is followed directly by its own items.
                        List_Game_Orders.Add(itemNew);
                        List_Game_And_Product_Orders.Add(_Item);
                        // Only this game's unpaid lines with a non-zero quantity are listed.
                        // Negative quantities still pass the filter.
                        var All_Products = dbContext.Ouput_Orders.Where(c => c.Id_Game == _Item.Id && c.Paid_Date == null && c.Product_Quantity != 0).ToList();
                        if (All_Products.Count() != 0)
                        {
                            foreach (var Item_Orther in All_Products)
                            {
                                var Item_Product = new Game_And_Product_Orders();
                                Item_Product.Id = Item_Orther.Id;
                                Item_Product.Item_Name = Item_Orther.Product_Name;
                                Item_Product.Id_Staff = Item_Orther.Id_Staff;
                                // On product rows the customer id is stored as text, matching the
                                // string Id_Customer used on game rows.
                                Item_Product.Id_Customer = Item_Orther.Id_Customer.ToString();
                                Item_Product.Created_Date = Item_Orther.Created_Date;
                                Item_Product.Price_Per_Unit = Item_Orther.Price_Unit;
                                Item_Product.Total_Price = Item_Orther.Product_Price;
                                Item_Product.Quantity = Item_Orther.Product_Quantity;
                                Item_Product.Id_Table_Transform = Item_Orther.Id_Table_Transform;
                                var tbTransform_Product = dbContext.Tables.Where(c => c.Id == Item_Orther.Id_Table_Transform).SingleOrDefault();
                                string Name_Table_Transform_Product = string.Empty;
                                if (tbTransform_Product != null)
                                {
                                    Name_Table_Transform_Product = tbTransform_Product.Vn_Table_Name;
                                }
                                Item_Product.Name_Table_Transform = Name_Table_Transform_Product;
                                Item_Product.Is_Product = true;
                                Item_Product.Id_Game = Item_Orther.Id_Game;
                                Item_Product.Output_Order_Item = Item_Orther;
                                // Unlike the game rows, the customer lookup here uses ?. so a
                                // missing customer leaves Customer_Name null instead of throwing.
                                if (!string.IsNullOrEmpty(Item_Orther.Id_Customer.ToString()))
                                {
                                    int Id_Customer = Convert.ToInt32(Item_Orther.Id_Customer);
                                    Item_Product.Customer_Name = dbContext.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault()?.Real_Name;
                                }
                                else
                                {
                                    Item_Product.Customer_Name = null;
                                }
                                // For product rows the staff name comes from the Status field,
                                // used as a Users id. Id_Staff is only copied across. A missing
                                // user or a failed conversion ends as "Unknow".
                                if (!string.IsNullOrEmpty(Item_Orther.Status.ToString()))
                                {
                                    int Id_Customer = Convert.ToInt32(Item_Orther.Status);
                                    try
                                    {
                                        Item_Product.Staff_Call_Name = dbContext.Users.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                                    }
                                    catch (Exception)
                                    {
                                        Item_Product.Staff_Call_Name = "Unknow";
                                    }
                                }
                                else
                                {
                                    Item_Product.Staff_Call_Name = "Unknow";
                                }
                                if (Item_Orther.Paid_Date != null)
                                {
                                    Item_Product.Is_Payment = true;
                                }
                                List_Game_And_Product_Orders.Add(Item_Product);
                            }
                        }
                    }
                    // Second pass: unpaid, non-zero product lines on this table that belong to
                    // some game, newest first. It exists to show games that are already paid but
                    // still carry unpaid products. Those games are excluded from the first pass by
                    // its Paid_Date == null filter.
                    var all_payment_game = dbContext.Ouput_Orders.Where(c => (c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game != null && c.Product_Quantity != 0)).OrderByDescending(c => c.Created_Date).ToList();
                    if (all_payment_game.Count() != 0)
                    {
                        // The game ids are de-duplicated in first-seen order. Product lines for
                        // games 7, 7 and 5 yield the ids 7 then 5.
                        var all_game_ids = new ObservableCollection<int>();
                        foreach (var item_product in all_payment_game)
                        {
                            // Id_Game is never null here because the query above requires it.
                            if (!all_game_ids.Contains(Convert.ToInt32(item_product.Id_Game)))
                            {
                                all_game_ids.Add(Convert.ToInt32(item_product.Id_Game));
                            }
                        }
                        foreach (var item_game in all_game_ids)
                        {
                            var Id_Game_Payment = item_game;
                            // Only paid games pass this check. Games still unpaid were already
                            // listed in the first pass, and skipping them keeps them from
                            // appearing twice.
                            var Check_Game_Payment = dbContext.Game_Orders.Where(c => c.Id == Id_Game_Payment && c.Paid_Date != null).SingleOrDefault();
                            if (Check_Game_Payment != null)
                            {
                                // The numbering continues from the first pass, so paid games come
                                // after all unpaid ones.
                                stt++;
                                Game_And_Product_Orders _Item = new Game_And_Product_Orders();
                                _Item.Id = Check_Game_Payment.Id;
                                _Item.Stt = stt;
                                _Item.Item_Name = "Tiền giờ";
                                _Item.Id_Table_Transform = Check_Game_Payment.Id_Table_Transform;
                                var tbTransform = dbContext.Tables.Where(c => c.Id == Check_Game_Payment.Id_Table_Transform).SingleOrDefault();
                                string Name_Table_Transform = string.Empty;
                                if (tbTransform != null)
                                {
                                    Name_Table_Transform = tbTransform.Vn_Table_Name;
                                }
                                _Item.Name_Table_Transform = Name_Table_Transform;
                                // The same staff fallback as in the first pass. Here a missing
                                // user row also ends as "Unknow", through the catch.
                                if (!string.IsNullOrEmpty(Check_Game_Payment.Id_Staff.ToString()))
                                {
                                    int Id_Customer = Convert.ToInt32(Check_Game_Payment.Id_Staff);
                                    try
                                    {
                                        var Name_Customer = dbContext.Users.Where(x => x.Id == Id_Customer).SingleOrDefault();
                                        _Item.Staff_Call_Name = Name_Customer.Real_Name;
                                    }
                                    catch (Exception)
                                    {
                                        _Item.Staff_Call_Name = "Unknow";
                                    }
                                }
                                else
                                    _Item.Staff_Call_Name = "Unknow";
                                _Item.Id_Staff = Check_Game_Payment.Id_Staff;
                                _Item.Id_Customer = Check_Game_Payment.Id_Customer;
                                _Item.Created_Date = Check_Game_Payment.Created_Date;
                                _Item.Start_Time = Check_Game_Payment.Start_Time;
                                _Item.End_Time = Check_Game_Payment.End_Time;
                                _Item.Price_Per_Unit = Check_Game_Payment.Price_Unit;
                                _Item.Total_Price = Check_Game_Payment.Price_Game;
                                _Item.Quantity = Check_Game_Payment.Count_Minutes;
                                _Item.Is_Product = false;
                                // Is_Payment marks the game itself as paid, while the product rows
                                // added beneath it come from the unpaid-only query.
                                _Item.Is_Payment = true;
                                _Item.Game_Order_Item = Check_Game_Payment;

                                // The same all-lines product total as in the first pass, with the
                                // same fallback to 0 when conversion fails.
                                var relate = dbContext.Ouput_Orders.Where(c => c.Id_Game == _Item.Id).Sum(c => c.Product_Price);
                                try
                                {
                                    relate = Convert.ToInt32(relate);
                                }
                                catch (Exception)
                                {
                                    relate = 0;
                                }
                                _Item.Total_Price_All_Record = relate;
                                Cus_Game_Orders itemNew = new Cus_Game_Orders();
                                itemNew.Stt = stt;
                                // The same numeric-text rule for Id_Customer applies as in the
                                // first pass.
                                if (!string.IsNullOrEmpty(Check_Game_Payment.Id_Customer))
                                {
                                    int Id_Customer = Convert.ToInt32(Check_Game_Payment.Id_Customer);
                                    var cus = dbContext.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault();
                                    _Item.Customer_Name = cus.Real_Name;
                                }
                                else
                                    itemNew.Customer_Name = null;
                                itemNew.Game_Order = Check_Game_Payment;
                                List_Game_Orders.Add(itemNew);
                                List_Game_And_Product_Orders.Add(_Item);
                                // The products listed under a paid game are the same unpaid,
                                // non-zero selection used for unpaid games.
                                var All_Products = new ObservableCollection<Ouput_Orders>(dbContext.Ouput_Orders.Where(c => c.Id_Game == _Item.Id && c.Paid_Date == null && c.Product_Quantity != 0).ToList());
                                foreach (var Item_Orther in All_Products)
                                {
                                    var Item_Product = new Game_And_Product_Orders();
                                    Item_Product.Id = Item_Orther.Id;
                                    Item_Product.Item_Name = Item_Orther.Product_Name;
                                    Item_Product.Id_Staff = Item_Orther.Id_Staff;
                                    Item_Product.Id_Customer = Item_Orther.Id_Customer.ToString();
                                    Item_Product.Created_Date = Item_Orther.Created_Date;
                                    Item_Product.Price_Per_Unit = Item_Orther.Price_Unit;
                                    Item_Product.Total_Price = Item_Orther.Product_Price;
                                    Item_Product.Quantity = Item_Orther.Product_Quantity;
                                    Item_Product.Id_Table_Transform = Item_Orther.Id_Table_Transform;
                                    var tbTransform_Product = dbContext.Tables.Where(c => c.Id == Item_Orther.Id_Table_Transform).SingleOrDefault();
                                    string Name_Table_Transform_Product = string.Empty;
                                    if (tbTransform_Product != null)
                                    {
                                        Name_Table_Transform_Product = tbTransform_Product.Vn_Table_Name;
                                    }
                                    Item_Product.Name_Table_Transform = Name_Table_Transform_Product;
                                    Item_Product.Is_Product = true;
                                    Item_Product.Id_Game = Item_Orther.Id_Game;
                                    Item_Product.Output_Order_Item = Item_Orther;
                                    if (Item_Orther.Paid_Date != null)
                                    {
                                        Item_Product.Is_Payment = true;
                                    }
                                    // The customer and staff names follow the same rules as the
                                    // product rows in the first pass: ?. for the customer, and
                                    // Status as the staff id with an "Unknow" fallback.
                                    if (!string.IsNullOrEmpty(Item_Orther.Id_Customer.ToString()))
                                    {
                                        int Id_Customer = Convert.ToInt32(Item_Orther.Id_Customer);
                                        Item_Product.Customer_Name = dbContext.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault()?.Real_Name;
                                    }
                                    else
                                    {
                                        Item_Product.Customer_Name = null;
                                    }
                                    if (!string.IsNullOrEmpty(Item_Orther.Status.ToString()))
                                    {
                                        int Id_Customer = Convert.ToInt32(Item_Orther.Status);
                                        try
                                        {
                                            Item_Product.Staff_Call_Name = dbContext.Users.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                                        }
                                        catch (Exception)
                                        {
                                            Item_Product.Staff_Call_Name = "Unknow";
                                        }
                                    }
                                    else
                                    {
                                        Item_Product.Staff_Call_Name = "Unknow";
                                    }
                                    List_Game_And_Product_Orders.Add(Item_Product);
                                }
                            }
                        }
                    }
                    // Third pass: unpaid, non-zero products on this table with no game at all,
                    // newest first. Each gets its own Stt, continuing after every game row.
                    var all_payment_btn = dbContext.Ouput_Orders.Where(c => c.Id_Table == Id_Table && c.Paid_Date == null && c.Id_Game == null && c.Product_Quantity != 0).OrderByDescending(c => c.Created_Date).ToList();
                    foreach (var item in all_payment_btn)
                    {
                        stt++;
                        Game_And_Product_Orders _Item_Product = new Game_And_Product_Orders();
                        _Item_Product.Id = item.Id;
                        _Item_Product.Stt = stt;
                        _Item_Product.Item_Name = item.Product_Name;
                        _Item_Product.Id_Staff = item.Id_Staff;
                        // Id_Customer is kept as its text form, the same as on the nested product
                        // rows.
                        _Item_Product.Id_Customer = item.Id_Customer.ToString();
                        _Item_Product.Created_Date = item.Created_Date;
                        _Item_Product.Price_Per_Unit = item.Price_Unit;
                        _Item_Product.Total_Price = item.Product_Price;
                        _Item_Product.Quantity = item.Product_Quantity;
                        _Item_Product.Id_Table_Transform = item.Id_Table_Transform;
                        var tbTransform_Product = dbContext.Tables.Where(c => c.Id == item.Id_Table_Transform).SingleOrDefault();
                        string Name_Table_Transform_Product = string.Empty;
                        if (tbTransform_Product != null)
                        {
                            Name_Table_Transform_Product = tbTransform_Product.Vn_Table_Name;
                        }
                        _Item_Product.Name_Table_Transform = Name_Table_Transform_Product;
                        _Item_Product.Is_Product = true;
                        _Item_Product.Id_Game = item.Id_Game;
                        _Item_Product.Output_Order_Item = item;
                        // A missing customer leaves the name null, and a missing or unconvertible
                        // Status user gives "Unknow", the same as for nested products.
                        if (!string.IsNullOrEmpty(item.Id_Customer.ToString()))
                        {
                            int Id_Customer = Convert.ToInt32(item.Id_Customer);
                            _Item_Product.Customer_Name = dbContext.Customers.Where(x => x.Id == Id_Customer).SingleOrDefault()?.Real_Name;
                        }
                        else
                        {
                            _Item_Product.Customer_Name = null;
                        }
                        if (!string.IsNullOrEmpty(item.Status.ToString()))
                        {
                            int Id_Customer = Convert.ToInt32(item.Status);
                            try
                            {
                                _Item_Product.Staff_Call_Name = dbContext.Users.Where(x => x.Id == Id_Customer).SingleOrDefault().Real_Name;
                            }
                            catch (Exception)
                            {
                                _Item_Product.Staff_Call_Name = "Unknow";
                            }
                        }
                        else
                        {
                            _Item_Product.Staff_Call_Name = "Unknow";
                        }
                        // Standalone products sit at the end of the flat list with no game row
                        // above them.
                        List_Game_And_Product_Orders.Add(_Item_Product);
                    }
                    CultureInfo ci = CultureInfo.CurrentCulture;
                    // Formatting the clock's date as a short date string and parsing it back with
                    // the same culture drops the time of day. A reading of 14:35 becomes 00:00 of
                    // the same day, which is what the date-range filter below compares against.
                    DateTime Current_Date = Convert.ToDateTime(PreciseClockService.Instance.CurrentTime.DateTime.ToShortDateString(), ci.DateTimeFormat);
                    // This entry is never saved. It has zero game and product discounts, acts as
                    // the "choose a program" prompt in the list, and is added after the query so
                    // it always sits last.
                    var Event_Discount = new Event_Discounts() { Event_Name = "Chọn chương trình khuyến mãi", Discount_Game = 0, Event_Type = 0, Discount_Product = 0 };
                    // An event is listed when today's date falls within Start_Date to End_Date,
                    // both ends included, and Event_Active is null. The list is sorted by
                    // Event_Name in descending order.
                    List_Event_Discounts = new ObservableCollection<Event_Discounts>(dbContext.Event_Discounts.Where(c => (Current_Date >= c.Start_Date && Current_Date <= c.End_Date) && c.Event_Active == null).OrderByDescending(x => x.Event_Name));
                    List_Event_Discounts.Add(Event_Discount);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Nothing is rethrown or logged, and the
                // caller gets no sign that the load failed.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
