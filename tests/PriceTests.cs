/*
 * Checks game pricing with per-table price bands. Three tests call PriceCalculator directly with
 * an in-memory band list. Two seed a game (one also a band) in the database and compare the stop
 * price from GamePriceCalculatorWithTransferHistory with the card price HomePageMVVM2025 computes,
 * which CardPrice reaches by reflection. One prices a game moved between two tables at different
 * rates. The database tests use a random table id from 100000 to 899999, so bands stored by other
 * tests are unlikely to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    public class PriceTests
    {
        // Band 18:00-22:00 at 2,000/min every day (2..8); 1,000/min outside it.
        static List<Table_Detail_Prices> Evening() => new List<Table_Detail_Prices>
        {
            new Table_Detail_Prices { Id_Table = 1, Apply_Days = "2345678", Price = 2000,
                Start_Time = new DateTime(2024, 1, 1, 18, 0, 0), End_Time = new DateTime(2024, 1, 1, 22, 0, 0) }
        };

        [Fact]
        public void Game_price_splits_at_the_price_band()
        {
            var start = new DateTime(2024, 5, 6, 17, 30, 0);
            // Arguments are start, end, paused minutes, the table id matching the band's Id_Table,
            // the default price per minute, and the bands. From 17:30 for one hour: 30 × 1000 =
            // 30000 before 18:00, plus 30 × 2000 = 60000 in the band, for 90000 in total.
            int price = PriceCalculator.CalculateFinalPriceOptimized(start, start.AddHours(1), 0, 1, 1000, Evening());
            Assert.Equal(30 * 1000 + 30 * 2000, price);
        }

        [Fact]
        public void Paused_minutes_move_the_start_later()
        {
            var start = new DateTime(2024, 5, 6, 17, 30, 0);
            // 10 paused minutes move the effective start to 17:40: 20 × 1000 + 30 × 2000 = 80000.
            int price = PriceCalculator.CalculateFinalPriceOptimized(start, start.AddHours(1), 10, 1, 1000, Evening());
            Assert.Equal(20 * 1000 + 30 * 2000, price);
        }

        [Fact]
        public void Overnight_band_ends_at_its_end_after_midnight()
        {
            // The end time 02:00 is earlier in the day than the start time 22:00, which makes this
            // band cross midnight.
            var bands = new List<Table_Detail_Prices> { new Table_Detail_Prices { Id_Table = 1, Apply_Days = "2345678", Price = 2000,
                Start_Time = new DateTime(2024, 1, 1, 22, 0, 0), End_Time = new DateTime(2024, 1, 1, 2, 0, 0) } };
            var start = new DateTime(2024, 5, 6, 21, 30, 0);
            // From 21:30 to 02:30: 30 minutes at the default price, 240 minutes in the band, then
            // 30 more at the default after 02:00, so 30000 + 480000 + 30000 = 540000.
            int price = PriceCalculator.CalculateFinalPriceOptimized(start, start.AddHours(5), 0, 1, 1000, bands);
            Assert.Equal(30 * 1000 + 240 * 2000 + 30 * 1000, price);
        }

        /// <summary>
        /// Table 1,000/min, band 18:00-22:00 at 1,500/min, game 17:40 to 18:25: the stop price
        /// (calculator) and the card's price (the page's copy) both bill 20 x 1,000 + 25 x 1,500, rounded up.
        /// </summary>
        [Fact]
        public void Default_price_ends_where_a_later_band_begins()
        {
            // A random id keeps this game and band apart from other tables' rows in the shared
            // database.
            int type = new Random().Next(100000, 900000);
            var start = new DateTime(2024, 5, 6, 17, 40, 0);
            int gameId;
            using (var db = new BilliardsDatabaseEntities())
            {
                db.Table_Detail_Prices.Add(new Table_Detail_Prices { Id_Table = type, Apply_Days = "2345678", Price = 1500,
                    Start_Time = new DateTime(2024, 1, 1, 18, 0, 0), End_Time = new DateTime(2024, 1, 1, 22, 0, 0) });
                var game = db.Game_Orders.Add(new Game_Orders { Id_Table = type, Start_Time = start });
                db.SaveChanges(); gameId = game.Id;
            }
            // From 17:40 to 18:25: 20 × 1000 + 25 × 1500 = 57500, which both the stop price and
            // the card price round up to 58000.
            Assert.Equal(58000, ViewModels.GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(gameId, start.AddMinutes(45), 0, type, 1000));
            Assert.Equal(58000, CardPrice(start, start.AddMinutes(45), type, 1000));
        }

        /// <summary>The price the table's card shows (the page's copy, HomePageMVVM2025.3).</summary>
        static object CardPrice(DateTime start, DateTime end, int type, int price)
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Creates the page without running its constructor, so every field keeps its default
            // value. The band cache is given an empty dictionary before the private price method
            // is invoked.
            var page = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            typeof(HomePageMVVM2025).GetField("_cachedDetailPrices", flags).SetValue(page, new Dictionary<int, List<Table_Detail_Prices>>());
            // The boxed int returned by Invoke is compared by the caller's Assert.Equal.
            return typeof(HomePageMVVM2025).GetMethod("CalculateFinalPriceOptimized", flags).Invoke(page, new object[] { start, end, 0, type, price });
        }

        /// <summary>
        /// 1,250/min from 23:50 to 00:10 with no band: the card splits the default price at midnight,
        /// and shows what the stop bills, 20 x 1,250 = 25,000.
        /// </summary>
        [Fact]
        public void Card_price_equals_the_stop_price_across_midnight()
        {
            int type = new Random().Next(100000, 900000);
            var start = new DateTime(2024, 5, 6, 23, 50, 0);
            int gameId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var game = db.Game_Orders.Add(new Game_Orders { Id_Table = type, Start_Time = start });
                db.SaveChanges(); gameId = game.Id;
            }
            // From 23:50 to 00:10 with no band for the random id: 20 × 1250 = 25000, whether or
            // not the time is split at midnight.
            Assert.Equal(25000, ViewModels.GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(gameId, start.AddMinutes(20), 0, type, 1250));
            Assert.Equal(25000, CardPrice(start, start.AddMinutes(20), type, 1250));
        }

        [Fact]
        public void Transferred_game_prices_each_table_at_its_own_rate()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var from = new Table { Vn_Table_Name = "A", Id_Table_Type = 901, Table_Price = 1000 };
                var to = new Table { Vn_Table_Name = "B", Id_Table_Type = 902, Table_Price = 2000 };
                db.Tables.Add(from); db.Tables.Add(to); db.SaveChanges();
                var start = new DateTime(2024, 5, 6, 10, 0, 0);
                var game = new Game_Orders { Id_Table = to.Id, Start_Time = start };
                db.Game_Orders.Add(game); db.SaveChanges();

                // Records a move from table A to table B at 10:30, carrying 30 minutes and 30000
                // for the time on A.
                ViewModels.GamePriceCalculatorWithTransferHistory.SaveTransferHistory(game.Id, from.Id, to.Id, start.AddMinutes(30), 30, 30000);
                // Prices up to 11:00 on B's rate. A's 30 minutes keep A's 1000 a minute: 30 × 1000
                // + 30 × 2000 = 90000.
                int price = ViewModels.GamePriceCalculatorWithTransferHistory.CalculateFinalPriceWithTransfers(game.Id, start.AddHours(1), 0, 902, 2000);

                Assert.Equal(30 * 1000 + 30 * 2000, price);
            }
        }
    }
}
