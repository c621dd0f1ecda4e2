/*
 * Serves the HTTP endpoints behind a table-side self-ordering screen for a billiards club: reading
 * a table's game status, club details, menu categories, products and unpaid order lines, and
 * placing new orders. Each handler builds its reply inside a closure passed to the WPF dispatcher,
 * opens its own database context there, and writes into a local that is returned after the await.
 * Placing an order checks the JSON body, saves one order line per item, reduces stock, refreshes
 * the home screen and raises a notification. It then sorts the lines into printer groups by each
 * product's Active value and prints tickets to printers named in Fixed_Cost rows. Failures are
 * logged to the console and turned into fallback replies, with status 500 for exceptions that
 * reach a handler's outer catch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Windows.Documents;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Newtonsoft.Json;
using System.IO;

namespace Lorrovan.Webs
{
    /// <summary>
    /// EmbedIO Web API controller whose handlers all hop onto the WPF dispatcher thread before
    /// touching the database, printers or view models, so that work runs one request at a time on
    /// that thread.
    /// </summary>
    public class OrderController : WebApiController
    {
        /// <summary>
        /// Reports whether the table has an unpaid game and whether that game is still running;
        /// answers GET /table/status?tableId=N.
        /// </summary>
        [Route(HttpVerbs.Get, "/table/status")]
        public async Task<TableGameStatusResponse> GetTableGameStatus([QueryField] int tableId)
        {
            try
            {
                // These defaults describe the "no game" state; the inner catch below changes only
                // the status text and icon, so other fields keep whatever was set before an
                // exception.
                var status = new TableGameStatusResponse
                {
                    TableId = tableId,
                    HasGame = false,
                    IsGameActive = false,
                    IsGameEnded = false,
                    Status = "Đang Tắt",
                    StatusIcon = "🔴"
                };

                // The closure fills the captured status object, and awaiting the dispatcher
                // operation makes sure those writes are finished before the object is returned.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // A missing row and a row with a null Vietnamese name both fall back
                            // to "Bàn " plus the id, e.g. tableId 7 gives "Bàn 7".
                            var table = db.Tables.FirstOrDefault(t => t.Id == tableId);
                            if (table != null)
                            {
                                status.TableName = table.Vn_Table_Name ?? ("Bàn " + tableId);
                            }
                            else
                            {
                                status.TableName = "Bàn " + tableId;
                            }

                            // Only unpaid games count; if a table has several unpaid games, the
                            // one with the latest Start_Time wins, and paid games are ignored even
                            // if newer.
                            var activeGame = db.Game_Orders
                                .Where(g => g.Id_Table == tableId && g.Paid_Date == null)
                                .OrderByDescending(g => g.Start_Time)
                                .FirstOrDefault();

                            if (activeGame != null)
                            {
                                status.HasGame = true;
                                status.GameId = activeGame.Id;
                                status.StartTime = activeGame.Start_Time;
                                status.EndTime = activeGame.End_Time;

                                // A null End_Time means the game is still running; a game that has
                                // ended but is not yet paid is reported as ended, not as off.
                                if (activeGame.End_Time == null)
                                {
                                    status.IsGameActive = true;
                                    status.IsGameEnded = false;
                                    status.Status = "Đang Mở";
                                    status.StatusIcon = "🟢";
                                }
                                else
                                {
                                    status.IsGameActive = false;
                                    status.IsGameEnded = true;
                                    status.Status = "Kết Thúc";
                                    status.StatusIcon = "🟡";
                                }
                            }
                            else
                            {
                                status.HasGame = false;
                                status.IsGameActive = false;
                                status.IsGameEnded = false;
                                status.Status = "Đang Tắt";
                                status.StatusIcon = "🔴";
                            }
                        }

                        Console.WriteLine($"✓ GET /table/status?tableId={tableId}:");
                        Console.WriteLine($"  - Table: {status.TableName}");
                        Console.WriteLine($"  - Status: {status.Status} {status.StatusIcon}");
                        Console.WriteLine($"  - Has Game: {status.HasGame}");
                        Console.WriteLine($"  - Is Active: {status.IsGameActive}");
                        Console.WriteLine($"  - Is Ended: {status.IsGameEnded}");
                    }
                    catch (Exception ex)
                    {
                        // Errors inside the dispatcher closure do not change the HTTP status, so
                        // the caller still gets 200 with the off-state text and icon.
                        Console.WriteLine($"✗ Error loading table status: {ex.Message}");
                        status.Status = "Đang Tắt";
                        status.StatusIcon = "🔴";
                    }
                });

                return status;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ GET /table/status ERROR: {ex.Message}");
                // Reached only by exceptions outside the closure; the reply is a fresh off-state
                // object with status 500.
                HttpContext.Response.StatusCode = 500;
                return new TableGameStatusResponse
                {
                    TableId = tableId,
                    TableName = "Bàn " + tableId,
                    HasGame = false,
                    IsGameActive = false,
                    IsGameEnded = false,
                    Status = "Đang Tắt",
                    StatusIcon = "🔴"
                };
            }
        }

        /// <summary>
        /// Returns the club name, address, hotline and logo plus the table's display name for GET
        /// /clubinfo?tableId=N.
        /// </summary>
        [Route(HttpVerbs.Get, "/clubinfo")]
        public async Task<ClubInfoResponse> GetClubInfo([QueryField] int tableId)
        {
            try
            {
                var clubInfo = new ClubInfoResponse();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // The config is only read for LogoPath below; it is loaded before the
                        // database so a null config simply leaves Logo null.
                        var config = ViewModels.ConfigManager.LoadConfig();

                        // ✅ Load from Club_Info
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // Takes the first Club_Info row with no ordering; with no row only the
                            // name gets a fallback, and Address and Hotline stay unset.
                            var club = db.Club_Info.FirstOrDefault();
                            if (club != null)
                            {
                                clubInfo.Name = club.Club_Name ?? "Billiards Club";
                                clubInfo.Address = club.Club_Address;
                                clubInfo.Hotline = club.Club_Hotline;
                            }
                            else
                            {
                                clubInfo.Name = "Billiards Club";
                            }

                            // ✅ Load Table Info
                            if (tableId > 0)
                            {
                                // Only positive ids are looked up; an id with no matching row
                                // still echoes the requested id and a generated name such as "Bàn
                                // 12".
                                var table = db.Tables.FirstOrDefault(t => t.Id == tableId);
                                if (table != null)
                                {
                                    clubInfo.TableName = table.Vn_Table_Name ?? $"Bàn {tableId}";
                                    clubInfo.TableId = table.Id;
                                }
                                else
                                {
                                    clubInfo.TableName = $"Bàn {tableId}";
                                    clubInfo.TableId = tableId;
                                }
                            }
                            else
                            {
                                // Zero or negative ids get the "unknown table" label and TableId 0
                                // instead of the requested value.
                                clubInfo.TableName = "Bàn không xác định";
                                clubInfo.TableId = 0;
                            }
                        }

                        // ✅ Load Logo Path
                        if (!string.IsNullOrEmpty(config?.LogoPath))
                        {
                            // The logo path is returned exactly as stored in the config, unlike
                            // product images, which are reduced to an /images URL.
                            clubInfo.Logo = config.LogoPath;
                        }
                        else
                        {
                            clubInfo.Logo = null;
                        }

                        Console.WriteLine($"✓ GET /clubinfo?tableId={tableId}:");
                        Console.WriteLine($"  - Name: {clubInfo.Name}");
                        Console.WriteLine($"  - Table: {clubInfo.TableName}");
                        Console.WriteLine($"  - Logo: {clubInfo.Logo}");
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the closure replaces every field with fallbacks but keeps
                        // the default HTTP status.
                        Console.WriteLine($"✗ Error loading club info: {ex.Message}");
                        clubInfo.Name = "Billiards Club";
                        clubInfo.TableName = $"Bàn {tableId}";
                        clubInfo.TableId = tableId;
                        clubInfo.Logo = null;
                    }
                });

                return clubInfo;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ GET /clubinfo ERROR: {ex.Message}");
                // Outer failures answer 500 with the same fallback values as the inner catch.
                HttpContext.Response.StatusCode = 500;
                return new ClubInfoResponse
                {
                    Name = "Billiards Club",
                    TableName = $"Bàn {tableId}",
                    TableId = tableId,
                    Logo = null
                };
            }
        }

        /// <summary>
        /// Lists the menu categories for GET /categories, each with a Vietnamese and a Korean name
        /// and an image value.
        /// </summary>
        [Route(HttpVerbs.Get, "/categories")]
        public async Task<List<CategoryResponse>> GetCategories()
        {
            try
            {
                List<CategoryResponse> categories = new List<CategoryResponse>();

                // The closure replaces the categories list, and the count is logged only after the
                // await so it reflects the replaced list.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // Only categories with Actived equal to 1 are returned, ordered by Id; the
                        // rows are materialised with ToList before mapping, and null names become
                        // "Danh mục".
                        categories = db.Menu_Categorys
                            .Where(c => c.Actived == 1)
                            .OrderBy(c => c.Id)
                            .ToList()
                            .Select(c => new CategoryResponse
                            {
                                Id = c.Id,
                                Name = c.Vn_Category_Name ?? "Danh mục",
                                NameOther = c.Kr_Category_Name ?? "Danh mục",
                                Image = c.Image
                            })
                            .ToList();
                    }
                });

                // Logs after the dispatcher work; an exception from the query reaching here goes
                // to the catch, which replies 500 with an empty list.
                Console.WriteLine($"✓ GET /categories: {categories.Count} items");
                return categories;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ GET /categories ERROR: {ex.Message}");
                // An empty list with status 500 lets the client tell a failure from a real empty
                // menu only by status code.
                HttpContext.Response.StatusCode = 500;
                return new List<CategoryResponse>();
            }
        }

        // ✅ Helper: Convert image path to URL
        private string ConvertImagePathToUrl(string imagePath)
        {
            // Null or empty paths give null, so the product reply carries no image rather than an
            // empty URL.
            if (string.IsNullOrEmpty(imagePath))
                return null;

            // Only the file name survives, e.g. a stored path ending in \img\coke.png becomes
            // "/images/coke.png"; two products whose files share a name in different folders get
            // the same URL.
            try
            {
                // Extract filename from path
                var filename = System.IO.Path.GetFileName(imagePath);

                // Return as URL
                return $"/images/{filename}";
            }
            catch (Exception ex)
            {
                // Any exception while parsing the path is logged and yields null instead of
                // failing the whole product list.
                Console.WriteLine($"[ERROR] ConvertImagePathToUrl: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lists products for GET /products, optionally limited to one category.
        /// </summary>
        [Route(HttpVerbs.Get, "/products")]
        public async Task<List<ProductResponse>> GetProducts([QueryField] int? categoryId = null)
        {
            try
            {
                List<ProductResponse> products = new List<ProductResponse>();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var query = db.Product_Categorys.AsQueryable();

                        // A missing, zero or negative categoryId leaves the query unfiltered, so
                        // every product is returned.
                        if (categoryId.HasValue && categoryId.Value > 0)
                        {
                            query = query.Where(p => p.Category_Id == categoryId.Value);
                        }

                        // ToList runs the SQL first, so the mapping, including
                        // ConvertImagePathToUrl, runs in memory where Entity Framework does not
                        // have to translate it; null price, quantity and category become 0, and a
                        // null Active becomes 1.
                        products = query
                            .OrderBy(p => p.Id)
                            .ToList()
                            .Select(p => new ProductResponse
                            {
                                Id = p.Id,
                                Name = p.Vn_Product_Name ?? "Sản phẩm",
                                NameOther = p.Kr_Product_Name ?? "Sản phẩm",
                                Price = p.Price_Ouput ?? 0,
                                Image = ConvertImagePathToUrl(p.Product_Image),
                                Quantity = p.Quantity ?? 0,
                                CategoryId = p.Category_Id ?? 0,
                                Active = p.Active ?? 1
                            })
                            .ToList();
                    }
                });

                // The log line shows an empty categoryId when none was given.
                Console.WriteLine($"✓ GET /products (categoryId={categoryId}): {products.Count} items");
                return products;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ GET /products ERROR: {ex.Message}");
                // Exceptions reaching this catch give status 500 and an empty list.
                HttpContext.Response.StatusCode = 500;
                return new List<ProductResponse>();
            }
        }

        /// <summary>
        /// Returns the table's unpaid order lines, newest first, for GET /orders?tableId=N.
        /// </summary>
        [Route(HttpVerbs.Get, "/orders")]
        public async Task<List<OrderHistoryResponse>> GetOrderHistory([QueryField] int tableId)
        {
            try
            {
                var orders = new List<OrderHistoryResponse>();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // The filter on Paid_Date means every returned line is unpaid, so IsPaid
                        // below is always false; ToList loads the rows before the per-row mapping
                        // runs.
                        orders = db.Ouput_Orders
                            .Where(o => o.Id_Table == tableId && o.Paid_Date == null)
                            .OrderByDescending(o => o.Created_Date)
                            .ToList()
                            .Select(o =>
                            {
                                // One extra query per order line fetches the product only to read
                                // its Korean name; this runs while the context is still open
                                // because the mapping is forced by the ToList that follows.
                                var product = db.Product_Categorys
                                    .FirstOrDefault(p => p.Id == o.Id_Product);

                                // If the product was deleted, the stored Product_Name is used for
                                // both names; if it exists but has a null Korean name,
                                // ProductNameOther is null; a null Created_Date is replaced by the
                                // current time.
                                var response = new OrderHistoryResponse
                                {
                                    Id = o.Id,
                                    ProductName = o.Product_Name,
                                    ProductNameOther = product != null ? product.Kr_Product_Name : o.Product_Name,
                                    Quantity = o.Product_Quantity ?? 0,
                                    PriceUnit = o.Price_Unit ?? 0,
                                    TotalPrice = o.Product_Price ?? 0,
                                    CreatedDate = o.Created_Date ?? DateTime.Now,
                                    Note = o.Note,
                                    IsPaid = o.Paid_Date != null
                                };

                                return response;
                            })
                            .ToList();

                        // Logging happens inside the closure, before the context is disposed.
                        Console.WriteLine($"✓ GET /orders?tableId={tableId}: {orders.Count} items");
                        foreach (var order in orders)
                        {
                            Console.WriteLine($"  - {order.ProductName} / {order.ProductNameOther} x{order.Quantity} | Note: {order.Note ?? "(none)"}");
                        }
                    }
                });

                // The list is assigned inside the closure and read here after the await has
                // completed.
                return orders;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ GET /orders ERROR: {ex.Message}");
                // The stack trace is logged as well; the caller only sees status 500 and an empty
                // list.
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                HttpContext.Response.StatusCode = 500;
                return new List<OrderHistoryResponse>();
            }
        }


        /// <summary>
        /// Handles POST /order: validates the JSON body, stores one order line per item, adjusts
        /// stock, notifies the UI and prints tickets, then writes a JSON reply of the form
        /// {success, message}.
        /// </summary>
        [Route(HttpVerbs.Post, "/order")]
        public async Task PlaceOrder()
        {
            // Starts empty so the fatal catch can always log it, even when reading the body itself
            // fails.
            string rawJson = "";

            try
            {
                // The body is read as a string first so it can be logged before parsing.
                rawJson = await HttpContext.GetRequestBodyAsStringAsync();

                Console.WriteLine($"==========================================");
                Console.WriteLine($"POST /order - REQUEST RECEIVED");
                Console.WriteLine($"==========================================");
                Console.WriteLine($"RAW JSON:");
                Console.WriteLine($"{rawJson}");
                Console.WriteLine($"==========================================");

                // Checks run in order: empty body, null result, missing items, empty items, then
                // bad items; the first failure sends 400 with its own message and stops.
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    Console.WriteLine($"✗ ERROR: Request body is empty");
                    HttpContext.Response.StatusCode = 400;
                    await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = "Request body rỗng" }),
                        "application/json", System.Text.Encoding.UTF8);
                    return;
                }

                // A body of the JSON literal null yields a null request and is caught by the check
                // below; malformed JSON throws and ends in the fatal catch with status 500.
                var request = JsonConvert.DeserializeObject<OrderRequest>(rawJson);

                // The null-conditional operators keep this logging from throwing before the null
                // check that follows.
                Console.WriteLine($"✓ Deserialized successfully");
                Console.WriteLine($"  - tableId: {request?.tableId}");
                Console.WriteLine($"  - items: {(request?.items == null ? "NULL" : request.items.Count.ToString())}");
                Console.WriteLine($"  - note: {request?.note ?? "(empty)"}");

                if (request == null)
                {
                    Console.WriteLine($"✗ ERROR: Deserialization returned null");
                    HttpContext.Response.StatusCode = 400;
                    await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = "JSON không đúng định dạng" }),
                        "application/json", System.Text.Encoding.UTF8);
                    return;
                }

                // Distinguishes a body with no items field, which deserialises to a null list,
                // from one with an empty array.
                if (request.items == null)
                {
                    Console.WriteLine($"✗ ERROR: Field 'items' is null");
                    HttpContext.Response.StatusCode = 400;
                    await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = "Thiếu trường 'items'" }),
                        "application/json", System.Text.Encoding.UTF8);
                    return;
                }

                if (request.items.Count == 0)
                {
                    Console.WriteLine($"✗ ERROR: items.Count = 0");
                    HttpContext.Response.StatusCode = 400;
                    await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = "Giỏ hàng trống (0 items)" }),
                        "application/json", System.Text.Encoding.UTF8);
                    return;
                }

                // Rejects the whole order if any entry is null or has quantity 0 or less; product
                // ids are only checked later, inside the database work.
                if (request.items.Any(i => i == null || i.quantity <= 0))
                {
                    Console.WriteLine($"✗ ERROR: item with invalid quantity");
                    HttpContext.Response.StatusCode = 400;
                    await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = "Số lượng không hợp lệ" }),
                        "application/json", System.Text.Encoding.UTF8);
                    return;
                }

                Console.WriteLine($"Processing {request.items.Count} items:");
                foreach (var item in request.items)
                {
                    Console.WriteLine($"  → Product ID: {item.productId}, Quantity: {item.quantity}");
                }

                // Both values are written inside the dispatcher closure and read after it to build
                // the reply.
                bool success = false;
                string message = "";

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        using (var db = new BilliardsDatabaseEntities())
                        {
                            // One timestamp from the shared clock service is used for every line,
                            // so all lines of a request share the same Created_Date.
                            DateTime localTime = Lorrovan.ViewModels.PreciseClockService.Instance.CurrentTime.DateTime;
                            int itemsProcessed = 0;

                            // List để collect orders cho notification
                            List<Ouput_Orders> savedOrders = new List<Ouput_Orders>();

                            // Phân loại items theo Active của sản phẩm
                            List<Ouput_Orders> barOrders = new List<Ouput_Orders>();

                            // Filled only by the default branch below, i.e. for products whose
                            // Active value is not 0, 1, 3, 4 or 5.
                            List<Ouput_Orders> bepbarOrders = new List<Ouput_Orders>();

                            List<Ouput_Orders> thungocOrders = new List<Ouput_Orders>();  // Active 0, 3

                            List<Ouput_Orders> clubOrders = new List<Ouput_Orders>();  // Active 5
                            List<Ouput_Orders> cashOrders = new List<Ouput_Orders>();  // Active 4

                            // Phân loại  items  theo người lập bill
                            List<Ouput_Orders> customerOrders = new List<Ouput_Orders>();

                            // Each item is looked up, priced, sorted into print groups and tracked
                            // for insert; nothing is written until SaveChanges after the loop.
                            foreach (var item in request.items)
                            {
                                var product = db.Product_Categorys.FirstOrDefault(p => p.Id == item.productId);
                                if (product == null)
                                {
                                    message = $"Sản phẩm ID {item.productId} không tồn tại";
                                    Console.WriteLine($"✗ {message}");
                                    // This return leaves only the closure: success stays false and
                                    // SaveChanges is never reached, so no line of this request is
                                    // stored, no stock changes, and the reply is 400 with this
                                    // message.
                                    return;
                                }

                                // A null price counts as 0; for example price 25000 and quantity 3
                                // give 75000, and the product is done in int arithmetic.
                                int lineTotal = (product.Price_Ouput ?? 0) * item.quantity;

                                Console.WriteLine($"✓ Creating order: {product.Vn_Product_Name} x{item.quantity} = {lineTotal:N0}đ");

                                Ouput_Orders oorder;
                                // A tableId of 0 or less stores a null table id; the Vietnamese
                                // name is preferred, and the line starts unpaid and without a game
                                // so GET /orders lists it.
                                var cOrder = new Ouput_Orders
                                {
                                    Id_Product = item.productId,
                                    Id_Table = request.tableId > 0 ? request.tableId : (int?)null,
                                    Product_Name = product.Vn_Product_Name ?? product.Kr_Product_Name,
                                    Price_Unit = product.Price_Ouput ?? 0,
                                    Product_Quantity = item.quantity,
                                    Product_Price = lineTotal,
                                    Created_Date = localTime,
                                    Paid_Date = null,
                                    Id_Game = null,
                                    Note = item.note,  // Ghi chú riêng từng món
                                    Active = 1,
                                    Status = 0
                                };
                                oorder = cOrder;

                                // Every line goes into savedOrders, which feeds only the
                                // notification summary.
                                savedOrders.Add(oorder);

                                // Active 0 and 3 go to thungocOrders, 1 to barOrders, 4 to
                                // cashOrders, 5 to clubOrders; each such line lands in exactly one
                                // of these groups.
                                if (product.Active == 0)
                                {
                                    thungocOrders.Add(oorder);
                                }
                                else if (product.Active == 1)
                                {
                                    barOrders.Add(oorder);
                                }
                                else if (product.Active == 3)
                                {
                                    thungocOrders.Add(oorder);  
                                }
                                else if (product.Active == 4)
                                {
                                    cashOrders.Add(oorder);  // print một tờ duy nhất về thu ngân, ko liên kết barOrder và kitchenOrder, Ko cho vào barOrder và kitchenOrder
                                }
                                else if (product.Active == 5)
                                {
                                    clubOrders.Add(oorder);  // Active 5: CLUB only (no kitchen/bar)
                                }
                                else
                                {
                                    // Default: tất cả
                                    thungocOrders.Add(oorder);
                                    barOrders.Add(oorder);
                                    bepbarOrders.Add(oorder);
                                    cashOrders.Add(oorder);
                                    clubOrders.Add(oorder);
                                }
                                // Làm xong mỗi item thì cho vào custommerOrder
                                customerOrders.Add(oorder);
                                // Adding only marks the line for insert on this context; it is
                                // written by the single SaveChanges below.
                                db.Ouput_Orders.Add(oorder);



                                // ✅ TRỪ STOCK: Giảm Quantity sau khi tạo order
                                if (product.Quantity.HasValue)
                                {
                                    // Products with a null Quantity are treated as untracked
                                    // stock; otherwise the ordered amount is subtracted with no
                                    // lower bound, e.g. 2 in stock and 5 ordered leaves -3.
                                    var stockBefore = product.Quantity.Value;
                                    product.Quantity -= item.quantity;
                                    Console.WriteLine($"  Stock updated: {stockBefore} → {product.Quantity}");
                                }

                                itemsProcessed++;
                            }

                            // One SaveChanges writes all new lines and stock changes together;
                            // everything after this point runs on already saved data, so a later
                            // exception still yields a 400 reply though the order exists.
                            db.SaveChanges();

                            ///  PRINT Ở TỤ ĐỘNG

                            // Update Table State để notify UI
                            HomePageMVVM2025.Instance.RefreshTableDatabase(request.tableId);

                            // tableName stays "Unknown" when the table row is missing, including
                            // for tableId 0 or less, and is null if the row's Vietnamese name is
                            // null.
                            var table = db.Tables.FirstOrDefault(t => t.Id == request.tableId);
                            string tableName = "Unknown";
                            if (table != null)
                            {
                                tableName = table.Vn_Table_Name;
                            }

                            success = true;
                            // itemsProcessed equals the number of request items here, since any
                            // missing product returns before saving.
                            message = $"Đặt món thành công! ({itemsProcessed} món)";
                            Console.WriteLine($"✓ {message}");

                            // ✅ GỬI NOTIFICATION - CustomerSelfOrder method
                            string orderDetails = string.Join(", ", savedOrders.Take(4).Select(o => $"{o.Product_Name} x{o.Product_Quantity}"))
                                + (savedOrders.Count > 4 ? $" và {savedOrders.Count - 4} món khác" : "");

                            // The summary lists at most four lines and counts the rest, e.g. six
                            // lines give the first four followed by " và 2 món khác"; the
                            // request-level note is passed along separately from the per-item
                            // notes.
                            NotificationEvents.CustomerSelfOrder(
                                request.tableId,
                                tableName,
                                itemsProcessed,
                                orderDetails,
                                request.note
                            );

                            //  Lấy thông tin phiếu
                            // ✅ ADD PRINTING AFTER SAVING
                            ObservableCollection<Fixed_Cost> costs = new ObservableCollection<Fixed_Cost>(db.Fixed_Cost);

                            // An empty printer name disables every ticket that needs that printer;
                            // copy counts default to 1.
                            string kitchenPrinter = "";
                            string barPrinter = "";
                            string cashierPrinter = "";
                            string clubPrinter = "";
                            int kitchenCopies = 1;
                            int barCopies = 1;
                            int cashierCopies = 1;
                            int clubCopies = 1;

                            if(costs.Count > 0)
                            {

                                foreach (var c in costs)
                                {
                                // Each Fixed_Cost row names one printer by its Reason_Price: 0
                                // kitchen, 1 club, 2 bar, any other value cashier; a later row
                                // with the same value overwrites an earlier one, and a null
                                // Copy_Number means one copy.
                                if (c.Reason_Price ==0) { kitchenPrinter = c.Reason_Name; kitchenCopies = c.Copy_Number ?? 1; }
                                else if (c.Reason_Price == 1) { clubPrinter = c.Reason_Name; clubCopies = c.Copy_Number ?? 1; }
                                else if (c.Reason_Price == 2) { barPrinter = c.Reason_Name;  barCopies = c.Copy_Number ?? 1; }

                                else { cashierPrinter = c.Reason_Name;  cashierCopies = c.Copy_Number ?? 1;}
                                }    

                            }


                            // IN CỦA CLB_ACTIVE = 5  (Active Nè
                            if (!string.IsNullOrEmpty(clubPrinter) && !string.IsNullOrEmpty(barPrinter))
                            {
                                // The Active 5 group is printed only when both the club and bar
                                // printers are configured; it goes first to the club printer and
                                // then once to the bar printer.
                                if (clubOrders.Count > 0)
                                {
                                    // PrintDocument sends the paginator straight to the queue
                                    // without showing the dialog, which is why each ticket builds
                                    // its own dialog bound to a named queue.
                                    var printDialog = new PrintDialog();
                                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), clubPrinter); //club
                                    FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, clubOrders, tableName, "BẾP / THU NGÂN");
                                    fd.Name = "FlowDoc";
                                    IDocumentPaginatorSource source = fd;
                                    for (int i = 0; i < kitchenCopies; i++)
                                    {
                                        printDialog.PrintDocument(source.DocumentPaginator, "");

                                    }
                                    // A second FlowDocument is built for the bar printer rather
                                    // than reusing the first one.
                                    var printDialog2 = new PrintDialog();
                                    printDialog2.PrintQueue = new PrintQueue(new PrintServer(), barPrinter); //Bar
                                    FlowDocument fd2 = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, clubOrders, tableName, "BẾP / THU NGÂN");
                                    fd2.Name = "FlowDoc";
                                    IDocumentPaginatorSource source2 = fd2;
                                    {
                                        printDialog2.PrintDocument(source2.DocumentPaginator, "");
                                    }
                                }
                            }




                            // IN CỦA BAR / THU NGÂN - mặc định (bepbarOrders)  : print tại máy chọn
                            if (!string.IsNullOrEmpty(kitchenPrinter) && !string.IsNullOrEmpty(barPrinter))
                            {
                                // This group exists only for products with an unlisted Active
                                // value and needs both the kitchen and bar printers set.
                                if (bepbarOrders.Count > 0)
                                {
                                    // Printed first at the kitchen printer, then at the bar
                                    // printer, each with a freshly built document.
                                    var printDialog = new PrintDialog();
                                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), kitchenPrinter);  //In tại bếp Bếp
                                    FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, bepbarOrders, tableName, "BAR / THU NGÂN");
                                    fd.Name = "FlowDoc";
                                    IDocumentPaginatorSource source = fd;
                                    for (int i = 0; i < kitchenCopies; i++)
                                    {
                                        printDialog.PrintDocument(source.DocumentPaginator, "");

                                    }
                                    var printDialog2 = new PrintDialog();
                                    printDialog2.PrintQueue = new PrintQueue(new PrintServer(), barPrinter);  //Bar
                                    FlowDocument fd2 = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, bepbarOrders, tableName, "BAR / THU NGÂN");
                                    fd2.Name = "FlowDoc";
                                    IDocumentPaginatorSource source2 = fd2;

                                    for (int i = 0; i < kitchenCopies; i++)
                                    {
                                        printDialog2.PrintDocument(source2.DocumentPaginator, "");
                                    }
                                }
                            }




                            //  IN BẾP - ACTIVE 1 (barOrders)  : print tại máy chọn

                            if (!string.IsNullOrEmpty(clubPrinter) )
                            {
                                // The Active 1 group needs only the club printer.
                                if (barOrders.Count > 0)
                                {
                                    var printDialog = new PrintDialog();
                                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), clubPrinter);
                                    FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, barOrders, tableName, "BẾP");
                                    fd.Name = "FlowDoc";
                                    IDocumentPaginatorSource source = fd;
                                    for (int i = 0; i < clubCopies; i++)
                                    {
                                        printDialog.PrintDocument(source.DocumentPaginator, "");

                                    }
                                }
                            }

                            //  IN BẾP - ACTIVE 0, ACTIVE 3 (thungocOrders)  : print tại máy chọn
                            if (!string.IsNullOrEmpty(kitchenPrinter))   //Kitchen
                            {
                                // The Active 0 and 3 group needs only the kitchen printer.
                                if (thungocOrders.Count > 0)
                                {
                                    var printDialog = new PrintDialog();
                                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), kitchenPrinter);
                                    FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, thungocOrders, tableName, "BẾP");
                                    fd.Name = "FlowDoc";
                                    IDocumentPaginatorSource source = fd;
                                    for (int i = 0; i < clubCopies; i++)
                                    {
                                        printDialog.PrintDocument(source.DocumentPaginator, "");

                                    }
                                }
                            }

                            // INT Tò DUY NHẤT CHO THU NGÂN:  Active = 4

                            if (!string.IsNullOrEmpty(barPrinter) && cashOrders.Count != 0)
                            {
                                {

                                    // The Active 4 group is printed on the printer configured with
                                    // Reason_Price 2 and needs no other printer.
                                    var printDialog = new PrintDialog();
                                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), barPrinter);  //In tại máy thu ngân
                                    FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, cashOrders, tableName, "THU NGÂN");
                                    fd.Name = "FlowDoc";
                                    IDocumentPaginatorSource source = fd;
                                    for (int i = 0; i < clubCopies; i++)
                                    {
                                        printDialog.PrintDocument(source.DocumentPaginator, "");
                                    }
                                }
                            }


                            // SAU CÙNG LÀ PHIẾU MỚI NHẤT DÀNH CHO CLUBINFO

                            // In tờ khách tự order ra máy khách  (Chỉ vô nếu danh sách custommer order có items)
                            if (!string.IsNullOrEmpty(barPrinter) && string.IsNullOrEmpty(clubPrinter) && kitchenPrinter != "")
                            {
                                
                            {
                                // A ticket listing every line of the request goes to the bar
                                // printer only when a bar printer is set, no club printer is set,
                                // and the kitchen name differs from the empty string.
                                var printDialog = new PrintDialog();
                                printDialog.PrintQueue = new PrintQueue(new PrintServer(), barPrinter);
                                FlowDocument fd = SocketManager.Instance.CreateFlowDocument("Khách Tự Order", request.tableId, customerOrders, tableName, "CLB");
                                fd.Name = "FlowDoc";
                                IDocumentPaginatorSource source = fd;
                                for (int i = 0; i < barCopies; i++)
                                {
                                    printDialog.PrintDocument(source.DocumentPaginator, "");

                                }
                                }
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception in the closure, whether from the database, the UI refresh,
                        // the notification or a print queue, ends here; success stays false and
                        // the message is sent back to the client.
                        message = $"Lỗi database: {ex.Message}";
                        Console.WriteLine($"✗ EXCEPTION: {ex.Message}");
                        Console.WriteLine(ex.StackTrace);
                    }
                });

                // A failed closure answers 400 even for server-side errors such as a database
                // failure, because only the success flag is consulted.
                HttpContext.Response.StatusCode = success ? 200 : 400;

                // The anonymous object serialises with the lowercase property names success and
                // message.
                var responseJson = JsonConvert.SerializeObject(new { success, message });
                Console.WriteLine($"Response: {responseJson}");
                Console.WriteLine($"==========================================\n");

                await HttpContext.SendStringAsync(responseJson,
                    "application/json", System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Reached by failures outside the dispatcher closure, such as reading the body,
                // malformed JSON or sending the reply.
                Console.WriteLine($"==========================================");
                Console.WriteLine($"✗ FATAL ERROR in POST /order");
                Console.WriteLine($"Exception: {ex.Message}");
                Console.WriteLine($"Raw JSON received: {rawJson}");
                Console.WriteLine($"{ex.StackTrace}");
                Console.WriteLine($"==========================================\n");

                // Answers 500 with the exception text; if the reply had already started, sending
                // this second body can itself throw.
                HttpContext.Response.StatusCode = 500;
                await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { success = false, message = $"Lỗi server: {ex.Message}" }),
                    "application/json", System.Text.Encoding.UTF8);
            }
        }
    }
}
