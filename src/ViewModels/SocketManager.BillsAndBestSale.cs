/*
 * Builds reporting data for a billiards sales screen: a list of paid bills with cash and card
 * totals over a date range, and a top-ten product list. Get_Total_Money_From_Accumulates_By_Date
 * reads the matching Accumulates rows once. A first pass over their packed Id_Game strings gathers
 * every referenced id, and batched queries then load the related rows into dictionaries. A second
 * pass looks everything up in memory to sum money and build one CheckoutOrderNumbers row per bill.
 * Get_Product_Best_Sale refills the class's List_Product_Best_Sale field per product category.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Lorrovan.ViewModels
{
    public partial class  SocketManager : BaseViewModels
    {
        /// <summary>
        /// Returns an Accumulate_Info whose Total_Money, Total_Cash and Total_Card are running sums
        /// over all matched bills, and whose List_Orders_Paid holds one row per bill. The date
        /// range filters on Created_Date and includes both ends, while rows are ordered and dated
        /// by Play_Paid. Passing 0 for idTable or idPaidStaff drops that filter. Database and
        /// parsing exceptions reach the caller, since the catch only rethrows.
        /// </summary>
        public Accumulate_Info Get_Total_Money_From_Accumulates_By_Date(DateTime startDate, DateTime endDate, int idTable, int idPaidStaff)
        {
            Accumulate_Info accumulate_Info = new Accumulate_Info();
            // These three sums span every bill, not one; the per-bill amounts live in locals
            // inside the second loop.
            long Total_Money = 0;
            long Total_Cash = 0;
            long Total_Card = 0;
            List<CheckoutOrderNumbers> List_Orders_Paid = new List<CheckoutOrderNumbers>();

            try
            {
                using (var context = new BilliardsDatabaseEntities())
                {
                    // Disable lazy loading and proxy creation to avoid N+1 queries
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // With these settings and AsNoTracking below, navigation properties are not
                    // filled in, so every related row is looked up by id in the dictionaries built
                    // further down.
                    context.Configuration.LazyLoadingEnabled = false;
                    context.Configuration.ProxyCreationEnabled = false;

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading accumulates from {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");

                    // Load all needed entities ONCE before the loop to avoid N+1 queries
                    var accumulatesQuery = context.Accumulates.AsNoTracking()
                        .Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate);

                    // 0 means all tables; any other value restricts the query to that table id.
                    if (idTable != 0)
                        accumulatesQuery = accumulatesQuery.Where(c => c.Id_Table == idTable);

                    if (idPaidStaff != 0)
                        accumulatesQuery = accumulatesQuery.Where(c => c.Id_Staff == idPaidStaff);

                    // Materialize the query once
                    var accumulates = accumulatesQuery.OrderByDescending(c => c.Play_Paid).ToList();

                    // AllId counts matched bills even when the method returns early below.
                    accumulate_Info.AllId = accumulates.Count;

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Found {accumulates.Count} accumulates");

                    // If no accumulates found, return empty result
                    if (accumulates.Count == 0)
                    {
                        // With no match only AllId (0) is set; the totals and List_Orders_Paid
                        // keep whatever defaults Accumulate_Info has.
                        return accumulate_Info;
                    }

                    // Pre-load all unique IDs first
                    var gameIds = new HashSet<int>();
                    var productIds = new HashSet<int>();
                    var tableIds = new HashSet<int>();
                    var staffIds = new HashSet<int>();
                    var customerIds = new HashSet<int>();

                    // First pass: it only collects ids, so that related rows can be fetched in a
                    // few queries instead of one per bill. A null Id_Table or Id_Staff becomes 0
                    // and is still added to its set.
                    foreach (var accumulate in accumulates)
                    {
                        tableIds.Add(accumulate.Id_Table.GetValueOrDefault());
                        staffIds.Add(accumulate.Id_Staff.GetValueOrDefault());
                        if (accumulate.Id_Customer != null) customerIds.Add(accumulate.Id_Customer.Value);

                        // Id_Game is split as "game ids/product ids:amount". For "3,5/12:20000"
                        // the part before the colon is "3,5/12", giving game ids 3 and 5 and
                        // product id 12. Strings without a colon contribute nothing here or in the
                        // second pass.
                        if (!string.IsNullOrEmpty(accumulate.Id_Game) && accumulate.Id_Game.Contains(":"))
                        {
                            var games = accumulate.Id_Game.Split(':');
                            if (games.Length > 0 && games[0].Length > 0)
                            {
                                var gameParts = games[0].Split('/');
                                if (gameParts[0].Length > 0)
                                {
                                    foreach (var id in gameParts[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                    {
                                        // Entries that are not integers are dropped instead of
                                        // throwing.
                                        if (int.TryParse(id, out int gameId)) gameIds.Add(gameId);
                                    }
                                }
                                if (gameParts.Length > 1 && gameParts[1].Length > 0)
                                {
                                    foreach (var id in gameParts[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                    {
                                        if (int.TryParse(id, out int prodId)) productIds.Add(prodId);
                                    }
                                }
                            }
                        }

                        // Ids from Id_Product go into the same product set as the ones after the
                        // slash in Id_Game.
                        if (!string.IsNullOrEmpty(accumulate.Id_Product))
                        {
                            foreach (var id in accumulate.Id_Product.Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                            {
                                if (int.TryParse(id, out int prodId)) productIds.Add(prodId);
                            }
                        }
                    }

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Extracted IDs - Games: {gameIds.Count}, Products: {productIds.Count}, Tables: {tableIds.Count}, Staff: {staffIds.Count}, Customers: {customerIds.Count}");

                    // Pre-load entities in batches (SQL Server has 2100 param limit, use 2000 to be safe)
                    const int batchSize = 2000;

                    // Each of the five batched loads works the same way: ids are taken in slices
                    // of batchSize with Skip/Take, each slice becomes one Contains query, and
                    // results are keyed by Id. With 4500 ids, Ceiling(4500/2000) gives 3 batches
                    // of 2000, 2000 and 500. The ContainsKey check keeps the first row if an id
                    // repeats.
                    var gameOrdersDict = new Dictionary<int, Game_Orders>();
                    if (gameIds.Count > 0)
                    {
                        var gameIdsList = gameIds.ToList();
                        // batches only feeds the log line; the loop below steps by batchSize on
                        // its own.
                        int batches = (int)Math.Ceiling((double)gameIdsList.Count / batchSize);
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {gameIdsList.Count} games in {batches} batches");

                        for (int i = 0; i < gameIdsList.Count; i += batchSize)
                        {
                            var batch = gameIdsList.Skip(i).Take(batchSize).ToList();
                            // Contains on a local list becomes a SQL IN clause with one parameter
                            // per id, which is why each slice stays under the parameter limit.
                            var gamesBatch = context.Game_Orders.AsNoTracking().Where(g => batch.Contains(g.Id)).ToList();
                            foreach (var game in gamesBatch)
                                if (!gameOrdersDict.ContainsKey(game.Id)) gameOrdersDict[game.Id] = game;
                        }
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {gameOrdersDict.Count} game orders");
                    }

                    var productOrdersDict = new Dictionary<int, Ouput_Orders>();
                    if (productIds.Count > 0)
                    {
                        var productIdsList = productIds.ToList();
                        int productBatches = (int)Math.Ceiling((double)productIdsList.Count / batchSize);
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {productIdsList.Count} products in {productBatches} batches");

                        for (int i = 0; i < productIdsList.Count; i += batchSize)
                        {
                            var batch = productIdsList.Skip(i).Take(batchSize).ToList();
                            var productsBatch = context.Ouput_Orders.AsNoTracking().Where(p => batch.Contains(p.Id)).ToList();
                            foreach (var product in productsBatch)
                                if (!productOrdersDict.ContainsKey(product.Id)) productOrdersDict[product.Id] = product;
                        }
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {productOrdersDict.Count} product orders");
                    }

                    var tablesDict = new Dictionary<int, Table>();
                    if (tableIds.Count > 0)
                    {
                        var tableIdsList = tableIds.ToList();
                        int tableBatches = (int)Math.Ceiling((double)tableIdsList.Count / batchSize);
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {tableIdsList.Count} tables in {tableBatches} batches");

                        for (int i = 0; i < tableIdsList.Count; i += batchSize)
                        {
                            var batch = tableIdsList.Skip(i).Take(batchSize).ToList();
                            var tablesBatch = context.Tables.AsNoTracking().Where(t => batch.Contains(t.Id)).ToList();
                            foreach (var table in tablesBatch)
                                if (!tablesDict.ContainsKey(table.Id)) tablesDict[table.Id] = table;
                        }
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {tablesDict.Count} tables");
                    }

                    var usersDict = new Dictionary<int, User>();
                    if (staffIds.Count > 0)
                    {
                        var staffIdsList = staffIds.ToList();
                        int staffBatches = (int)Math.Ceiling((double)staffIdsList.Count / batchSize);
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {staffIdsList.Count} staff in {staffBatches} batches");

                        for (int i = 0; i < staffIdsList.Count; i += batchSize)
                        {
                            var batch = staffIdsList.Skip(i).Take(batchSize).ToList();
                            var usersBatch = context.Users.AsNoTracking().Where(u => batch.Contains(u.Id)).ToList();
                            foreach (var user in usersBatch)
                                if (!usersDict.ContainsKey(user.Id)) usersDict[user.Id] = user;
                        }
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {usersDict.Count} staff");
                    }

                    var customersDict = new Dictionary<int, Customer>();
                    if (customerIds.Count > 0)
                    {
                        var customerIdsList = customerIds.ToList();
                        int customerBatches = (int)Math.Ceiling((double)customerIdsList.Count / batchSize);
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {customerIdsList.Count} customers in {customerBatches} batches");

                        for (int i = 0; i < customerIdsList.Count; i += batchSize)
                        {
                            var batch = customerIdsList.Skip(i).Take(batchSize).ToList();
                            var customersBatch = context.Customers.AsNoTracking().Where(c => batch.Contains(c.Id)).ToList();
                            foreach (var customer in customersBatch)
                                if (!customersDict.ContainsKey(customer.Id)) customersDict[customer.Id] = customer;
                        }
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {customersDict.Count} customers");
                    }

                    // Pre-load all event and voucher codes in batches to avoid N+1 queries
                    var eventIds = accumulates
                        .Where(a => a.Id_Event.HasValue && a.Id_Event.Value > 0)
                        .Select(a => a.Id_Event.Value)
                        .Distinct()
                        .ToList();

                    // Events and vouchers are fetched with a single unbatched query each, only for
                    // ids above 0, and map id to event name or voucher code.
                    var eventNamesDict = eventIds.Count == 0
                        ? new Dictionary<int, string>()
                        : context.Event_Discounts.AsNoTracking()
                            .Where(e => eventIds.Contains(e.Id))
                            .ToList()
                            .ToDictionary(e => e.Id, e => e.Event_Name);

                    var voucherIds = accumulates
                        .Where(a => a.Campaign_Id.HasValue && a.Campaign_Id.Value > 0)
                        .Select(a => a.Campaign_Id.Value)
                        .Distinct()
                        .ToList();

                    var voucherCodesDict = voucherIds.Count == 0
                        ? new Dictionary<int, string>()
                        : context.Vouchers.AsNoTracking()
                            .Where(v => voucherIds.Contains(v.Id))
                            .ToList()
                            .ToDictionary(v => v.Id, v => v.Voucher_Code);

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Processing {accumulates.Count} accumulates");

                    // Now process accumulates with pre-loaded data (no queries)
                    int processedCount = 0;
                    // Second pass, with no database calls. Ids missing from a dictionary are
                    // skipped, so their money is not counted and the names keep their defaults.
                    foreach (var p in accumulates)
                    {
                        processedCount++;
                        // Per-bill values: game and product subtotals, the amount after the colon,
                        // and the card-paid part of this bill's lines.
                        long Total_Money_Game = 0, Total_Money_Product = 0, Minus_Current = 0;
                        string Table_Name = "Unknown";
                        string Staff_Name = "Unknown";
                        string Customer_Name = "-";
                        long Money_Card = 0;

                        if (p.Id_Table != null && tablesDict.TryGetValue(p.Id_Table.Value, out Table table))
                        {
                            Table_Name = table.Vn_Table_Name ?? "Unknown";
                        }

                        if (p.Id_Staff != null && usersDict.TryGetValue(p.Id_Staff.Value, out User user))
                        {
                            Staff_Name = user.Real_Name ?? "Unknown";
                        }


                        if (!string.IsNullOrEmpty(p.Id_Game) && p.Id_Game.Contains(":"))
                        {
                            var games = p.Id_Game.Split(':');

                            if (games.Length > 0 && games[0].Length > 0)
                            {
                                var gameParts = games[0].Split('/');
                                if (gameParts[0].Length > 0)
                                {
                                    var gameIdStrings = gameParts[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x));
                                    // Non-numeric ids, which the first pass skipped with TryParse,
                                    // are skipped here too.
                                    var gameIdsList = gameIdStrings.Select(x => int.TryParse(x, out int v) ? (int?)v : null).Where(x => x.HasValue).Select(x => x.Value).ToList();
                                    foreach (var gameId in gameIdsList)
                                    {
                                        if (gameOrdersDict.TryGetValue(gameId, out Game_Orders gameOrder))
                                        {
                                            // The same rounded price feeds the bill's game
                                            // subtotal and the cash or card total, so both use the
                                            // rounded amount.
                                            var price = DetailTableNewVersionViewModel.RoundUpToThousand(gameOrder.Price_Game.Value);
                                            Total_Money_Game += Convert.ToInt64(price);

                                            // Game orders hold the customer id as a string, so it
                                            // is parsed first; when several lines resolve a
                                            // customer, the last one processed wins.
                                            if (!string.IsNullOrEmpty(gameOrder.Id_Customer) && int.TryParse(gameOrder.Id_Customer, out int custId) && customersDict.TryGetValue(custId, out Customer cust))
                                            {
                                                Customer_Name = cust.Real_Name ?? "-";
                                            }

                                            // A non-null Type_Paid on the line counts it as card,
                                            // otherwise as cash; Money_Card tracks only this
                                            // bill's card part, while Total_Card spans all bills.
                                            if (gameOrder.Type_Paid != null)
                                            {
                                                Total_Card += Convert.ToInt64(price);
                                                Money_Card += Convert.ToInt64(price);
                                            }
                                            else
                                            {
                                                Total_Cash += Convert.ToInt64(price);
                                            }
                                        }
                                    }
                                }

                                if (gameParts.Length > 1 && gameParts[1].Length > 0)
                                {
                                    var productIdStrings = gameParts[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x));
                                    var productIdsList = productIdStrings.Select(x => int.TryParse(x, out int v) ? (int?)v : null).Where(x => x.HasValue).Select(x => x.Value).ToList();
                                    foreach (var productId in productIdsList)
                                    {
                                        if (productOrdersDict.TryGetValue(productId, out Ouput_Orders productOrder))
                                        {
                                            Total_Money_Product += Convert.ToInt64(productOrder.Product_Price);

                                            // Product lines set the customer name when their
                                            // customer is known, and otherwise it stays as it was.
                                            if (productOrder.Id_Customer != null && customersDict.TryGetValue(productOrder.Id_Customer.Value, out Customer customer))
                                            {
                                                Customer_Name = customer.Real_Name ?? "-";
                                            }

                                            if (productOrder.Type_Paid != null)
                                            {
                                                Total_Card += Convert.ToInt64(productOrder.Product_Price);
                                                Money_Card += Convert.ToInt64(productOrder.Product_Price);
                                            }
                                            else
                                            {
                                                Total_Cash += Convert.ToInt64(productOrder.Product_Price);
                                            }
                                        }
                                    }
                                }
                            }

                            // The text after the colon is read with Convert.ToInt64, so a
                            // non-numeric value throws and aborts the whole report.
                            if (games.Length > 1 && games[1].Length > 0)
                            {
                                Minus_Current = Convert.ToInt64(games[1]);
                            }

                            // Only the part of the amount not already covered by this bill's card
                            // lines is added. With Minus_Current 200000 and Money_Card 50000 this
                            // gives 150000; if the card lines reach 200000 or more it is 0.
                            long Minus_Money_Current = Math.Max(0, Minus_Current - Money_Card);


                            // A non-null Play_Date sends the bill's discounts and the leftover
                            // amount to the card total, else to the cash total; the same test sets
                            // Type_Paid on the row below.
                            if (p.Play_Date != null)
                            {
                                Total_Card = Total_Card - Convert.ToInt64((p.Discount + p.Discount_Product));
                                Total_Card += Minus_Money_Current;
                            }
                            else
                            {
                                Total_Cash = Total_Cash - Convert.ToInt64((p.Discount + p.Discount_Product));
                                Total_Cash += Minus_Money_Current;
                            }

                            // Total_Money grows only by the amount after the colon, not by the
                            // game and product subtotals.
                            Total_Money += Minus_Current;
                        }

                        // Load event name and voucher code from pre-loaded dictionaries
                        string evtName = null;
                        string campcode = null;

                        // Ids of 0 or less were never loaded, so they leave the event name and
                        // voucher code null.
                        if (p.Id_Event != null && eventNamesDict.TryGetValue(p.Id_Event.Value, out string eventName))
                        {
                            evtName = eventName;
                        }

                        if (p.Campaign_Id != null && voucherCodesDict.TryGetValue(p.Campaign_Id.Value, out string voucherCode))
                        {
                            campcode = voucherCode;
                        }

                        // A row is added for every bill, including those whose Id_Game had no
                        // colon, which show zero game and product money. The row's Total_Money is
                        // the bill's subtotals minus both discounts, e.g. 120000 + 30000 - 10000 -
                        // 0 = 140000, unlike the report-wide Total_Money. A Note that is blank or
                        // only "/" after trimming is stored as null.
                        List_Orders_Paid.Add(new CheckoutOrderNumbers()
                        {
                            Id_No = p.Id,
                            Stt = processedCount,
                            A_Current = Convert.ToInt32(p.A_Current),
                            A_Minus = Convert.ToInt32(p.A_Minus),
                            A_Plus = Convert.ToInt32(p.A_Plus),
                            Created_Date = p.Play_Paid,
                            Customer_Name = Customer_Name,
                            Discount_Game = Convert.ToInt32(p.Discount), // gio choi
                            Discount_Product = Convert.ToInt32(p.Discount_Product),
                            Game_Money = (int)Total_Money_Game,
                            Product_Money = (int)Total_Money_Product,
                            Total_Money = (int)(Total_Money_Game + Total_Money_Product - p.Discount - p.Discount_Product),
                            Total_Price = p.Total_Price ?? 0,
                            Up_Price_Game = p.Up_Price_Game ?? 0,
                            Up_Price_Product = p.Up_Price_Product ?? 0,
                            Tax_Game = p.Taxt_Game ?? 0,
                            Tax_Product = p.Taxt_Product ?? 0,
                            Table_Name = Table_Name,
                            Staff_Name = Staff_Name,
                            Type_Paid = p.Play_Date != null,
                            Event_Name = evtName,
                            Voucher_Code = campcode,
                            Note = string.IsNullOrWhiteSpace(p.Note) || p.Note.Trim() == "/" ? null : p.Note.Trim()
                        });

                        // Progress log every 1000 records to avoid log spam
                        if (processedCount % 1000 == 0)
                        {
                            Console.WriteLine($"[Get_Total_Money_From_Accumulates] Processed {processedCount}/{accumulates.Count} accumulates");
                        }
                    }

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Completed - Total: {Total_Money:N0}đ, Cash: {Total_Cash:N0}đ, Card: {Total_Card:N0}đ");
                }

                // The totals are copied after the context is disposed; nothing from here on needs
                // the database.
                accumulate_Info.Total_Money = Total_Money;
                accumulate_Info.Total_Cash = Total_Cash;
                accumulate_Info.Total_Card = Total_Card;
                accumulate_Info.List_Orders_Paid = List_Orders_Paid;
                return accumulate_Info;
            }
            catch
            {
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds List_Product_Best_Sale with the ten categories whose Sum_Ouput is highest
        /// between startDate and endDate. Each category costs one call each to Sum_Product_Ouput
        /// and Sum_Product_Input, and a null result from either becomes 0. Errors are written to
        /// the console and not rethrown, so the list can be left cleared or partly filled.
        /// </summary>
        public void Get_Product_Best_Sale(DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Clearing first means a later failure leaves an incomplete list rather than
                    // the previous result.
                    List_Product_Best_Sale.Clear();

                    // All categories are loaded, and the context is used for nothing else here.
                    var _product_categorys = db.Product_Categorys.ToList();
                    var index = 0;
                    // Stt is the category's position in load order, starting at 0 and set before
                    // sorting, so it does not match the final rank.
                    foreach (var item in _product_categorys)
                    {
                        var aproduct = new Cus_Check_List_Orders_App()
                        {
                            Product_Name = item.Vn_Product_Name,
                            Stt = index,
                            Quantity = Convert.ToInt32(item.Quantity),
                            Sum_Ouput = Sum_Product_Ouput(startDate, endDate, item.Id) ?? 0,
                            Sum_Input = Sum_Product_Input(startDate, endDate, item.Id) ?? 0
                        };
                        List_Product_Best_Sale.Add(aproduct);
                        index++;
                    }

                    // The field is replaced with a new list instance instead of the old one being
                    // modified; ties in Sum_Ouput keep load order, since OrderByDescending is a
                    // stable sort.
                    List_Product_Best_Sale = List_Product_Best_Sale.OrderByDescending(o => o.Sum_Ouput).Take(10).ToList();
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception itself is swallowed here.
                Console.WriteLine("[Get_Product_Best_Sale] Error: " + ex.Message);
            }
        }
    }
}
