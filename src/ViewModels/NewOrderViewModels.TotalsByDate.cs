/*
 * Builds revenue and invoice figures for a date range from the Accumulates and Game_Orders tables.
 * ProcessAccumulate turns one Accumulate row into a CheckoutOrderNumbers row, resolving table,
 * staff and customer names from dictionaries the caller has already loaded. Each Get_*_By_Date
 * method opens its own BilliardsDatabaseEntities context and filters by the half-open range
 * [Start_Date, End_Date) plus optional table, staff and event ids, where 0 means no filter. Each
 * stores its result in a view-model member before returning it. Id_Game strings are parsed the
 * same way in ProcessAccumulate and Get_Total_Count_Minutes_By_Date.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
        // Process a single accumulate record
        private CheckoutOrderNumbers ProcessAccumulate(Lorrovan.Models.Accumulate item, int stt,
            Dictionary<int, Lorrovan.Models.Game_Orders> games,
            Dictionary<int, Lorrovan.Models.Ouput_Orders> products,
            Dictionary<int, Lorrovan.Models.Table> tables,
            Dictionary<int, Lorrovan.Models.User> users,
            Dictionary<int, Lorrovan.Models.Customer> customers)
        {
            // A record with no Id_Game yields null, so callers must skip nulls; the catch block
            // below returns null too.
            if (string.IsNullOrEmpty(item.Id_Game)) return null;

            int gameMoney = 0;
            int productMoney = 0;
            int totalPrice = 0;
            // These defaults are shown when no game or product resolves a name; "-" marks a
            // missing customer.
            string tableName = "Unknown";
            string staffName = "Unknown";
            string customerName = "-";

            try
            {
                // Id_Game: game ids and product ids separated by '/', each list comma-separated
                var parts = item.Id_Game.Split(':')[0].Split('/');

                // Everything after the first ':' is dropped, then '/' separates games from
                // products; for "3,7/12,15:x" parts is ["3,7","12,15"], so games 3 and 7 and
                // products 12 and 15 are looked up.
                if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                {
                    // Empty entries from doubled or trailing commas are filtered out here; ids
                    // that are not numeric or are absent from the dictionary are skipped silently
                    // on the next line.
                    var gameIds = parts[0].Split(',').Where(x => !string.IsNullOrEmpty(x));
                    foreach (var gid in gameIds)
                    {
                        if (!int.TryParse(gid, out int id) || !games.TryGetValue(id, out Lorrovan.Models.Game_Orders game)) continue;
                        gameMoney += Convert.ToInt32(game.Price_Game);

                        // Each matching game overwrites the table, staff and customer names, so
                        // the last one found wins; the product loop runs afterwards and takes
                        // precedence whenever it resolves a name.
                        if (game.Id_Table.HasValue && tables.TryGetValue(game.Id_Table.Value, out Lorrovan.Models.Table tbl))
                            tableName = tbl.Vn_Table_Name;

                        if (game.Id_Staff.HasValue && users.TryGetValue(game.Id_Staff.Value, out Lorrovan.Models.User user))
                            staffName = user.Real_Name;

                        // On a game, Id_Customer is a string and must parse as an int before the
                        // customer lookup.
                        if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int custId) && customers.TryGetValue(custId, out Lorrovan.Models.Customer cust))
                            customerName = cust.Real_Name;
                    }
                }

                if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                {
                    var productPart = parts[1].Split(':')[0];
                    var itemIds = productPart.Split(',').Where(x => !string.IsNullOrEmpty(x));
                    foreach (var iid in itemIds)
                    {
                        if (!int.TryParse(iid, out int id) || !products.TryGetValue(id, out Lorrovan.Models.Ouput_Orders prod)) continue;
                        productMoney += Convert.ToInt32(prod.Product_Price);

                        if (prod.Id_Table.HasValue && tables.TryGetValue(prod.Id_Table.Value, out Lorrovan.Models.Table tbl))
                            tableName = tbl.Vn_Table_Name;

                        if (prod.Id_Staff.HasValue && users.TryGetValue(prod.Id_Staff.Value, out Lorrovan.Models.User user))
                            staffName = user.Real_Name;

                        // The product's Id_Customer goes through ToString before the same
                        // parse-and-lookup used for games.
                        if (!string.IsNullOrEmpty(prod.Id_Customer.ToString()) && int.TryParse(prod.Id_Customer.ToString(), out int custId) && customers.TryGetValue(custId, out Lorrovan.Models.Customer cust))
                            customerName = cust.Real_Name;
                    }
                }

                // The money fields are replaced by the totals stored on the record; if
                // Total_Price, Total_Game or Total_Product is null, Value throws and the catch
                // returns null for the whole record.
                totalPrice = item.Total_Price.Value;
                gameMoney = item.Total_Game.Value;
                productMoney = item.Total_Product.Value;

                // Type_Paid is true when Play_Date is set, Created_Date is taken from Play_Paid,
                // and nullable amounts default to 0.
                var result = new CheckoutOrderNumbers
                {
                    Id_No = item.Id,
                    Type_Paid = item.Play_Date.HasValue,
                    Stt = stt,
                    A_Current = item.A_Current.GetValueOrDefault(),
                    A_Minus = item.A_Minus.GetValueOrDefault(),
                    A_Plus = item.A_Plus.GetValueOrDefault(),
                    Created_Date = item.Play_Paid,
                    Customer_Name = customerName,
                    Discount_Game = item.Discount.GetValueOrDefault(),
                    Discount_Product = item.Discount_Product.GetValueOrDefault(),
                    Game_Money = gameMoney,
                    Product_Money = productMoney,
                    Total_Money = totalPrice,
                    Table_Name = tableName,
                    Staff_Name = staffName
                };
                // ApplyRevenueFigures receives the raw nullable totals, taxes, price increases,
                // discounts and A_Minus; how it combines them is defined on CheckoutOrderNumbers.
                result.ApplyRevenueFigures(
                    item.Total_Game,
                    item.Total_Product,
                    item.Taxt_Game,
                    item.Taxt_Product,
                    item.Up_Price_Game,
                    item.Up_Price_Product,
                    item.Discount,
                    item.Discount_Product,
                    item.A_Minus);
                return result;
            }
            catch (Exception ex)
            {
                // Errors only reach debug output; the caller sees null, the same as for a missing
                // Id_Game.
                System.Diagnostics.Debug.WriteLine($"Error processing accumulate {item.Id}: {ex.Message}");
                return null;
            }
        }

        // Tinh tong tien choi
        public long Get_Total_Game_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            using (BilliardsDatabaseEntities dbContext = new BilliardsDatabaseEntities())
            {
                // The range is half-open: a record at exactly End_Date is excluded, so passing
                // midnight of the following day covers a whole day.
                var query = dbContext.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
                // Id_Table 0 means all tables.
                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);
                // The total is also written to Total_Game_Money, so calling this changes that
                // view-model member as a side effect.
                Total_Game_Money = RevenueInsights.Figures(query).Game;
            }
            return Total_Game_Money;
        }

        // Tinh tong thoi gian choi
        public long Get_Total_Count_Minutes_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
        {
            using (BilliardsDatabaseEntities dbContext = new BilliardsDatabaseEntities())
            {
                // Minutes are selected by Paid_Date on Game_Orders, not by the invoice's
                // Created_Date as the money totals are.
                var query = dbContext.Game_Orders.Where(c => c.Paid_Date >= Start_Date && c.Paid_Date < End_Date);
                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);
                if (Id_Paid_Staff != 0)
                    query = query.Where(c => c.Id_Staff == Id_Paid_Staff);

                // The event's Accumulate rows are read without any date filter; only the game
                // orders themselves are limited to the range.
                if (Id_Event != 0)
                {
                    // Lấy Game Orders theo Id_Event từ bảng Accumulate
                    var gameOrdersInEvent = dbContext.Accumulates
                        .Where(a => a.Id_Event == Id_Event)
                        .Select(a => a.Id_Game)
                        .ToList();

                    // This uses the same Id_Game parsing as ProcessAccumulate but keeps only the
                    // game part before '/'; the HashSet collapses ids that appear on several
                    // invoices.
                    var gameIds = new HashSet<int>();
                    foreach (var item in gameOrdersInEvent)
                    {
                        if (string.IsNullOrEmpty(item)) continue;
                        var parts = item.Split(':')[0].Split('/');
                        if (parts.Length == 0 || string.IsNullOrEmpty(parts[0])) continue;
                        foreach (var gid in parts[0].Split(',').Where(x => !string.IsNullOrEmpty(x)))
                        {
                            if (int.TryParse(gid, out int id)) gameIds.Add(id);
                        }
                    }

                    // Contains on the in-memory set is sent to the database as an id list; an
                    // empty set matches no game orders, so the total becomes 0.
                    query = query.Where(g => gameIds.Contains(g.Id));
                }

                // Casting to long? makes a sum over no rows come back as null, which ?? turns into
                // 0 instead of throwing.
                Total_Count_Minutes = query.Sum(c => (long?)c.Count_Minutes) ?? 0;
            }
            return Total_Count_Minutes;
        }

        // Tinh total tien do uong
        public long Get_Total_Product_Money_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
        {
            using (BilliardsDatabaseEntities dbContext = new BilliardsDatabaseEntities())
            {
                // These are the same filters as the minutes query, but applied to Accumulates,
                // where Id_Event is a column, so no Id_Game parsing is needed.
                var query = dbContext.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);
                if (Id_Paid_Staff != 0)
                    query = query.Where(c => c.Id_Staff == Id_Paid_Staff);
                if (Id_Event != 0)
                    query = query.Where(c => c.Id_Event == Id_Event);

                // This takes the product part of the same figures used for the game total and
                // stores it in Total_Product_Money.
                Total_Product_Money = RevenueInsights.Figures(query).Product;
            }
            return Total_Product_Money;
        }
        

        // Lay danh sach hoa don
        public ObservableCollection<Cus_Accumulates> Get_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            using (BilliardsDatabaseEntities dbContext = new BilliardsDatabaseEntities())
            {
                ObservableCollection<Cus_Accumulates> ReturnData = new ObservableCollection<Cus_Accumulates>();
                ObservableCollection<Accumulate> accs;
                if (Id_Table == 0)
                {
                    // Take(30) without OrderBy caps the list at 30 invoices, in whatever order the
                    // database returns them.
                    accs = new ObservableCollection<Accumulate>(dbContext.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date).Take(30));
                }
                else
                {
                    accs = new ObservableCollection<Accumulate>(dbContext.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date && c.Id_Table == Id_Table).Take(30));
                }
                // Stt is a 1-based display number that follows the read order.
                int stt = 0;
                foreach (var Item in accs)
                {
                    stt++;
                    Cus_Accumulates cus_Accumulates = new Cus_Accumulates();
                    cus_Accumulates.Stt = stt;
                    cus_Accumulates.Accumulate = Item;
                    if (Item.Play_Date != null)
                    {
                        cus_Accumulates.Type_Paid = true;
                    }
                    else
                    {
                        cus_Accumulates.Type_Paid = false;
                    }
                    // Each name lookup is its own query, so 30 invoices can cost up to 90 extra
                    // round trips, and SingleOrDefault throws if two rows share the id. A name
                    // stays unset when the invoice lacks that id and becomes "Unknow" when no row
                    // matches.
                    if (Item.Id_Staff != null)
                    {
                        User user = dbContext.Users.Where(c => c.Id == Item.Id_Staff).SingleOrDefault();
                        string Staff_Name = "Unknow";
                        if (user != null)
                        {
                            Staff_Name = user.Real_Name;
                        }
                        cus_Accumulates.Staff_Name = Staff_Name;
                    }
                    if (Item.Id_Customer != null)
                    {
                        int Id_Customer = Convert.ToInt32(Item.Id_Customer);
                        Customer customer = dbContext.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                        string Customer_Name = "Unknow";
                        if (customer != null)
                        {
                            Customer_Name = customer.Real_Name;
                        }
                        cus_Accumulates.Customer_Name = Customer_Name;
                    }
                    if (Item.Id_Event != null)
                    {
                        int Id_Event = Convert.ToInt32(Item.Id_Event);
                        Event_Discounts event_Discounts = dbContext.Event_Discounts.Where(c => c.Id == Id_Event).SingleOrDefault();
                        string Event_Name = "Unknow";
                        if (event_Discounts != null)
                        {
                            Event_Name = event_Discounts.Event_Name;
                        }
                        cus_Accumulates.Event_Name = Event_Name;
                    }
                    cus_Accumulates.Note = Item.Note;
                    ReturnData.Add(cus_Accumulates);
                }
                return ReturnData;
            }
        }

        /// <summary>
        /// Game discount total: the sum of Discount plus the sum of A_Minus over the filtered
        /// invoices; for example, Discount values 20000 and 5000 with one A_Minus of 3000 give
        /// 28000.
        /// </summary>
        public long Get_Total_Discount_Game_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
        {
            using (BilliardsDatabaseEntities dbContext = new BilliardsDatabaseEntities())
            {
                var query = dbContext.Accumulates.Where(c => c.Created_Date >= Start_Date && c.Created_Date < End_Date);
                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);
                if (Id_Paid_Staff != 0)
                    query = query.Where(c => c.Id_Staff == Id_Paid_Staff);
                if (Id_Event != 0)
                    query = query.Where(c => c.Id_Event == Id_Event);
                    
                // This runs two separate aggregate queries, and each null sum counts as 0; the
                // result is also stored in Total_Discount_Games.
                Total_Discount_Games = (query.Sum(c => (long?)c.Discount) ?? 0) + (query.Sum(c => (long?)c.A_Minus) ?? 0);
            }
            return Total_Discount_Games;
        }
    }
}
