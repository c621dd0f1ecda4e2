/*
 * Builds checkout display rows from paid Accumulate records whose Play_Paid falls in a date
 * window, optionally limited to one table. Each record's Id_Game text is parsed. The ids before
 * '/' are Game_Orders ids, the ids after it are Ouput_Orders ids, and an optional ':' part carries
 * a total. The paged method batch-loads every referenced order, table, user, customer and event
 * into dictionaries through one context, then appends rows to the shared
 * List_Checkout_OrderNumbers collection. The unpaged method queries DataProvider.Ins.Data once per
 * id and returns a fresh collection. In both, money adds up across orders, while table, staff and
 * customer names come from the last order that resolves them.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity.Core.EntityClient;
using System.Linq;
using System.Windows;

namespace Lorrovan.ViewModels
{
    partial class NewOrderViewModels : BaseViewModels
    {
        /// <summary>
        /// Page is 1-based. Rows for the requested page are appended to List_Checkout_OrderNumbers
        /// and not returned, so repeated calls keep adding to that collection. Id_Table 0 means
        /// every table.
        /// </summary>
        public void Get_Game_Orders_By_Date_Limit_Skip(DateTime Start_Date, DateTime End_Date, int Id_Table, int Page)
        {
            const int PageSize = 30;
            // For example, Page 1 skips 0 rows and Page 3 skips 60, so rows 61 to 90 of the
            // newest-first list are read.
            int skip = (Page - 1) * PageSize;

            // Every query and lookup happens inside this block, because the context is disposed
            // when the block ends.
            using (var context = new BilliardsDatabaseEntities())
            {
                // The window is half-open: a record paid exactly at End_Date is excluded, and one
                // paid at Start_Date is included.
                var query = context.Accumulates
                    .Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date);

                if (Id_Table != 0)
                    query = query.Where(c => c.Id_Table == Id_Table);

                // The ordering must come before Skip/Take. Entity Framework needs an ordered query
                // to page, and newest-first fixes which rows land on each page. ToList runs the
                // query once, so the loops below work on memory.
                var accumulates = query
                    .OrderByDescending(c => c.Play_Paid)
                    .Skip(skip)
                    .Take(PageSize)
                    .ToList();

                // Collect all IDs we need to look up
                var gameIds = new HashSet<int>();
                // Sets drop ids repeated across records, so each related row is requested at most
                // once.
                var productIds = new HashSet<int>();
                var eventIds = new HashSet<int>();

                // Gather event, game and product IDs from each accumulate
                foreach (var accumulate in accumulates)
                {
                    if (accumulate.Id_Event.HasValue)
                    {
                        // Event ids are collected before the Id_Game check, so a record with no
                        // Id_Game still gets its event name looked up.
                        eventIds.Add(accumulate.Id_Event.Value);
                    }

                    // A null or empty Id_Game contributes no game or product ids.
                    if (string.IsNullOrEmpty(accumulate.Id_Game)) continue;
                    // The ':' suffix is cut off first, then the rest is split on '/'. For example,
                    // "12,15/7,9:50000" becomes "12,15/7,9" and then ["12,15", "7,9"], giving game
                    // ids 12 and 15 and product ids 7 and 9.
                    var gameParts = accumulate.Id_Game.Split(new[] { ':' })[0].Split('/');
                    if (gameParts.Length >= 1 && !string.IsNullOrEmpty(gameParts[0]))
                    {
                        foreach (var gId in gameParts[0].Split(',').Where(x => !string.IsNullOrEmpty(x)))
                        {
                            // Text that is not a whole number is ignored here, so it never reaches
                            // the batch queries.
                            if (int.TryParse(gId, out var id)) gameIds.Add(id);
                        }
                    }

                    if (gameParts.Length >= 2 && !string.IsNullOrEmpty(gameParts[1]))
                    {
                        // Anything from a ':' onward is dropped again before the product ids are
                        // read.
                        var productPart = gameParts[1].Split(':')[0];
                        foreach (var pId in productPart.Split(',').Where(x => !string.IsNullOrEmpty(x)))
                        {
                            if (int.TryParse(pId, out var id)) productIds.Add(id);
                        }
                    }
                }

                // Batch load all needed Game_Orders and Ouput_Orders
                var gameOrders = gameIds.Any()
                    ? context.Game_Orders.Where(g => gameIds.Contains(g.Id)).ToDictionary(g => g.Id)
                    : new Dictionary<int, Game_Orders>();

                // Contains on an id set becomes one SQL IN query per entity type. The Any guard
                // skips the database round trip when no ids were found. ToDictionary keys on Id,
                // so each later lookup is a constant-time TryGetValue instead of a query. Event
                // discounts are loaded the same way, keyed to their names.
                var outputOrders = productIds.Any()
                    ? context.Ouput_Orders.Where(o => productIds.Contains(o.Id)).ToDictionary(o => o.Id)
                    : new Dictionary<int, Ouput_Orders>();

                // Batch load event discounts
                var eventDiscounts = eventIds.Any()
                    ? context.Event_Discounts.Where(e => eventIds.Contains(e.Id)).ToDictionary(e => e.Id, e => e.Event_Name)
                    : new Dictionary<int, string>();

                // Collect table, user, customer IDs from game/product orders
                var tableIds = new HashSet<int>();
                // Table, staff and customer ids come only from orders that were actually loaded.
                // Ids of orders missing from the database are never followed further.
                var userIds = new HashSet<int>();
                var customerIds = new HashSet<int>();
                foreach (var g in gameOrders.Values)
                {
                    if (g.Id_Table.HasValue) tableIds.Add(g.Id_Table.Value);
                    if (g.Id_Staff.HasValue) userIds.Add(g.Id_Staff.Value);
                    // Game_Orders store the customer id as text. Only text that parses as a whole
                    // number is kept, so empty or non-numeric values leave no customer to look up.
                    if (!string.IsNullOrEmpty(g.Id_Customer) && int.TryParse(g.Id_Customer, out var cId))
                        customerIds.Add(cId);
                }
                foreach (var o in outputOrders.Values)
                {
                    if (o.Id_Table.HasValue) tableIds.Add(o.Id_Table.Value);
                    if (o.Id_Staff.HasValue) userIds.Add(o.Id_Staff.Value);
                    // The product order's customer id is turned into text and parsed, so only
                    // values whose text is a whole number join the set.
                    if (!string.IsNullOrEmpty(o.Id_Customer.ToString()) && int.TryParse(o.Id_Customer.ToString(), out var cId))
                        customerIds.Add(cId);
                }

                // Batch load related entities
                var tables = tableIds.Any()
                    ? context.Tables.Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id)
                    : new Dictionary<int, Table>();

                // Users hold the staff names; they are keyed by the Id_Staff values gathered
                // above.
                var staffUsers = userIds.Any()
                    ? context.Users.Where(u => userIds.Contains(u.Id)).ToDictionary(u => u.Id)
                    : new Dictionary<int, User>();

                // Customers keyed by id supply Customer_Name for the rows.
                var customers = customerIds.Any()
                    ? context.Customers.Where(c => customerIds.Contains(c.Id)).ToDictionary(c => c.Id)
                    : new Dictionary<int, Customer>();

                // Track STT
                int stt = List_Checkout_OrderNumbers.Count;

                // The row counter starts from the shared collection's current size, so numbering
                // continues across pages. With 30 rows already present, this page's first record
                // gets Stt 31.
                foreach (var accumulate in accumulates)
                {
                    // The counter advances before any parsing, so each record uses a number
                    // whether or not a row is added for it.
                    stt++;
                    int Id_No = accumulate.Id;
                    int Game_Money = 0;
                    int Product_Money = 0;
                    int Total_Money = 0;
                    // "Unknown" and "-" remain when no order of this record resolves a table,
                    // staff member or customer.
                    string Table_Name = "Unknown";
                    string Staff_Name = "Unknown";
                    string Customer_Name = "-";
                    // Event_Name stays null when the record has no event or its event id was not
                    // found in the loaded discounts.
                    string Event_Name = accumulate.Id_Event.HasValue && eventDiscounts.TryGetValue(accumulate.Id_Event.Value, out var eventName)
                        ? eventName
                        : null;
                    string Note = accumulate.Note;

                    // Any exception raised while building this record's row, such as a failed
                    // conversion, drops only that row; the loop carries on with the next record.
                    try
                    {
                        // Records with ':' keep a parsed total after the product ids, which is
                        // used when Total_Price is null. Records without ':' compute that fallback
                        // total instead.
                        if (accumulate.Id_Game.Contains(":"))
                        {
                            // Here the split is on the full text, so the product part can still
                            // carry its ":total" tail, as in "7,9:50000".
                            var input = accumulate.Id_Game.Split('/');
                            if (!string.IsNullOrEmpty(accumulate.Id_Game))
                            {
                                // Parse Game_Orders part
                                if (input[0].Length > 0)
                                {
                                    string[] arrListStr = input[0].Split(',');
                                    for (int i = 0; i < arrListStr.Length; i++)
                                    {
                                        if (string.IsNullOrEmpty(arrListStr[i])) continue;
                                        if (!int.TryParse(arrListStr[i], out int gameOrderId)) continue;

                                        // Ids whose orders were not loaded are skipped silently
                                        // and add nothing to Game_Money.
                                        if (gameOrders.TryGetValue(gameOrderId, out var game))
                                        {
                                            // Convert.ToInt32 throws when the price is outside the
                                            // int range. The catch then drops the whole row.
                                            Game_Money += Convert.ToInt32(game.Price_Game);

                                            // Each resolved order overwrites Table_Name, so the
                                            // last game or product order with a known table
                                            // decides the name shown.
                                            if (game.Id_Table.HasValue && tables.TryGetValue(game.Id_Table.Value, out var table))
                                            {
                                                Table_Name = table.Vn_Table_Name;
                                            }

                                            if (game.Id_Staff.HasValue && staffUsers.TryGetValue(game.Id_Staff.Value, out var staff))
                                            {
                                                Staff_Name = staff.Real_Name;
                                            }

                                            // The customer name is only replaced when the text id
                                            // parses and that customer was loaded. Otherwise the
                                            // earlier value or "-" stays.
                                            if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int custId)
                                                && customers.TryGetValue(custId, out var customer))
                                            {
                                                Customer_Name = customer.Real_Name;
                                            }
                                        }
                                    }
                                }

                                // Parse Product part
                                if (input.Length > 1 && input[1].Length > 0)
                                {
                                    // Splitting "7,9:50000" on ':' gives ["7,9", "50000"]. The
                                    // first element holds product ids and the second holds the
                                    // total.
                                    var arrExtra = input[1].Split(':');
                                    // A product part such as ":50000" has no ids, but its total is
                                    // still read below.
                                    if (arrExtra[0] != "")
                                    {
                                        string[] arrStr = arrExtra[0].Split(',');
                                        for (int j = 0; j < arrStr.Length; j++)
                                        {
                                            if (string.IsNullOrEmpty(arrStr[j])) continue;
                                            if (!int.TryParse(arrStr[j], out int outputOrderId)) continue;

                                            if (outputOrders.TryGetValue(outputOrderId, out var output))
                                            {
                                                // Product prices add up across every resolved
                                                // product order of this record.
                                                Product_Money += Convert.ToInt32(output.Product_Price);

                                                if (output.Id_Table.HasValue && tables.TryGetValue(output.Id_Table.Value, out var table))
                                                {
                                                    Table_Name = table.Vn_Table_Name;
                                                }

                                                if (output.Id_Staff.HasValue && staffUsers.TryGetValue(output.Id_Staff.Value, out var staff))
                                                {
                                                    Staff_Name = staff.Real_Name;
                                                }

                                                // Staff and customer names from product orders are
                                                // applied after those from game orders, so they win
                                                // when both exist.
                                                if (!string.IsNullOrEmpty(output.Id_Customer.ToString()) && int.TryParse(output.Id_Customer.ToString(), out int custId)
                                                    && customers.TryGetValue(custId, out var customer))
                                                {
                                                    Customer_Name = customer.Real_Name;
                                                }
                                            }
                                        }
                                    }

                                    // Non-numeric total text makes Convert.ToInt32 throw, which
                                    // drops this record's row through the catch.
                                    if (arrExtra.Length > 1 && arrExtra[1] != "")
                                    {
                                        Total_Money = Convert.ToInt32(arrExtra[1]);
                                    }
                                }

                                // Type_Paid is true whenever Play_Date is set. A stored
                                // Total_Price takes priority over the total parsed from the ':'
                                // part. Without both, Total_Money stays 0.
                                var checkout = new CheckoutOrderNumbers
                                {
                                    Id_No = Id_No,
                                    Type_Paid = accumulate.Play_Date != null,
                                    Stt = stt,
                                    A_Current = Convert.ToInt32(accumulate.A_Current),
                                    A_Minus = Convert.ToInt32(accumulate.A_Minus),
                                    A_Plus = Convert.ToInt32(accumulate.A_Plus),
                                    Created_Date = accumulate.Play_Paid,
                                    Customer_Name = Customer_Name,
                                    Discount_Game = Convert.ToInt32(accumulate.Discount),
                                    Discount_Product = Convert.ToInt32(accumulate.Discount_Product),
                                    Game_Money = Game_Money,
                                    Product_Money = Product_Money,
                                    Event_Name = Event_Name,
                                    Note = Note,
                                    Total_Money = accumulate.Total_Price != null
                                        ? accumulate.Total_Price.Value
                                        : Total_Money,
                                    Table_Name = Table_Name,
                                    Staff_Name = Staff_Name,
                                    Customer_Status = accumulate.Customer_Status
                                };
                                // After the basic fields are set, the record's stored game and
                                // product totals, taxes, surcharges, discounts and A_Minus are
                                // handed to the row.
                                checkout.ApplyRevenueFigures(accumulate.Total_Game, accumulate.Total_Product, accumulate.Taxt_Game, accumulate.Taxt_Product, accumulate.Up_Price_Game, accumulate.Up_Price_Product, accumulate.Discount, accumulate.Discount_Product, accumulate.A_Minus);
                                // The row is appended, not inserted, so the collection stays in
                                // the newest-first order of the query.
                                List_Checkout_OrderNumbers.Add(checkout);
                            }
                        }
                        else
                        {
                            // Without ':', the part after '/' is a plain comma list of product ids
                            // with no total tail.
                            var input = accumulate.Id_Game.Split('/');
                            if (!string.IsNullOrEmpty(accumulate.Id_Game))
                            {
                                // Parse Game_Orders part
                                if (input[0].Length > 0)
                                {
                                    string[] arrListStr = input[0].Split(',');
                                    for (int i = 0; i < arrListStr.Length; i++)
                                    {
                                        if (string.IsNullOrEmpty(arrListStr[i])) continue;
                                        if (!int.TryParse(arrListStr[i], out int gameOrderId)) continue;

                                        // Game orders resolve exactly as in the ':' branch: prices
                                        // add up and the names of the last resolved order are
                                        // kept.
                                        if (gameOrders.TryGetValue(gameOrderId, out var game))
                                        {
                                            Game_Money += Convert.ToInt32(game.Price_Game);

                                            if (game.Id_Table.HasValue && tables.TryGetValue(game.Id_Table.Value, out var table))
                                            {
                                                Table_Name = table.Vn_Table_Name;
                                            }

                                            if (game.Id_Staff.HasValue && staffUsers.TryGetValue(game.Id_Staff.Value, out var staff))
                                            {
                                                Staff_Name = staff.Real_Name;
                                            }

                                            if (!string.IsNullOrEmpty(game.Id_Customer) && int.TryParse(game.Id_Customer, out int custId)
                                                && customers.TryGetValue(custId, out var customer))
                                            {
                                                Customer_Name = customer.Real_Name;
                                            }
                                        }
                                    }
                                }

                                // Parse Product part
                                if (input.Length > 1 && input[1].Length > 0)
                                {
                                    // No ':' can appear here, so the product part is split on
                                    // commas directly.
                                    string[] arrStr = input[1].Split(',');
                                    for (int j = 0; j < arrStr.Length; j++)
                                    {
                                        if (string.IsNullOrEmpty(arrStr[j])) continue;
                                        if (!int.TryParse(arrStr[j], out int outputOrderId)) continue;

                                        // Unknown or unloaded product ids add nothing and change
                                        // no names.
                                        if (outputOrders.TryGetValue(outputOrderId, out var output))
                                        {
                                            Product_Money += Convert.ToInt32(output.Product_Price);

                                            if (output.Id_Table.HasValue && tables.TryGetValue(output.Id_Table.Value, out var table))
                                            {
                                                Table_Name = table.Vn_Table_Name;
                                            }

                                            if (output.Id_Staff.HasValue && staffUsers.TryGetValue(output.Id_Staff.Value, out var staff))
                                            {
                                                Staff_Name = staff.Real_Name;
                                            }

                                            if (!string.IsNullOrEmpty(output.Id_Customer.ToString()) && int.TryParse(output.Id_Customer.ToString(), out int custId)
                                                && customers.TryGetValue(custId, out var customer))
                                            {
                                                Customer_Name = customer.Real_Name;
                                            }
                                        }
                                    }
                                }

                                // When Total_Price is null, the total is derived. For example,
                                // game 100000 plus product 40000, minus A_Minus 10000, Discount
                                // 5000 and Discount_Product 0, gives 125000.
                                var checkout = new CheckoutOrderNumbers
                                {
                                    Id_No = Id_No,
                                    Type_Paid = accumulate.Play_Date != null,
                                    Stt = stt,
                                    A_Current = Convert.ToInt32(accumulate.A_Current),
                                    A_Minus = Convert.ToInt32(accumulate.A_Minus),
                                    A_Plus = Convert.ToInt32(accumulate.A_Plus),
                                    Created_Date = accumulate.Play_Paid,
                                    Customer_Name = Customer_Name,
                                    Discount_Game = Convert.ToInt32(accumulate.Discount),
                                    Discount_Product = Convert.ToInt32(accumulate.Discount_Product),
                                    Game_Money = Game_Money,
                                    Product_Money = Product_Money,
                                    Event_Name = Event_Name,
                                    Note = Note,
                                    Total_Money = accumulate.Total_Price != null
                                        ? accumulate.Total_Price.Value
                                        : (Game_Money + Product_Money
                                        - Convert.ToInt32(accumulate.A_Minus)
                                        - Convert.ToInt32(accumulate.Discount)
                                        - Convert.ToInt32(accumulate.Discount_Product)),
                                    Table_Name = Table_Name,
                                    Staff_Name = Staff_Name,
                                    Customer_Status = accumulate.Customer_Status
                                };
                                // The revenue fields are passed the same way as in the ':' branch,
                                // so rows from both formats carry the same figures.
                                checkout.ApplyRevenueFigures(accumulate.Total_Game, accumulate.Total_Product, accumulate.Taxt_Game, accumulate.Taxt_Product, accumulate.Up_Price_Game, accumulate.Up_Price_Product, accumulate.Discount, accumulate.Discount_Product, accumulate.A_Minus);
                                // Rows from both branches go to the same shared collection in
                                // query order.
                                List_Checkout_OrderNumbers.Add(checkout);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Skip this order and continue processing the others
                    }
                }
            }
        }

        /// <summary>
        /// The local collection named List_Checkout_OrderNumbers hides the shared one, so this
        /// method returns a new list and leaves the paged results untouched. It reads every
        /// matching record with no paging.
        /// </summary>
        public ObservableCollection<CheckoutOrderNumbers> Get_Game_Orders_By_Date_All(DateTime Start_Date, DateTime End_Date, int Id_Table)
        {
            ObservableCollection<CheckoutOrderNumbers> List_Checkout_OrderNumbers = new ObservableCollection<CheckoutOrderNumbers>();
            // Both branches apply the same half-open date window and newest-first order. The
            // second also requires the given table. The whole result is read into memory before
            // the loop.
            var Accumulates = Id_Table == 0
                ? new ObservableCollection<Accumulate>(DataProvider.Ins.Data.Accumulates.Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date).OrderByDescending(c => c.Play_Paid))
                : new ObservableCollection<Accumulate>(DataProvider.Ins.Data.Accumulates.Where(c => c.Play_Paid >= Start_Date && c.Play_Paid < End_Date && c.Id_Table == Id_Table).OrderByDescending(c => c.Play_Paid));
            // The local collection is empty, so Stt starts at 0 and the first row gets 1.
            int stt = List_Checkout_OrderNumbers.Count;
            foreach (var item in Accumulates)
            {

                // The counter advances for every record, including those that produce no row.
                stt++;
                int Id_No = item.Id;
                int Game_Money = 0;
                int Product_Money = 0;
                int Total_Money = 0;
                string Table_Name = "Unknow";
                string Staff_Name = "Unknow";
                string Customer_Name = "-";
                try
                {
                    // Only records whose Id_Game contains ':' produce rows here. There is no
                    // branch for the plain format, so those records are skipped. A null Id_Game
                    // throws and shows a message.
                    if (item.Id_Game.Contains(":"))
                    {

                        var input = item.Id_Game.Split('/');
                        if (item.Id_Game != "")
                        {

                            // Game ids are read from the text before '/'.
                            if (input[0].Length > 0)
                            {
                                string[] arrListStr = input[0].Split(',');
                                for (int i = 0; i < arrListStr.Length; i++)
                                {

                                    // An empty or non-numeric entry makes Convert.ToInt32 throw.
                                    // For example, "12,,15" aborts this record's row and shows the
                                    // error message.
                                    int d_Id_Game = (Convert.ToInt32(arrListStr[i].ToString()));
                                    // Each id needs its own query. SingleOrDefault gives null when
                                    // no order matches and throws if more than one does.
                                    var game = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == d_Id_Game).SingleOrDefault();
                                    if (game != null)
                                    {
                                        int d_Id_Customer = 0;
                                        // A null or empty customer id leaves 0, and id 0 is then
                                        // looked up like any other.
                                        if (game.Id_Customer != "")
                                        {
                                            d_Id_Customer = (Convert.ToInt32(game.Id_Customer));
                                        }
                                        Game_Money += Convert.ToInt32(game.Price_Game);
                                        // As in the paged method, each found order overwrites the
                                        // table, staff and customer names, so the last one
                                        // resolved wins.
                                        var table = DataProvider.Ins.Data.Tables.Where(c => c.Id == game.Id_Table).SingleOrDefault();
                                        if (table != null)
                                        {
                                            Table_Name = table.Vn_Table_Name;
                                        }
                                        var staff = DataProvider.Ins.Data.Users.Where(c => c.Id == game.Id_Staff).SingleOrDefault();
                                        if (staff != null)
                                        {
                                            Staff_Name = staff.Real_Name;
                                        }
                                        var customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == d_Id_Customer).SingleOrDefault();
                                        if (customer != null)
                                        {
                                            Customer_Name = customer.Real_Name;
                                        }
                                    }
                                }
                            }
                            // A second part exists only when Id_Game contains '/'.
                            if (input.Length != 1)
                            {

                                if (input[1].Length > 0)
                                {
                                    // The product part is split on ':' so its ids and its total
                                    // can be read separately.
                                    var arr_str_split = input[1].Split(':');
                                    if (arr_str_split[0] != "")
                                    {
                                        string[] arrStr = arr_str_split[0].Split(',');
                                        for (int i = 0; i < arrStr.Length; i++)
                                        {
                                            // Product ids are converted without TryParse, so any
                                            // bad entry throws and drops the record.
                                            int d_Id_Product = (Convert.ToInt32(arrStr[i]));
                                            var output = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == d_Id_Product).SingleOrDefault();
                                            if (output != null)
                                            {
                                                // The customer id is converted directly, so a value
                                                // that cannot convert throws before the price is
                                                // added.
                                                int d_Id_Customer = (Convert.ToInt32(output.Id_Customer));
                                                Product_Money += Convert.ToInt32(output.Product_Price);
                                                var table = DataProvider.Ins.Data.Tables.Where(c => c.Id == output.Id_Table).SingleOrDefault();
                                                if (table != null)
                                                {
                                                    Table_Name = table.Vn_Table_Name;
                                                }
                                                var staff = DataProvider.Ins.Data.Users.Where(c => c.Id == output.Id_Staff).SingleOrDefault();
                                                if (staff != null)
                                                {
                                                    Staff_Name = staff.Real_Name;
                                                }
                                                var customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == d_Id_Customer).SingleOrDefault();
                                                if (customer != null)
                                                {
                                                    Customer_Name = customer.Real_Name;
                                                }
                                            }
                                        }
                                    }
                                    // The ':' may lie outside the product part, as in "12:5/7".
                                    // Then the split has one element, indexing [1] throws, and the
                                    // record is dropped with a message.
                                    if (arr_str_split[1] != "")
                                    {

                                        // Convert.ToInt32 throws on non-numeric total text, which
                                        // ends this record in the catch.
                                        Total_Money = Convert.ToInt32(arr_str_split[1]);
                                    }

                                }
                            }

                            CheckoutOrderNumbers checkout = new CheckoutOrderNumbers();
                            checkout.Id_No = Id_No;
                            // Type_Paid records whether Play_Date is set.
                            if (item.Play_Date != null)
                            {
                                checkout.Type_Paid = true;
                            }
                            else
                            {
                                checkout.Type_Paid = false;
                            }
                            checkout.Stt = stt;
                            checkout.A_Current = Convert.ToInt32(item.A_Current);
                            checkout.A_Minus = Convert.ToInt32(item.A_Minus);
                            checkout.A_Plus = Convert.ToInt32(item.A_Plus);
                            checkout.Created_Date = item.Play_Paid;
                            checkout.Customer_Name = Customer_Name;
                            checkout.Discount_Game = Convert.ToInt32(item.Discount);
                            checkout.Discount_Product = Convert.ToInt32(item.Discount_Product);
                            checkout.Game_Money = Game_Money;
                            checkout.Product_Money = Product_Money;
                            // A stored Total_Price wins. Otherwise the total parsed after ':' is
                            // used, and it stays 0 when that part is empty.
                            if (item.Total_Price != null)
                            {
                                checkout.Total_Money = item.Total_Price.Value;
                            }
                            else
                            {
                                checkout.Total_Money = Total_Money;
                            }
                            checkout.Table_Name = Table_Name;
                            checkout.Staff_Name = Staff_Name;
                            // The record's stored revenue fields go to the row after the basic
                            // fields, matching the paged method.
                            checkout.ApplyRevenueFigures(item.Total_Game, item.Total_Product, item.Taxt_Game, item.Taxt_Product, item.Up_Price_Game, item.Up_Price_Product, item.Discount, item.Discount_Product, item.A_Minus);
                            List_Checkout_OrderNumbers.Add(checkout);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The message box shows for each failing record. The loop then continues, and
                    // no row is added for that record.
                    MessageBox.Show(e.Message);
                }
            }

            // The caller receives every built row for the whole window, newest first.
            return List_Checkout_OrderNumbers;
        }
    }
}
