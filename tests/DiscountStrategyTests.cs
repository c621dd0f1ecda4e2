/*
 * Checks the event discount strategies that EventDiscountStrategyFactory.GetStrategy returns for
 * an event type. Each test builds a DiscountContext from an Event_Discounts row and the selected
 * order lines, calls Calculate, and reads fields of the DiscountResult. Types 1 to 5, 7, 12 and an
 * unknown type work from lines held in memory. The other types first insert products, tables,
 * price bands, combos or saved orders, keyed by the random Cat so their rows stay apart from other
 * runs.
 */
using System.Collections.Generic;
using Lorrovan.Models;
using Lorrovan.ViewModels.EventDiscountStrategies;
using Xunit;

namespace Lorrovan.Tests
{
    public class DiscountStrategyTests
    {
        /// <summary>
        /// Is_Product false marks a game line, whose price sits in Game_Order_Item.
        /// </summary>
        static Game_And_Product_Orders Game(int price) =>
            new Game_And_Product_Orders { Id = 1, Is_Product = false, Game_Order_Item = new Game_Orders { Price_Game = price } };

        /// <summary>
        /// Product lines carry price and name in Output_Order_Item; in Run, product 3 is named
        /// Combo A, the line the type 1 test expects to be skipped.
        /// </summary>
        static Game_And_Product_Orders Product(int id, int price, string name = "Coca") =>
            new Game_And_Product_Orders { Id = id, Is_Product = true, Output_Order_Item = new Ouput_Orders { Id = id, Product_Price = price, Product_Name = name } };

        /// <summary>
        /// Every Run test uses the same basket: a 100,000 game, a 40,000 product and a 60,000 line
        /// named Combo A, so the non-combo products total 40,000.
        /// </summary>
        static DiscountResult Run(int type, int game, int product) =>
            EventDiscountStrategyFactory.GetStrategy(type).Calculate(new DiscountContext
            {
                EventDiscount = new Event_Discounts { Event_Type = type, Discount_Game = game, Discount_Product = product },
                SelectedItems = new List<Game_And_Product_Orders> { Game(100000), Product(2, 40000), Product(3, 60000, "Combo A") }
            });

        [Fact]
        public void Type1_takes_percentages_and_skips_combo_lines()
        {
            // 10% of the 100,000 game is 10,000, and 50% of the 40,000 product is 20,000, with the
            // combo's 60,000 adding nothing.
            var r = Run(1, 10, 50);
            Assert.Equal(100000, r.GameMoney);
            Assert.Equal(10000, r.Discount);
            Assert.Equal(20000, r.DiscountProduct);
        }

        [Fact]
        public void Type2_takes_fixed_amounts_capped_at_eligible_products()
        {
            // The 15,000 comes off the game whole, while the 90,000 product amount is cut to the
            // 40,000 the non-combo product costs.
            var r = Run(2, 15000, 90000);
            Assert.Equal(15000, r.Discount);
            Assert.Equal(40000, r.DiscountProduct);
        }

        [Fact]
        public void Type3_sets_the_game_money_to_the_event_amount()
        {
            // The game is charged the event's 50,000 instead of its 100,000, and the 30,000
            // product discount is returned as set.
            var r = Run(3, 50000, 30000);
            Assert.Equal(50000, r.GameMoney);
            Assert.Equal(30000, r.DiscountProduct);
        }

        [Fact]
        public void Unknown_type_sums_without_discount()
        {
            // GetStrategy is expected to return a strategy even for type 99, one that gives no
            // discount.
            var r = Run(99, 10, 10);
            Assert.Equal(0, r.Discount);
            Assert.Equal(0, r.DiscountProduct);
        }
        // Types 4 and 5: the event window (time of day of Start_Date..End_Date) prices the game
        // minutes that fall inside it, by the hour.
        static DiscountResult RunWindow(int type, int perHour) =>
            EventDiscountStrategyFactory.GetStrategy(type).Calculate(new DiscountContext
            {
                EventDiscount = new Event_Discounts { Event_Type = type, Discount_Game = perHour, Discount_Product = 0,
                    Start_Date = new System.DateTime(2025, 1, 1, 19, 0, 0), End_Date = new System.DateTime(2025, 1, 1, 21, 0, 0) },
                SelectedItems = new List<Game_And_Product_Orders> { new Game_And_Product_Orders { Id = 1, Is_Product = false,
                    Game_Order_Item = new Game_Orders { Price_Game = 100000, Start_Time = new System.DateTime(2025, 3, 5, 18, 0, 0), End_Time = new System.DateTime(2025, 3, 5, 20, 0, 0) } } }
            });

