/*
 * Builds report totals from the billiards database over a date range. The static ingredient
 * builder uses the context passed in to read ingredients, units, input orders, output orders and
 * product recipes. It returns one row per ingredient with the amount received, the amount used
 * through recipes, and the difference between them. The instance methods each open their own
 * context and sum one column over the range; several also write that sum into a shared view-model
 * property, and the table-money method fills two report lists instead. The ingredient builder
 * treats its end date as exclusive, while the other methods include both ends.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        // ==========================================================
        // BuildIngredientRowsForApp
        //   • Nhập trong kỳ <- Input_Orders.
        //   • Xuất trong kỳ <- Output_Orders + ProductIngredient.
        //   • Outer join từ Ingredient để giữ cả NL "tồn âm" (có xuất
        //     nhưng Input=0 trong kỳ).
        // ==========================================================
        private static List<Cus_Check_List_Orders_App> BuildIngredientRowsForApp(
            BilliardsDatabaseEntities db,
            DateTime startDate,
            DateTime endDate)
        {
            // Every ingredient is loaded read-only, because each one gets a row even without
            // movement in the period; with no ingredients the method returns an empty list at
            // once.
            List<Ingredient> allIngredients = db.Ingredients.AsNoTracking().ToList();
            if (allIngredients.Count == 0)
                return new List<Cus_Check_List_Orders_App>();

            // Map tên đơn vị → Id_Unit_Product
            var unitNameToId = new Dictionary<string, int>();
            // When several units share a name, the first one read keeps the mapping and later ones
            // are ignored; units with empty names are skipped.
            foreach (var u in db.Unit_Product.AsNoTracking().ToList())
                if (!string.IsNullOrEmpty(u.Unit_Name) && !unitNameToId.ContainsKey(u.Unit_Name))
                    unitNameToId[u.Unit_Name] = u.Id;

            // Keyed by ingredient Id so input rows that point to an ingredient not in the table
            // are skipped below.
            var stockById = allIngredients.ToDictionary(i => i.Id);

            // ---------- Input trong kỳ ----------
            var inputStats = new Dictionary<int, double>();
            // The range is half-open, from startDate up to but not including endDate, so
            // back-to-back periods never count the same order twice.
            var inputOlder = db.Input_Orders.AsNoTracking()
                .Where(i => i.Created_Date >= startDate && i.Created_Date < endDate
                         && i.Id_Ingredients != null)
                .ToList();
            foreach (var i in inputOlder)
            {
                if (i.Id_Ingredients == null) continue;
                int idNgl = i.Id_Ingredients.Value;
                if (!stockById.TryGetValue(idNgl, out var ngl)) continue;

                // A quantity entered in the ingredient's own unit is multiplied by
                // Quantity_Charge, with 1 as the default; for example, 2 of that unit with a
                // charge of 24 counts as 48. Any other or unknown unit name is added as it is.
                double qty = i.Product_Quantity ?? 0;
                if (!string.IsNullOrEmpty(i.Unit_Product) &&
                    unitNameToId.TryGetValue(i.Unit_Product, out int inputUnitId) &&
                    inputUnitId == ngl.Id_Unit_Ingredient)
                {
                    qty *= (double)(ngl.Quantity_Charge ?? 1);
                }
                inputStats[idNgl] = (inputStats.TryGetValue(idNgl, out double c) ? c : 0) + qty;
            }

            // ---------- Output trong kỳ: Output_Orders + ProductIngredient ----------
            bool allowMinus = ConfigManager.LoadConfig().allowMinusProduct;

            // The allowMinusProduct setting decides whether unpaid output rows count; when it is
            // false, only rows with a Paid_Date are kept.
            var outputRows = db.Ouput_Orders.AsNoTracking()
                .Where(o => o.Created_Date >= startDate && o.Created_Date < endDate
                         && o.Id_Product != null);
            if (!allowMinus) outputRows = outputRows.Where(o => o.Paid_Date != null);

            // The database groups sold quantities by product, and the ?? 0 turns a null sum into
            // zero, so every product id maps to a number.
            var soldById = outputRows
                .GroupBy(o => o.Id_Product.Value)
                .Select(g => new { ProductId = g.Key, Total = g.Sum(x => x.Product_Quantity) ?? 0 })
                .ToDictionary(x => x.ProductId, x => x.Total);

            var outputStats = new Dictionary<int, double>();
            // The recipe query is skipped when nothing was sold, leaving every ingredient's output
            // at zero.
            if (soldById.Count > 0)
            {
                var soldIds = soldById.Keys.ToList();
                // Only recipe lines for sold products are fetched, so each pi.Id_Product below is
                // sure to be a key in soldById.
                var pis = db.ProductIngredients.AsNoTracking()
                    .Where(pi => soldIds.Contains(pi.Id_Product))
                    .ToList();

                foreach (var pi in pis)
                {
                    if (pi.Id_Ingredient == null) continue;
                    int idNgl = pi.Id_Ingredient.Value;
                    // Usage is the recipe amount per product times the number sold; for example,
                    // 0.2 per drink with 15 drinks sold gives 3. One ingredient used by several
                    // products adds up across all of them.
                    double need = pi.Use_Quantity * soldById[pi.Id_Product];
                    outputStats[idNgl] = (outputStats.TryGetValue(idNgl, out double c) ? c : 0) + need;
                }
            }

            // ---------- Build rows (outer join theo Ingredient) ----------
            var result = allIngredients
                .Select(ngl =>
                {
                    double inputD  = inputStats.TryGetValue(ngl.Id, out double i)  ? i : 0;
                    double outputD = outputStats.TryGetValue(ngl.Id, out double o) ? o : 0;
                    // The balance is input minus output and may be negative; for example, 0
                    // received and 3 used gives -3, which is why the join starts from Ingredient.
                    double opening = inputD - outputD;

                    // The display name shows the balance rounded to 3 places, then the raw input
                    // and output, as in "Name (-3)[ 0-3 ]". Rows are sorted by output, largest
                    // first, and Stt is their zero-based position in that order.
                    return new Cus_Check_List_Orders_App
                    {
                        Ingredient_Name = ngl.Name_Ingredient
                                      + " (" + Math.Round(opening, 3)
                                      + ")[ " + inputD + "-" + outputD + " ]",
                        Sum_Input_D  = inputD,
                        Sum_Ouput_D  = outputD,
                        Warehouse    = opening,
                        Id           = ngl.Id,
                        Id_Export    = ngl.Id,
                        import_from  = ngl.IsRecipe == true ? "recipe" : null
                    };
                })
                .OrderByDescending(r => r.Sum_Ouput_D)
                .ToList();

            // Stt là số thứ tự trong danh sách trả về
            for (int i = 0; i < result.Count; i++) result[i].Stt = i;
            return result;
        }

        // Tổng sản phẩm xuất
        public int? Sum_Product_Ouput(DateTime startDate, DateTime endDate, int productId)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // Starts at 0 so that a failed query returns 0 after the error is logged.
                int? total = 0;
                try
                {
                    // Both ends of the range are included, and only this product's output rows are
                    // summed.
                    total = context.Ouput_Orders.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate && c.Id_Product == productId).Sum(x => x.Product_Quantity);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Sum_Product_Ouput] Error: " + e.Message);
                }

                return total;
            }
        } // end func

        // Tổng sản phẩm nhập
        public int? Sum_Product_Input(DateTime startDate, DateTime endDate, int productId)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                int? total = 0;
                try
                {
                    // Mirrors the output sum but reads Input_Orders, again with both ends of the
                    // range included.
                    total = context.Input_Orders.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate && c.Id_Product == productId).Sum(x => x.Product_Quantity);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Sum_Product_Input] Error: " + e.Message);
                }
                    
                return total;
            }
        } // end func

        // Tổng đơn nhập hàng vào kho
        private int Get_Total_Input_Orders_By_Date(DateTime startDate,DateTime endDate)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // The query runs outside the try, so only the conversion is guarded. A conversion
                // that throws, for example on a total too large for int, leaves
                // Total_Input_Product_Money at 0.
                var list = context.Input_Orders.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate ).Sum(c => c.Price_Order);
                try
                {
                    Total_Input_Product_Money = Convert.ToInt32(list);
                }
                catch (Exception)
                {
                    Total_Input_Product_Money = 0;

                }
                return Total_Input_Product_Money;
            }
        }

        // Tổng tiền bàn
        public void Get_Total_Game_Money_By_Time(DateTime startDate, DateTime endDate)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // Both report lists are cleared first so that repeated calls replace the data
                // instead of adding to it.
                _List_Report_Money.Clear();
                _List_Report_Money_Hours.Clear();
                // Games are selected by Paid_Date, so only paid games within the inclusive range
                // count.
                var list = context.Game_Orders.Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate);
                // Make sum money by day
                var ListData = list.Select(g => new { g.Paid_Date, g.Price_Game }).ToList();
                // Each day gets a total and an hourly breakdown; for example, games paid at 14:10
                // and 14:50 on 3 March fall under the label "3 / 3" and hour 14. The label has no
                // year, so days are ordered by the real date.
                var result = ListData.GroupBy(i => i.Paid_Date.Value.Date)
                                    .Select(i => new
                                    {
                                        DateReport = i.Key,
                                        Date = i.Key.Day + " / " + i.Key.Month,
                                        TotalMoneyDay = i.Sum(b => b.Price_Game),
                                        Times = i.GroupBy(s => s.Paid_Date.Value.TimeOfDay.Hours)
                                               .Select(s => new { Time = s.Key, TotalMoney = s.Sum(ss => ss.Price_Game) })
                                               .OrderBy(x => x.Time)
                                               .ToList()
                                    }).OrderBy(x => x.DateReport).ToList() // orderby cho cái totalprice cho biểu đồ đúng thứ tự
                                    ;
                foreach (var d in result)
                {
                    Report_Money _Report_Money = new Report_Money();
                    _Report_Money.Date_Report = d.Date.ToString();
                    _Report_Money.Date_Money = Convert.ToInt32(d.TotalMoneyDay);
                    foreach (var time in d.Times)
                    {
                        // The hourly list is keyed only by the hour text, so hour 14 from every
                        // day in the range adds into one entry.
                        var detailHours = _List_Report_Money_Hours.Find(o => o.Date_Report == time.Time.ToString());
                        if (detailHours != null)
                        {
                            detailHours.Date_Money += Convert.ToInt32(time.TotalMoney);
                        }
                        else
                        {
                            _List_Report_Money_Hours.Add(new Report_Money { Date_Report = time.Time.ToString(), Date_Money = Convert.ToInt32(time.TotalMoney) });
                        }
                    }
                    _List_Report_Money.Add(_Report_Money);
                }
                // Hours are sorted by their numeric value, so 9 comes before 10, which plain
                // string order would reverse.
                _List_Report_Money_Hours = _List_Report_Money_Hours.OrderBy(o => Convert.ToInt32(o.Date_Report)).ToList();
            }
        }

        // Tông số phút chơi
        public int Get_Total_Count_Minutes_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // Count_Minutes is summed over every game paid in the range, and the result is
                // also stored in Total_Count_Minutes.
                var list = context.Game_Orders.Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate).Sum(c => c.Count_Minutes);
                try
                {
                    Total_Count_Minutes = Convert.ToInt32(list);
                }
                catch (Exception)
                {
                    Total_Count_Minutes = 0;

                }
                return Total_Count_Minutes;
            }
        }

        // Tổng tiền nước
        public long Get_Total_Product_Money_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // Product_Price is summed over paid output rows in the inclusive range. The total
                // goes through Convert.ToInt32 into Total_Product_Money before it is returned as a
                // long.
                var list = context.Ouput_Orders.Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate).Sum(c => c.Product_Price);
                try
                {
                    Total_Product_Money = Convert.ToInt32(list);
                }
                catch (Exception)
                {
                    Total_Product_Money = 0;

                }
                return Total_Product_Money;
            }
        }

        // Tổng số giờ được khuyến mãi
        public int Get_Total_Discount_Game_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            using (BilliardsDatabaseEntities context = new BilliardsDatabaseEntities())
            {
                // An idTable of 0 sums discounts across all tables; any other value limits the sum
                // to that table's Accumulates rows.
                if (idTable == 0)
                {
                    var list = context.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate).Sum(c => c.Discount);
                    try
                    {
                        Total_Discount_Games = Convert.ToInt32(list);
                    }
                    catch (Exception)
                    {
                        Total_Discount_Games = 0;
                    }

                }
                else
                {
                    var list = context.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate && c.Id_Table == idTable).Sum(c => c.Discount);
                    try
                    {
                        Total_Discount_Games = Convert.ToInt32(list);
                    }
                    catch (Exception)
                    {
                        Total_Discount_Games = 0;
                    }
                }
                return Total_Discount_Games;
            }
        }
    }
}
