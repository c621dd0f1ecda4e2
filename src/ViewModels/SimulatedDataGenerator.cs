/*
 * Fills the database with fake paid bills, marked by Customer_Phone = TEST, and removes them
 * again. Generate walks day by day. For each bill it saves a game row and a product row to get
 * their ids, then a bill row that records them in Id_Game as "gameId/productId:total" and in
 * Id_Product. DeleteAll parses those strings back to find which game and product rows to delete
 * along with the bills. Each month gets a random revenue cap, drawn when its first day is reached,
 * and no more bills are made for that month once its sum reaches the cap.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Dữ liệu giả lập cho DB test: hóa đơn (Accumulates, Customer_Phone = TEST) cùng Game_Orders /
    /// Ouput_Orders đi kèm, và xóa lại toàn bộ chúng.
    /// </summary>
    public static class SimulatedDataGenerator
    {
        /// <summary>
        /// Also used as the product name of the generated product rows. DeleteAll matches only on
        /// the bill's Customer_Phone.
        /// </summary>
        public const string TestPhone = "TEST";

        /// <summary>
        /// Each day from..to gets between minDaily and maxDaily paid bills; a bill's game share is
        /// gamePercentMin..gamePercentMax of its total, and each month stops once its revenue
        /// reaches a cap drawn between monthCapMin and monthCapMax.
        /// </summary>
        public static string Generate(DateTime from, DateTime to, int minDaily, int maxDaily, long monthCapMin, long monthCapMax,
            int gamePercentMin, int gamePercentMax, Action<string> progress)
        {
            var rnd = new Random();
            int bills = 0;
            // Both dictionaries are keyed by year * 100 + month, so March 2024 is 202403.
            var caps = new Dictionary<int, long>();
            var sums = new Dictionary<int, long>();
            using (var db = new BilliardsDatabaseEntities())
            {
                var tableIds = db.Tables.Select(c => c.Id).ToList();
                // Both ends are cut to whole days and included. If from is after to, nothing is
                // created.
                for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
                {
                    int month = day.Year * 100 + day.Month;
                    if (!caps.ContainsKey(month))
                    {
                        // The cap is monthCapMin plus a random share of the span. Math.Max makes
                        // the cap exactly monthCapMin when monthCapMax is lower.
                        caps[month] = monthCapMin + (long)(rnd.NextDouble() * Math.Max(0, monthCapMax - monthCapMin));
                        sums[month] = 0;
                    }
                    // Random.Next excludes its upper bound, hence the +1. Math.Max keeps the
                    // bounds ordered, so a maxDaily below minDaily yields exactly minDaily.
                    int count = rnd.Next(minDaily, Math.Max(minDaily, maxDaily) + 1);
                    // The cap is checked before each bill, so a month can overshoot it by one
                    // bill, at most 500,000.
                    for (int i = 0; i < count && sums[month] < caps[month]; i++)
                    {
                        // Gives 50,000 to 500,000 in steps of 1,000.
                        int total = rnd.Next(50, 501) * 1000;
                        // For example, total 200,000 at 30 percent gives game 60,000 and product
                        // 140,000.
                        int game = total * rnd.Next(gamePercentMin, Math.Max(gamePercentMin, gamePercentMax) + 1) / 100;
                        int product = total - game;
                        // Picks a random existing table. With no tables, the id stays null.
                        int? idTable = tableIds.Count > 0 ? tableIds[rnd.Next(tableIds.Count)] : (int?)null;
                        // Start falls between 08:00 and 21:59 of the day. With up to 180 minutes
                        // of play, the end can pass midnight.
                        DateTime start = day.AddHours(rnd.Next(8, 22)).AddMinutes(rnd.Next(60));
                        int minutes = rnd.Next(30, 181);
                        DateTime end = start.AddMinutes(minutes);

                        // Price_Unit is the hourly rate, e.g. 60,000 over 90 minutes gives 40,000.
                        var go = new Game_Orders
                        {
                            Id_Table = idTable, Start_Time = start, End_Time = end, Count_Minutes = minutes,
                            Price_Unit = game * 60 / minutes, Price_Game = game, Paid_Date = end, Created_Date = start, Type_Paid = 0
                        };
                        var po = new Ouput_Orders
                        {
                            Id_Table = idTable, Product_Name = TestPhone, Price_Unit = product, Product_Quantity = 1,
                            Product_Price = product, Paid_Date = end, Created_Date = start, Type_Paid = 0
                        };
                        db.Game_Orders.Add(go);
                        db.Ouput_Orders.Add(po);
                        // This save assigns the database ids that the bill's Id_Game and
                        // Id_Product strings are built from.
                        db.SaveChanges();
                        db.Accumulates.Add(new Accumulate
                        {
                            A_Start = 0, A_Minus = 0, A_Plus = 0, A_Current = 0,
                            Id_Table = idTable,
                            Id_Game = $"{go.Id}/{po.Id}:{total}",
                            Id_Product = po.Id.ToString(),
                            Customer_Phone = TestPhone,
                            Play_Date = start, Play_Paid = end,
                            Discount = 0, Discount_Product = 0,
                            Total_Price = total, Total_Game = game, Total_Product = product,
                            Up_Price_Game = 0, Up_Price_Product = 0, Taxt_Game = 0, Taxt_Product = 0,
                            Created_Date = end
                        });
                        db.SaveChanges();
                        // Both rows are tied to the game row's own id, which needs a third save.
                        go.Id_Game = go.Id;
                        po.Id_Game = go.Id;
                        db.SaveChanges();
                        sums[month] += total;
                        bills++;
                    }
                    // Reported once per day, with the running count of bills since the start.
                    progress?.Invoke("Đang tạo " + day.ToString("dd/MM/yyyy") + ": " + bills + " hóa đơn");
                }
            }
            return "Đã tạo " + bills + " hóa đơn giả lập.";
        }

        /// <summary>
        /// Removes every TEST bill with the game and product rows listed in its Id_Game
        /// ("games/products:total") and Id_Product.
        /// </summary>
        public static string DeleteAll()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var bills = db.Accumulates.Where(c => c.Customer_Phone == TestPhone).ToList();
                var gameIds = new List<int>();
                var productIds = new List<int>();
                foreach (var a in bills)
                {
                    // For example, "12/34:200000" loses everything after the last colon, leaving
                    // "12/34". Game id 12 comes from the first part and product id 34 from the
                    // second, and Id_Product adds 34 again. The duplicate does no harm to
                    // Contains. A null Id_Game gives no ids.
                    string ids = a.Id_Game ?? "";
                    int colon = ids.LastIndexOf(':');
                    if (colon >= 0) ids = ids.Substring(0, colon);
                    string[] parts = ids.Split('/');
                    gameIds.AddRange(ParseIds(parts[0]));
                    if (parts.Length > 1) productIds.AddRange(ParseIds(parts[1]));
                    productIds.AddRange(ParseIds(a.Id_Product));
                }
                db.Game_Orders.RemoveRange(db.Game_Orders.Where(c => gameIds.Contains(c.Id)));
                db.Ouput_Orders.RemoveRange(db.Ouput_Orders.Where(c => productIds.Contains(c.Id)));
                db.Accumulates.RemoveRange(bills);
                // The rows from all three tables are removed in a single SaveChanges.
                db.SaveChanges();
                return "Đã xóa " + bills.Count + " hóa đơn giả lập.";
            }
        }

        /// <summary>
        /// Splits on commas and skips any piece that is not an integer. A null string yields
        /// nothing.
        /// </summary>
        private static IEnumerable<int> ParseIds(string s)
        {
            foreach (var p in (s ?? "").Split(','))
                if (int.TryParse(p.Trim(), out int id)) yield return id;
        }
    }
}