        [Fact]
        public void Type4_surcharges_the_game_hours_inside_the_event_window()
        {
            // The game runs 18:00 to 20:00 and the window 19:00 to 21:00 on another date, so one
            // hour overlaps: 1 × 60,000 surcharge.
            var r = RunWindow(4, 60000);
            Assert.Equal(60000, r.UpPriceGameMoney);
            Assert.Equal(0, r.Discount);
        }

        [Fact]
        public void Type5_discounts_the_game_hours_inside_the_event_window()
        {
            // The same single overlapping hour at 30,000 becomes a discount, with no surcharge.
            var r = RunWindow(5, 30000);
            Assert.Equal(30000, r.Discount);
            Assert.Equal(0, r.UpPriceGameMoney);
        }

        [Fact]
        public void Type7_surcharges_game_and_products_by_percent()
        {
            // 10% of the 100,000 game is 10,000, and 5% of all 100,000 in product lines, combo
            // included, is 5,000; UpPriceGameMoney holds the 15,000 sum.
            var r = Run(7, 10, 5);
            Assert.Equal(10000, r.Total_Up_Price_Game);
            Assert.Equal(5000, r.Total_Up_Price_Product);
            Assert.Equal(15000, r.UpPriceGameMoney);
        }
        [Fact]
        public void Type12_reprices_the_played_minutes_at_the_event_hour_price()
        {
            // Quantity holds the played minutes: 120 minutes at 30,000 an hour prices the game at
            // 60,000, so the discount is 100,000 minus 60,000, or 40,000.
            var game = Game(100000); game.Quantity = 120;
            var r = EventDiscountStrategyFactory.GetStrategy(12).Calculate(new DiscountContext
            {
                EventDiscount = new Event_Discounts { Event_Type = 12, Discount_Game = 30000 },
                SelectedItems = new List<Game_And_Product_Orders> { game }
            });
            Assert.Equal(60000, r.GameMoney);
            Assert.Equal(40000, r.Discount);
        }
            // Types 6, 8-11 and 13 read tables, products and combos from the program's database.
        static readonly int Cat = new System.Random().Next(100000, 900000);

        /// <summary>
        /// Adds a product with a Cat-based name, the given category and an optional Special_Price,
        /// and returns its new Id.
        /// </summary>
        static int NewProduct(BilliardsDatabaseEntities db, int? category, int? special = null)
        {
            var p = new Product_Categorys { Vn_Product_Name = "KM" + Cat, Category_Id = category, Special_Price = special };
            db.Product_Categorys.Add(p); db.SaveChanges();
            return p.Id;
        }

        /// <summary>
        /// A product line whose Product_Price is unit × qty, carrying the product Id that the
        /// database-reading strategies look up.
        /// </summary>
        static Game_And_Product_Orders Line(int id, int product, int unit, int qty) =>
            new Game_And_Product_Orders { Id = id, Is_Product = true, Quantity = qty, Price_Per_Unit = unit,
                Output_Order_Item = new Ouput_Orders { Id = id, Id_Product = product, Price_Unit = unit, Product_Quantity = qty, Product_Price = unit * qty } };

        /// <summary>
        /// Chooses the strategy from the event's own Event_Type, so every event passed here must
        /// set it.
        /// </summary>
        static DiscountResult RunDb(Event_Discounts ev, params Game_And_Product_Orders[] items) =>
            EventDiscountStrategyFactory.GetStrategy(ev.Event_Type.Value).Calculate(new DiscountContext { EventDiscount = ev, SelectedItems = new List<Game_And_Product_Orders>(items) });

