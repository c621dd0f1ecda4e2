/*
 * Reads the billiard tables, their active game orders and their unpaid product orders from one
 * database context. It packs them into a TableDataBundle, with game and product orders grouped by
 * table id. The three loads run in order, and each has its own error handling, so a failure in one
 * leaves that part empty while the others still return data. When materializing entities throws
 * InvalidCastException, the game and product loads each retry once with an explicit
 * column-by-column projection. The method also reassigns the List_Table property, and the returned
 * bundle holds that same collection instance.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Windows;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        /// <summary>
        /// Runs synchronously and returns the bundle directly. The only exceptions that escape the
        /// per-phase handlers are those raised outside them, such as creating the context, and the
        /// outer catch turns these into an empty bundle.
        /// </summary>
        private TableDataBundle LoadAllTableDataAsync()
        {
            try
            {
                // All queries below are run with ToList inside this using block, so their rows are
                // read before the context is disposed on return.
                using (var dataContext = new BilliardsDatabaseEntities())
                {
                    // ✅ PHASE 1: Load Tables
                    List_Table = new ObservableCollection<Models.Table>();
                    try
                    {
                        // Only SqlCeException is caught here. Any other error reaches the outer
                        // catch and the whole method returns an empty bundle, while List_Table
                        // keeps the empty collection assigned just above.
                        var tablesFromDb = dataContext.Tables.ToList();
                        List_Table = new ObservableCollection<Models.Table>(tablesFromDb);
                    }
                    catch (SqlCeException sqlEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ SQL CE Error loading Tables: {sqlEx.Message}");
                        List_Table = new ObservableCollection<Models.Table>();
                    }

                    // ✅ PHASE 2: Load Active Game_Orders
                    var gameOrdersByTable = new Dictionary<int?, List<Game_Orders>>();
                    try
                    {
                        // The filter keeps games still running (no End_Time) or finished but
                        // unpaid. Sorting then puts running games first and finished ones by
                        // End_Time newest first. For example, A (running), B (ended 10:00) and C
                        // (ended 11:00) come out as A, C, B. GroupBy keeps this order inside each
                        // table's list.
                        var allOrders = dataContext.Game_Orders
                            .Where(c => c.End_Time == null || c.Paid_Date == null)
                            .AsEnumerable()  // LINQ-to-Objects từ đây
                            .OrderBy(c => c.End_Time == null ? 0 : 1)
                            .ThenByDescending(c => c.End_Time)
                            .ToList();

                        // Id_Table is nullable, so orders with no table are dropped here before
                        // grouping, as the fallback path also filters them out.
                        gameOrdersByTable = allOrders
                            .Where(g => g.Id_Table != null)
                            .GroupBy(g => g.Id_Table)
                            .ToDictionary(g => g.Key, g => g.ToList());
                    }
                    catch (InvalidCastException)
                    {
                        // ✅ FALLBACK: Select từng field tường minh để tránh EntityCommand issues
                        try
                        {
                            // In this path only the Id_Table check runs in the query. The
                            // End_Time/Paid_Date filter and the sort are applied in memory after
                            // the projection, with the same result as the main path.
                            var query = dataContext.Game_Orders.Where(c => c.Id_Table != null);
                            // Projecting to an anonymous type reads the columns as plain values
                            // instead of materializing Game_Orders entities, which is the step
                            // that raised the InvalidCastException.
                            var results = query
                                .Select(c => new
                                {
                                    Id = c.Id,
                                    Id_Table = c.Id_Table,
                                    Start_Time = c.Start_Time,
                                    End_Time = c.End_Time,
                                    Paid_Date = c.Paid_Date,
                                    Count_Minutes = c.Count_Minutes,
                                    Price_Game = c.Price_Game,
                                    Price_Unit = c.Price_Unit,
                                    Id_Staff = c.Id_Staff,
                                    Id_Event = c.Id_Event,
                                    IsFree = c.IsFree,
                                    Created_Date = c.Created_Date,
                                    Id_Table_Transform = c.Id_Table_Transform
                                })
                                .AsEnumerable()
                                .Where(c => c.End_Time == null || c.Paid_Date == null)
                                .OrderBy(c => c.End_Time == null ? 0 : 1)
                                .ThenByDescending(c => c.End_Time)
                                .ToList();

                            // Chuyển thành Game_Orders
                            var convertedOrders = new List<Game_Orders>();
                            // Rebuilds detached Game_Orders objects from the projected rows. The
                            // returned orders are therefore not entities loaded through the
                            // context, unlike in the main path.
                            foreach (var r in results)
                            {
                                try
                                {
                                    // If a property assignment throws, only that row is logged and
                                    // skipped, so one bad row does not empty the whole dictionary.
                                    var order = new Game_Orders
                                    {
                                        Id = r.Id,
                                        Id_Table = r.Id_Table,
                                        Start_Time = r.Start_Time,
                                        End_Time = r.End_Time,
                                        Paid_Date = r.Paid_Date,
                                        Count_Minutes = r.Count_Minutes,
                                        Price_Game = r.Price_Game,
                                        Price_Unit = r.Price_Unit,
                                        Id_Staff = r.Id_Staff,
                                        Id_Event = r.Id_Event,
                                        IsFree = r.IsFree,
                                        Created_Date = r.Created_Date,
                                        Id_Table_Transform = r.Id_Table_Transform
                                    };
                                    convertedOrders.Add(order);
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"  ⚠️ Skip Game_Order #{r.Id}: {ex.Message}");
                                    continue;
                                }
                            }

                            // No null filter is needed before ToDictionary because the query
                            // already excluded rows without Id_Table. A table with no active games
                            // gets no key, so callers must handle a missing entry.
                            gameOrdersByTable = convertedOrders
                                .GroupBy(g => g.Id_Table)
                                .ToDictionary(g => g.Key, g => g.ToList());
                        }
                        catch (Exception fallbackEx)
                        {
                            // If the fallback also fails, games are reported as empty, but tables
                            // and product orders still load.
                            System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ Fallback failed: {fallbackEx.Message}");
                            gameOrdersByTable = new Dictionary<int?, List<Game_Orders>>();
                        }
                    }
                    catch (System.Exception genEx)
                    {
                        // Catches every other failure of the main query, grouping included,
                        // because the more specific InvalidCastException handler is matched first.
                        System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ Error loading Game_Orders: {genEx.Message}");
                        gameOrdersByTable = new Dictionary<int?, List<Game_Orders>>();
                    }

                    // ✅ PHASE 3: Load Active Output_Orders (Products)
                    var outputOrdersByTable = new Dictionary<int?, List<Ouput_Orders>>();
                    try
                    {
                        // All three filters run in the query: a table is set, the order is unpaid,
                        // and the quantity is nonzero. Results are ordered by Created_Date newest
                        // first, and each table's list keeps that order.
                        var allOutputOrders = dataContext.Ouput_Orders
                            .Where(c => c.Id_Table != null && c.Paid_Date == null && c.Product_Quantity != 0)
                            .AsEnumerable()  // LINQ-to-Objects từ đây
                            .OrderByDescending(c => c.Created_Date)
                            .ToList();

                        // Null keys cannot occur here because Id_Table != null is part of the
                        // query filter.
                        outputOrdersByTable = allOutputOrders
                            .GroupBy(o => o.Id_Table)
                            .ToDictionary(g => g.Key, g => g.ToList());
                    }
                    catch (InvalidCastException castEx)
                    {
                        // Unlike the game-order path, this handler logs the cast error before
                        // retrying.
                        System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ InvalidCast in Ouput_Orders: {castEx.Message}");
                        
                        // ✅ FALLBACK: Select từng field tường minh
                        try
                        {
                            // Same three filters as the main query, all still applied in the
                            // query. Only materialization changes in this path.
                            var query = dataContext.Ouput_Orders.Where(c => c.Id_Table != null && c.Paid_Date == null && c.Product_Quantity != 0);
                            var results = query
                                .Select(c => new
                                {
                                    Id = c.Id,
                                    Id_Table = c.Id_Table,
                                    Id_Product = c.Id_Product,
                                    Id_Game = c.Id_Game,
                                    Product_Name = c.Product_Name,
                                    Product_Quantity = c.Product_Quantity,
                                    Product_Price = c.Product_Price,
                                    Price_Unit = c.Price_Unit,
                                    Status = c.Status,
                                    Id_Staff = c.Id_Staff,
                                    Paid_Date = c.Paid_Date,
                                    Created_Date = c.Created_Date,
                                    Id_Customer = c.Id_Customer,
                                    Id_Table_Transform = c.Id_Table_Transform
                                })
                                .AsEnumerable()
                                .OrderByDescending(c => c.Created_Date)
                                .ToList();

                            // Chuyển thành Ouput_Orders
                            var convertedOrders = new List<Ouput_Orders>();
                            // Rows that throw while being copied into Ouput_Orders are logged and
                            // skipped one by one, as in the game-order fallback.
                            foreach (var r in results)
                            {
                                try
                                {
                                    var order = new Ouput_Orders
                                    {
                                        Id = r.Id,
                                        Id_Table = r.Id_Table,
                                        Id_Product = r.Id_Product,
                                        Id_Game = r.Id_Game,
                                        Product_Name = r.Product_Name,
                                        Product_Quantity = r.Product_Quantity,
                                        Product_Price = r.Product_Price,
                                        Price_Unit = r.Price_Unit,
                                        Status = r.Status,
                                        Id_Staff = r.Id_Staff,
                                        Paid_Date = r.Paid_Date,
                                        Created_Date = r.Created_Date,
                                        Id_Customer = r.Id_Customer,
                                        Id_Table_Transform = r.Id_Table_Transform
                                    };
                                    convertedOrders.Add(order);
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"  ⚠️ Skip Ouput_Order #{r.Id}: {ex.Message}");
                                    continue;
                                }
                            }

                            // Grouping is the same as in the main path, so callers receive the
                            // same dictionary shape whichever path succeeded.
                            outputOrdersByTable = convertedOrders
                                .GroupBy(o => o.Id_Table)
                                .ToDictionary(g => g.Key, g => g.ToList());
                        }
                        catch (Exception fallbackEx)
                        {
                            // A failed fallback leaves product orders empty without affecting
                            // tables or games.
                            System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ Fallback failed: {fallbackEx.Message}");
                            outputOrdersByTable = new Dictionary<int?, List<Ouput_Orders>>();
                        }
                    }
                    catch (Exception genEx)
                    {
                        // Handles any non-cast failure of the main product query.
                        System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ Error loading Ouput_Orders: {genEx.Message}");
                        outputOrdersByTable = new Dictionary<int?, List<Ouput_Orders>>();
                    }

                    // This line is reached even when some phases fell back to empty collections,
                    // since each phase handles its own errors.
                    System.Diagnostics.Debug.WriteLine("[LoadAllTableData] ✅ Hoàn thành load");

                    // List_Table_Database is the same instance now held by the List_Table
                    // property, so changes through either one are visible in the other.
                    return new TableDataBundle
                    {
                        List_Table_Database = List_Table,
                        GameOrdersByTable = gameOrdersByTable,
                        OutputOrdersByTable = outputOrdersByTable
                    };
                }
            }
            catch (Exception ex)
            {
                // Unlike the phase handlers, this path also logs the stack trace, because the
                // failure happened outside any phase.
                System.Diagnostics.Debug.WriteLine($"[LoadAllTableData] ❌ FATAL ERROR: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                
                // ✅ Return empty bundle instead of crashing
                return new TableDataBundle
                {
                    List_Table_Database = new ObservableCollection<Models.Table>(),
                    GameOrdersByTable = new Dictionary<int?, List<Game_Orders>>(),
                    OutputOrdersByTable = new Dictionary<int?, List<Ouput_Orders>>()
                };
            }
        }
    }
}
