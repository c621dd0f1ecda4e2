/*
 * Builds a money report from Accumulate records (bills) whose Created_Date falls in a date window,
 * optionally narrowed by table, staff, event and customer status. The first method queries the
 * matching bills, collects every id they reference, and loads the related game orders, product
 * orders, tables, users, customers and events in batches into dictionaries. It then walks the
 * bills in memory, adding each bill's invoice amount to the returned total and splitting order
 * prices into the view model's card and cash totals. It also fills List_Checkout_OrderNumbers with
 * at most 30 display rows. The second method sums A_Minus over the same date, table, staff and
 * event filters into Total_Minus_Accumulates; each method opens its own context, and the first
 * overwrites the shared totals and list on every call.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;


namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {

        // Method Start 
        public long Get_Total_Money_From_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0, int Id_Status = 0)
        {
            // Event_Name, Table, Paid_Staff and Customer_Found are declared once and reused as out
            // targets of dictionary lookups on every pass of the loop below; each is read only
            // inside the branch where TryGetValue returned true, so a failed lookup never shows
            // the previous bill's value.
            string Event_Name;
            Table Table;
            User Paid_Staff;
            Customer Customer_Found;
            // Grand total handed back to the caller; it is a long so that many int-sized invoice
            // amounts can be added without overflow.
            long _Total_Money = 0;

            // Reset all money totals
            Total_Card_Money = 0;
            // The shared totals and the checkout list are reset before any query, so the early
            // return on an empty result leaves them at zero and empty rather than holding the
            // previous call's figures.
            Total_Cash_Money = 0;
            Total_Game_Money = 0;

            // Clear the list before processing
            List_Checkout_OrderNumbers.Clear();

            // The context lives for this call only and is disposed when the block ends, including
            // on the early return; every query is run with ToList or Sum inside it.
            using (var Context = new BilliardsDatabaseEntities())
            {
                // Change detection, lazy loading and proxy creation are switched off because rows
                // are only read; with lazy loading off, navigation properties are not fetched on
                // access, which is why related rows are loaded by id into dictionaries below.
                Context.Configuration.AutoDetectChangesEnabled = false;
                Context.Configuration.LazyLoadingEnabled = false;
                Context.Configuration.ProxyCreationEnabled = false;

                Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading accumulates from {Start_Date:yyyy-MM-dd} to {End_Date:yyyy-MM-dd}");

                // The window is half-open: Start_Date is included and End_Date excluded, so
                // passing midnight of the following day as End_Date covers one whole day, and
                // back-to-back windows never count the same bill twice.
                var _Accumulates = from c in Context.Accumulates.AsNoTracking()
                                   where c.Created_Date >= Start_Date && c.Created_Date < End_Date
                                   select c;

                // Each optional filter treats 0 as no filter; the clauses are composed onto the
                // same IQueryable and reach the database as a single query when ToList runs.
                if (Id_Table != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Table == Id_Table
                                   select c;

                if (Id_Paid_Staff != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Staff == Id_Paid_Staff
                                   select c;

                if (Id_Event != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Event == Id_Event
                                   select c;

                // Id_Status -1 keeps only bills with Customer_Status -1, and 1 keeps bills whose
                // Customer_Status is null or 0; any other value, including the default 0, applies
                // no status filter.
                if (Id_Status == -1)
                {
                    //Huỷ bill
                    _Accumulates = from c in _Accumulates
                                   where c.Customer_Status == -1
                                   select c;
                }
                else if (Id_Status == 1)
                {
                    //Khách vay, khách nợ
                    _Accumulates = from c in _Accumulates
                                   where c.Customer_Status == null || c.Customer_Status == 0
                                   select c;
                }

                // Sorting by Play_Paid newest first decides which 30 bills reach the checkout list
                // and gives them Stt numbers 1 to 30.
                var _accumulatesList = _Accumulates.OrderByDescending(c => c.Play_Paid).ToList();
                Console.WriteLine($"[Get_Total_Money_From_Accumulates] Found {_accumulatesList.Count} accumulates");

                // Returning here skips every bulk load; the totals stay at the zeros set above.
                if (_accumulatesList.Count == 0)
                    return 0;

                // OPTIMIZATION: Pre-load all related data in bulk to avoid N+1 queries
                // Extract unique IDs and separate Game IDs from Product IDs (both stored in Id_Game/Id_Product fields)
                var gameOrderIds = new HashSet<int>();
                // HashSets remove duplicates, so a table, staff member or order shared by many
                // bills is requested only once.
                var productOrderIds = new HashSet<int>();
                var tableIds = new HashSet<int>();
                var staffIds = new HashSet<int>();
                var customerIds = new HashSet<int>();
                var eventIds = new HashSet<int>();

                foreach (var acc in _accumulatesList)
                {
                    if (acc.Id_Table.HasValue) tableIds.Add(acc.Id_Table.Value);
                    if (acc.Id_Staff.HasValue) staffIds.Add(acc.Id_Staff.Value);
                    if (acc.Id_Customer.HasValue) customerIds.Add(acc.Id_Customer.Value);
                    if (acc.Id_Event.HasValue) eventIds.Add(acc.Id_Event.Value);

                    // Parse Order IDs - Id_Game contains BOTH Game Orders and Product Orders
                    // Format: "gameIds/productIds:total" where the IDs are comma-separated
                    if (!string.IsNullOrEmpty(acc.Id_Game) && acc.Id_Game.Contains(":"))
                    {
                        // Example: Id_Game "12,13/40:150000" splits on ':' into "12,13/40" and
                        // "150000"; only the text before the first ':' is scanned for order ids.
                        var parts = acc.Id_Game.Split(':');
                        if (parts.Length > 0 && parts[0].Length > 0)
                        {
                            // "12,13/40" splits on '/' into game ids "12,13" and product ids "40";
                            // text with no '/', such as "12,13", gives one element, so only game
                            // ids are read.
                            var gameData = parts[0].Split('/');

                            // Extract Game Order IDs from first part (before first /)
                            if (gameData[0].Length > 0)
                            {
                                // Blank entries, such as the one after a trailing comma in
                                // "12,13,", are dropped, and TryParse skips any non-numeric id
                                // without throwing.
                                foreach (var idStr in gameData[0].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                {
                                    if (int.TryParse(idStr, out int id))
                                        gameOrderIds.Add(id);
                                }
                            }

                            // Extract Product Order IDs from second part (after first /)
                            if (gameData.Length > 1 && gameData[1].Length > 0)
                            {
                                foreach (var idStr in gameData[1].Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                                {
                                    if (int.TryParse(idStr, out int id))
                                        productOrderIds.Add(id);
                                }
                            }
                        }
                    }

                    // ALSO parse Product Orders from Id_Product field
                    if (!string.IsNullOrEmpty(acc.Id_Product))
                    {
                        // Id_Product is read as a plain comma-separated list with no ':' or '/'
                        // structure, and its ids join the same product set as those taken from
                        // Id_Game.
                        foreach (var idStr in acc.Id_Product.Split(',').Where(x => !string.IsNullOrWhiteSpace(x)))
                        {
                            if (int.TryParse(idStr, out int id))
                                productOrderIds.Add(id);
                        }
                    }
                }

                // The counts logged here are after duplicates are removed, not the number of
                // references in the bills.
                Console.WriteLine($"[Get_Total_Money_From_Accumulates] Extracted IDs - Games: {gameOrderIds.Count}, Products: {productOrderIds.Count}, Tables: {tableIds.Count}, Staff: {staffIds.Count}, Customers: {customerIds.Count}");

                // Bulk load Game Orders with batching to avoid SQL IN clause limit (2100 parameters)
                var gameOrdersDict = new Dictionary<int, Game_Orders>();
                if (gameOrderIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allGameIds = gameOrderIds.ToList();
                    // Example: 4500 ids give totalBatches = ceil(4500 / 2000) = 3, loaded as 2000,
                    // 2000 and 500 ids; totalBatches is used only in the log line, and the loop
                    // itself steps by batchSize.
                    int totalBatches = (int)Math.Ceiling((double)allGameIds.Count / batchSize);
                    
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allGameIds.Count} games in {totalBatches} batches");
                    
                    for (int i = 0; i < allGameIds.Count; i += batchSize)
                    {
                        // Skip and Take run on the in-memory list; only the resulting batch
                        // becomes a Contains filter, which Entity Framework sends to the database
                        // as an IN list.
                        var batch = allGameIds.Skip(i).Take(batchSize).ToList();
                        var batchOrders = Context.Game_Orders.AsNoTracking()
                            .Where(g => batch.Contains(g.Id))
                            .ToList();
                        foreach (var g in batchOrders)
                        {
                            // Ids in the set are unique, so each row arrives once; the ContainsKey
                            // guard keeps the first row if one ever repeats. Ids with no row in
                            // the database are simply absent, and lookups for them fall back to
                            // the defaults below.
                            if (!gameOrdersDict.ContainsKey(g.Id))
                                gameOrdersDict[g.Id] = g;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {gameOrdersDict.Count} game orders");
                }

                // Bulk load Events with batching
                var eventsDict = new Dictionary<int, string>();
                if (eventIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allEventIds = eventIds.ToList();
                    int totalBatches = (int)Math.Ceiling((double)allEventIds.Count / batchSize);
                    
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allEventIds.Count} events in {totalBatches} batches");
                    
                    for (int i = 0; i < allEventIds.Count; i += batchSize)
                    {
                        var batch = allEventIds.Skip(i).Take(batchSize).ToList();
                        // Only Id and Event_Name are projected, since the name is the only event
                        // data the report reads.
                        var batchEvents = Context.Event_Discounts.AsNoTracking()
                            .Where(e => batch.Contains(e.Id))
                            .Select(e => new { Id = e.Id, Event_Name = e.Event_Name })
                            .ToList();
                        foreach (var e in batchEvents)
                        {
                            if (!eventsDict.ContainsKey(e.Id))
                                eventsDict[e.Id] = e.Event_Name;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {eventsDict.Count} events");
                }

                // Bulk load Product Orders (Ouput_Orders) with batching
                var productOrdersDict = new Dictionary<int, Ouput_Orders>();
                if (productOrderIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allProductIds = productOrderIds.ToList();
                    int totalBatches = (int)Math.Ceiling((double)allProductIds.Count / batchSize);

                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allProductIds.Count} products in {totalBatches} batches");

                    for (int i = 0; i < allProductIds.Count; i += batchSize)
                    {
                        var batch = allProductIds.Skip(i).Take(batchSize).ToList();
                        var batchProductOrders = Context.Ouput_Orders.AsNoTracking()
                            .Where(p => batch.Contains(p.Id))
                            .ToList();
                        foreach (var p in batchProductOrders)
                        {
                            if (!productOrdersDict.ContainsKey(p.Id))
                                productOrdersDict[p.Id] = p;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {productOrdersDict.Count} product orders");
                }

                // Bulk load Tables with batching
                var tablesDict = new Dictionary<int, Table>();
                if (tableIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allTableIds = tableIds.ToList();
                    int totalBatches = (int)Math.Ceiling((double)allTableIds.Count / batchSize);
                    
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allTableIds.Count} tables in {totalBatches} batches");
                    
                    for (int i = 0; i < allTableIds.Count; i += batchSize)
                    {
                        var batch = allTableIds.Skip(i).Take(batchSize).ToList();
                        // Whole Table rows are loaded, but only Vn_Table_Name is read later.
                        var batchTables = Context.Tables.AsNoTracking()
                            .Where(t => batch.Contains(t.Id))
                            .ToList();
                        foreach (var t in batchTables)
                        {
                            if (!tablesDict.ContainsKey(t.Id))
                                tablesDict[t.Id] = t;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {tablesDict.Count} tables");
                }

                // Bulk load Users with batching
                var usersDict = new Dictionary<int, User>();
                if (staffIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allStaffIds = staffIds.ToList();
                    int totalBatches = (int)Math.Ceiling((double)allStaffIds.Count / batchSize);
                    
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allStaffIds.Count} staff in {totalBatches} batches");
                    
                    for (int i = 0; i < allStaffIds.Count; i += batchSize)
                    {
                        var batch = allStaffIds.Skip(i).Take(batchSize).ToList();
                        // Whole User rows are loaded, but only Real_Name is read later.
                        var batchUsers = Context.Users.AsNoTracking()
                            .Where(u => batch.Contains(u.Id))
                            .ToList();
                        foreach (var u in batchUsers)
                        {
                            if (!usersDict.ContainsKey(u.Id))
                                usersDict[u.Id] = u;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {usersDict.Count} staff");
                }

                // Bulk load Customers with batching
                var customersDict = new Dictionary<int, Customer>();
                if (customerIds.Count > 0)
                {
                    const int batchSize = 2000;
                    var allCustomerIds = customerIds.ToList();
                    int totalBatches = (int)Math.Ceiling((double)allCustomerIds.Count / batchSize);
                    
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loading {allCustomerIds.Count} customers in {totalBatches} batches");
                    
                    for (int i = 0; i < allCustomerIds.Count; i += batchSize)
                    {
                        var batch = allCustomerIds.Skip(i).Take(batchSize).ToList();
                        // This dictionary holds only customers named by the bills' own
                        // Id_Customer, yet game and product orders look their customers up here
                        // too, so a customer referenced only by an order is not found and the name
                        // stays "-".
                        var batchCustomers = Context.Customers.AsNoTracking()
                            .Where(c => batch.Contains(c.Id))
                            .ToList();
                        foreach (var c in batchCustomers)
                        {
                            if (!customersDict.ContainsKey(c.Id))
                                customersDict[c.Id] = c;
                        }
                    }
                    Console.WriteLine($"[Get_Total_Money_From_Accumulates] Loaded {customersDict.Count} customers");
                }

                // Now process accumulates with cached data - NO MORE DATABASE QUERIES
                Console.WriteLine($"[Get_Total_Money_From_Accumulates] Processing {_accumulatesList.Count} accumulates");

                // processedCount is incremented at the top of each pass, so the first bill counts
                // as 1; it drives the 30-row display cap, the first-30 rule for product customer
                // names and the progress log every 1000 bills.
                int processedCount = 0;
                foreach (var c in _accumulatesList)
                {
                    processedCount++;

                    // Per-bill sums restart at zero on each pass, and the names fall back to
                    // "Unknown" or "-". Total_Game_Money, added just below, sums Total_Game,
                    // Taxt_Game and Up_Price_Game with nulls as 0 for every bill, including bills
                    // whose Id_Game lacks ':' and so add nothing to the returned total.
                    int _Game_Price = 0;
                    int _Product_Price = 0;
                    int _Invoice_Money = 0;
                    string _Table_Name = "Unknown";
                    string _Staff_Name = "Unknown";
                    string _Customer_Name = "-";
                    string _Event_Name = null;
                    string _Note = c.Note;

                    // Total money received by card for this invoice
                    int _Total_Card_Money = 0;

                    //Total
                    Total_Game_Money += (c.Total_Game ?? 0) + (c.Taxt_Game ?? 0) + (c.Up_Price_Game ?? 0);

                    // Get Event_Name from cache
                    if (c.Id_Event.HasValue && eventsDict.TryGetValue(c.Id_Event.Value, out Event_Name))
                    {
                        _Event_Name = Event_Name;
                    }

                    // Get Table from cache
                    if (c.Id_Table.HasValue && tablesDict.TryGetValue(c.Id_Table.Value, out Table))
                    {
                        // A table that is found but has a null Vn_Table_Name still shows as
                        // "Unknown".
                        _Table_Name = Table.Vn_Table_Name ?? "Unknown";
                    }

                    // Get Staff from cache
                    if (c.Id_Staff.HasValue && usersDict.TryGetValue(c.Id_Staff.Value, out Paid_Staff))
                    {
                        _Staff_Name = Paid_Staff.Real_Name ?? "Unknown";
                    }

                    // Process Game Orders - OPTIMIZED with cached data
                    if (!string.IsNullOrEmpty(c.Id_Game) && c.Id_Game.Contains(":"))
                    {
                        // The same parse as the pre-load pass, but ids are looked up in the
                        // dictionaries instead of the database, so an id that had no row
                        // contributes nothing.
                        string[] arrayLayer1 = c.Id_Game.Split(':');

                        if (arrayLayer1.Length > 0 && arrayLayer1[0].Length > 0)
                        {
                            // split catagory
                            string[] GameOder_ProductORder = arrayLayer1[0].Split('/');

                            // Process Game Orders
                            if (GameOder_ProductORder[0].Length > 0)
                            {
                                // Non-numeric ids, which the pre-load pass skipped with TryParse,
                                // are skipped here too.
                                var gameOrderIdsList = ParseIntArray(GameOder_ProductORder[0]);

                                // Use cached data instead of database query
                                foreach (var g_id in gameOrderIdsList)
                                {
                                    if (gameOrdersDict.TryGetValue(g_id, out Game_Orders gameOrder))
                                    {
                                        // Each game price passes through RoundUpToThousand before
                                        // it is added to the bill, card or cash sums, so all of
                                        // them use that result; Price_Game must be non-null,
                                        // because .Value throws InvalidOperationException
                                        // otherwise.
                                        int gamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(gameOrder.Price_Game.Value);
                                        _Game_Price += gamePrice;

                                        // Game orders keep the customer id as text, so it is
                                        // parsed first; a later matching order in the same bill
                                        // overwrites the name, so the last match wins.
                                        if (!string.IsNullOrEmpty(gameOrder.Id_Customer) && int.TryParse(gameOrder.Id_Customer, out int gameCustomerId) &&
                                            customersDict.TryGetValue(gameCustomerId, out Customer gameCustomer))
                                        {
                                            _Customer_Name = gameCustomer.Real_Name ?? "-";
                                        }

                                        // A non-null Type_Paid marks the order as paid by card:
                                        // its price goes to the shared card total and to this
                                        // bill's card sum; otherwise it goes to the shared cash
                                        // total.
                                        if (gameOrder.Type_Paid != null)
                                        {
                                            Total_Card_Money += gamePrice;
                                            _Total_Card_Money += gamePrice;
                                        }
                                        else
                                        {
                                            Total_Cash_Money += gamePrice;
                                        }
                                    }
                                }
                            }

                            // Process Product Orders
                            if (GameOder_ProductORder.Length > 1 && GameOder_ProductORder[1].Length > 0)
                            {
                                var productOrderIdsList = ParseIntArray(GameOder_ProductORder[1]);

                                foreach (var p_id in productOrderIdsList)
                                {
                                    if (productOrdersDict.TryGetValue(p_id, out Ouput_Orders productOrder))
                                    {
                                        // Product prices are added as stored, without the rounding
                                        // applied to game prices; Product_Price must be non-null
                                        // for .Value to succeed.
                                        int productPrice = productOrder.Product_Price.Value;
                                        _Product_Price += productPrice;

                                        // Get customer name for the first 30 orders only
                                        if (processedCount <= 30 && productOrder.Id_Customer.HasValue &&
                                            customersDict.TryGetValue(productOrder.Id_Customer.Value, out Customer_Found))
                                        {
                                            // Product customers are looked up only for the first
                                            // 30 bills, the ones that reach the checkout list; a
                                            // match here overwrites a name taken from a game order
                                            // of the same bill.
                                            _Customer_Name = Customer_Found.Real_Name ?? "-";
                                        }

                                        // Tính tiền thu qua thẻ
                                        if (productOrder.Type_Paid != null)
                                        {
                                            Total_Card_Money += productPrice;
                                            _Total_Card_Money += productPrice;
                                        }
                                        else
                                        {
                                            Total_Cash_Money += productPrice;
                                        }
                                    }
                                }
                            }
                        }

                        // Calculate invoice money - with fallback for missing Total_Price
                        if (c.Total_Price != null)
                        {
                            // Example of the fallback chain: with Total_Price null and Id_Game
                            // "12/40:150000" the invoice is 150000; with "12/40:" the empty second
                            // part falls through, and game 60000 plus product 20000 minus
                            // discounts 5000 and 0 gives 75000.
                            _Invoice_Money = c.Total_Price.Value;
                        }
                        else if (arrayLayer1.Length > 1 && arrayLayer1[1].Length > 0)
                        {
                            // Convert.ToInt32 throws FormatException when the text after the first
                            // ':' is not a whole number, and the exception leaves the method.
                            _Invoice_Money = Convert.ToInt32(arrayLayer1[1]);
                        }
                        else
                        {
                            // This last branch needs both Discount and Discount_Product to be
                            // non-null, because .Value is read on each.
                            _Invoice_Money = _Game_Price + _Product_Price - c.Discount.Value - c.Discount_Product.Value;
                        }
                        // Only bills whose Id_Game contains ':' reach this point, so other bills
                        // add nothing to the returned total while still appearing in the checkout
                        // list.
                        _Total_Money += _Invoice_Money;

                        // Calculate money breakdown by payment method
                        int Total_Game_Order = Math.Max(0, _Invoice_Money - _Total_Card_Money);
                        
                        // Play_Date being set picks which total takes the correction, so it acts
                        // as the bill-level card marker. The same flag feeds Type_Paid in the row
                        // below. The correction is the bill's discounts, which the per-order sums
                        // above do not include.
                        if (c.Play_Date != null)
                        {
                            // Trừ vào tiền thẻ tổng
                            Total_Card_Money -= (c.Discount.Value + c.Discount_Product.Value);
                        }
                        else
                        {
                            // Trừ vào tiền mặt tổng
                            Total_Cash_Money -= (c.Discount.Value + c.Discount_Product.Value);
                        }
                    }

                    //Hiển thị ra ngoài Checkout
                    // Only show the first 30 orders
                    if (processedCount <= 30)
                    {
                        // A_Plus, Discount and Discount_Product are read with .Value and must be
                        // non-null for the first 30 bills, while A_Current and A_Minus fall back
                        // to 0. Created_Date takes Play_Paid, and Type_Paid uses the same
                        // Play_Date test as the discount correction above. Game_Money and
                        // Product_Money are sums of the orders found, so they can differ from
                        // Total_Money when Total_Price or the amount after ':' was used.
                        CheckoutOrderNumbers _checkoutOrderNumbers = new CheckoutOrderNumbers
                        {
                            Id_No = c.Id,
                            Type_Paid = c.Play_Date != null,
                            Stt = processedCount,
                            A_Current = c.A_Current ?? 0,
                            A_Minus = c.A_Minus ?? 0,
                            A_Plus = c.A_Plus.Value,
                            Created_Date = c.Play_Paid,
                            Customer_Name = _Customer_Name,
                            Discount_Game = c.Discount.Value,
                            Discount_Product = c.Discount_Product.Value,
                            Game_Money = _Game_Price,
                            Product_Money = _Product_Price,
                            Total_Money = _Invoice_Money,
                            Table_Name = _Table_Name,
                            Staff_Name = _Staff_Name,
                            Event_Name = _Event_Name,
                            Note = _Note,
                            Customer_Status = c.Customer_Status
                        };
                        
                        // Apply revenue figures from Accumulate
                        _checkoutOrderNumbers.ApplyRevenueFigures(
                            c.Total_Game,
                            c.Total_Product,
                            c.Taxt_Game,
                            c.Taxt_Product,
                            c.Up_Price_Game,
                            c.Up_Price_Product,
                            c.Discount,
                            c.Discount_Product,
                            c.A_Minus
                        );
                        
                        // Rows are appended in Play_Paid order, newest first, so list position
                        // matches Stt.
                        List_Checkout_OrderNumbers.Add(_checkoutOrderNumbers);
                    }

                    // Progress logging every 1000 records
                    if (processedCount % 1000 == 0)
                    {
                        // The progress line appears at 1000, 2000 and so on; a run of 2500 bills
                        // logs it twice.
                        Console.WriteLine($"[Get_Total_Money_From_Accumulates] Processed {processedCount}/{_accumulatesList.Count} accumulates");
                    }
                }

                // The cash and card totals logged here already have each bill's discounts taken
                // off, so either can fall below the sum of its order prices.
                Console.WriteLine($"[Get_Total_Money_From_Accumulates] Completed - Total: {_Total_Money:N0}đ, Cash: {Total_Cash_Money:N0}đ, Card: {Total_Card_Money:N0}đ");

            }
            // Only the invoice total is returned; callers read the card, cash and game figures
            // from the view-model properties set during the loop.
            return _Total_Money;
        }

        /// <summary>
        /// Sums A_Minus over the same half-open date window and the same table, staff and event
        /// filters as the method above, with no Customer_Status filter, so bills of every status
        /// count.
        /// </summary>
        public long Get_Total_Minus_Accumulates_By_Date(DateTime Start_Date, DateTime End_Date, int Id_Table, int Id_Paid_Staff, int Id_Event = 0)
        {
            IQueryable<Accumulate> _Accumulates;

            using (BilliardsDatabaseEntities Context = new BilliardsDatabaseEntities())
            {
                // Tracking stays on here, but only an aggregate is requested, so no entities are
                // materialised.
                _Accumulates = from c in Context.Accumulates
                               where c.Created_Date >= Start_Date && c.Created_Date < End_Date
                               select c;

                if (Id_Table != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Table == Id_Table
                                   select c;

                if (Id_Paid_Staff != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Staff == Id_Paid_Staff
                                   select c;
                
                if (Id_Event != 0)
                    _Accumulates = from c in _Accumulates
                                   where c.Id_Event == Id_Event
                                   select c;
                // Casting to long? makes the database sum nullable: no matching bills give null,
                // turned into 0 by ??, instead of the exception a non-nullable Sum raises on an
                // empty set, and adding as long avoids int overflow. Example: A_Minus values 2000,
                // null and 3000 give 5000, since SQL SUM ignores nulls.
                Total_Minus_Accumulates = _Accumulates.Sum(c => (long?)c.A_Minus) ?? 0;
            }

            // The sum is also kept in Total_Minus_Accumulates, so the property holds it after the
            // call.
            return Total_Minus_Accumulates;
        }
        // Method End

    }
}