        [Fact]
        public void Type6_discounts_the_window_minutes_by_percent_and_products_by_percent()
        {
            int table;
            using (var db = new BilliardsDatabaseEntities())
            {
                var t = new Table { Vn_Table_Name = "KM" + Cat, Id_Table_Type = Cat, Table_Price = 1000 };
                db.Tables.Add(t); db.SaveChanges(); table = t.Id;
            }
            var game = new Game_And_Product_Orders { Id = 1, Is_Product = false, Game_Order_Item = new Game_Orders { Id_Table = table, Price_Game = 120000,
                Start_Time = new System.DateTime(2025, 3, 5, 18, 0, 0), End_Time = new System.DateTime(2025, 3, 5, 20, 0, 0) } };
            // 60 of the game's 120 minutes fall inside the 19:00 to 21:00 window and are worth
            // 60,000, and 50% of that is 30,000; products take 10% of 40,000 plus 60,000, which is
            // 10,000.
            var r = RunDb(new Event_Discounts { Event_Type = 6, Discount_Game = 50, Discount_Product = 10,
                Start_Date = new System.DateTime(2025, 1, 1, 19, 0, 0), End_Date = new System.DateTime(2025, 1, 1, 21, 0, 0) }, game, Product(2, 40000), Product(3, 60000));
            Assert.Equal(30000, r.Discount);
            Assert.Equal(10000, r.DiscountProduct);
        }

        [Fact]
        public void Type6_prices_the_window_minutes_at_the_band_that_begins_during_the_game()
        {
            int table, type = Cat + 2;
            using (var db = new BilliardsDatabaseEntities())
            {
                var t = new Table { Vn_Table_Name = "KM" + type, Id_Table_Type = type, Table_Price = 1000 };
                db.Tables.Add(t);
                // The band is keyed by the table type in Id_Table, starts at 19:00 inside the
                // 18:00 to 20:00 game, and costs 2,000 against the table's 1,000.
                db.Table_Detail_Prices.Add(new Table_Detail_Prices { Id_Table = type, Start_Time = new System.DateTime(2025, 1, 1, 19, 0, 0), End_Time = new System.DateTime(2025, 1, 1, 23, 0, 0), Price = 2000, Apply_Days = "2345678" });
                db.SaveChanges(); table = t.Id;
            }
            var game = new Game_And_Product_Orders { Id = 1, Is_Product = false, Game_Order_Item = new Game_Orders { Id_Table = table, Price_Game = 180000,
                Start_Time = new System.DateTime(2025, 3, 5, 18, 0, 0), End_Time = new System.DateTime(2025, 3, 5, 20, 0, 0) } };
            var r = RunDb(new Event_Discounts { Event_Type = 6, Discount_Game = 50, Discount_Product = 0,
                Start_Date = new System.DateTime(2025, 1, 1, 18, 0, 0), End_Date = new System.DateTime(2025, 1, 1, 21, 0, 0) }, game);
            // The whole game lies inside the 18:00 to 21:00 window, and 50% of 180,000 of priced
            // minutes gives 90,000.
            Assert.Equal(90000, r.Discount);
        }

        [Fact]
        public void Type8_gives_one_unit_of_the_dearest_line_of_the_category_free()
        {
            int a, b, other;
            // a and b share category Cat, while other belongs to Cat + 1.
            using (var db = new BilliardsDatabaseEntities()) { a = NewProduct(db, Cat); b = NewProduct(db, Cat); other = NewProduct(db, Cat + 1); }
            var r = RunDb(new Event_Discounts { Event_Type = 8, Id_Staff = Cat }, Game(100000), Line(2, a, 20000, 1), Line(3, b, 30000, 2), Line(4, other, 50000, 1));
            Assert.Equal(30000, r.DiscountProduct);
            Assert.Equal(30000, r.ProductLineDiscounts[3]);
        }

        [Fact]
        public void Type9_sells_listed_categories_at_the_set_unit_price()
        {
            int a, other;
            using (var db = new BilliardsDatabaseEntities()) { a = NewProduct(db, Cat); other = NewProduct(db, Cat + 1); }
            var r = RunDb(new Event_Discounts { Event_Type = 9, Discount_Product = 20000, Id_Categorys = "1," + Cat }, Game(100000), Line(2, a, 30000, 2), Line(3, other, 30000, 2));
            Assert.Equal(20000, r.DiscountProduct);
            Assert.Equal(0, r.ProductLineDiscounts[3]);
        }

        [Fact]
        public void Type10_frees_the_dearest_combo_units_and_caps_the_game_discount()
        {
            int a, b, other, ev = Cat;
            using (var db = new BilliardsDatabaseEntities())
            {
                a = NewProduct(db, Cat); b = NewProduct(db, Cat); other = NewProduct(db, Cat + 1);
                // The combo row ties the event Id to category Cat and frees 2 units.
                db.Detail_Event_Combos.Add(new Detail_Event_Combos { Id_Event = ev, Id_Categorys = Cat.ToString(), Quantity_Free = 2 }); db.SaveChanges();
            }
            // The two dearest units in Cat are a's 30,000 and one of b's 10,000, freeing 40,000;
            // the 150,000 game discount is capped at the 100,000 game.
            var r = RunDb(new Event_Discounts { Id = ev, Event_Type = 10, Discount_Game = 150000 }, Game(100000), Line(2, a, 30000, 1), Line(3, b, 10000, 3), Line(4, other, 50000, 1));
            Assert.Equal(100000, r.Discount);
            Assert.Equal(40000, r.DiscountProduct);
        }

        [Fact]
        public void Type11_without_minutes_takes_the_percent_off_all_game_money_and_frees_the_named_product()
        {
            int a, ev = Cat + 1;
            using (var db = new BilliardsDatabaseEntities())
            {
                a = NewProduct(db, null);
                // Here Id_Staff on the combo row names product a, with one unit free.
                db.Detail_Event_Combos.Add(new Detail_Event_Combos { Id_Event = ev, Id_Staff = a, Quantity_Free = 1 }); db.SaveChanges();
            }
            // No minutes are set, so 20% comes off the whole 100,000, giving 20,000; one of a's
            // 25,000 units is free, and the unnamed 40,000 product gets nothing.
            var r = RunDb(new Event_Discounts { Id = ev, Event_Type = 11, Discount_Game = 20, Discount_Product = 0 }, Game(100000), Line(2, a, 25000, 3), Product(3, 40000));
            Assert.Equal(20000, r.Discount);
            Assert.Equal(25000, r.DiscountProduct);
        }

        [Fact]
        public void Type13_reprices_saved_games_by_the_hour_and_products_at_their_special_price()
        {
            Game_Orders game; Ouput_Orders line;
            using (var db = new BilliardsDatabaseEntities())
            {
                var start = new System.DateTime(2025, 3, 5, 10, 0, 0);
                // The rows are saved so the lines carry database Ids; the game lasts 60 minutes,
                // and the product has a special price of 15,000.
                game = db.Game_Orders.Add(new Game_Orders { Start_Time = start, End_Time = start.AddMinutes(60), Price_Game = 100000 });
                line = db.Ouput_Orders.Add(new Ouput_Orders { Id_Product = NewProduct(db, null, 15000), Product_Quantity = 2, Product_Price = 40000 });
                db.SaveChanges();
            }
            var r = RunDb(new Event_Discounts { Event_Type = 13, Discount_Game = 60000 },
                new Game_And_Product_Orders { Id = game.Id, Is_Product = false, Game_Order_Item = game },
                new Game_And_Product_Orders { Id = line.Id, Is_Product = true, Output_Order_Item = line });
            // 60 minutes at 60,000 an hour gives 60,000, a 40,000 discount; two units at 15,000
            // make 30,000 against 40,000, a 10,000 discount.
            Assert.Equal(60000, r.GameMoney);
            Assert.Equal(40000, r.Discount);
            Assert.Equal(10000, r.DiscountProduct);
        }
    }
}
