using System.Collections.Generic;
using Lorrovan.Models;
using Lorrovan.ViewModels.EventDiscountStrategies;
using Xunit;

namespace Lorrovan.Tests
{
    public class DiscountStrategyTests
    {
        static Game_And_Product_Orders Game(int price) =>
            new Game_And_Product_Orders { Id = 1, Is_Product = false, Game_Order_Item = new Game_Orders { Price_Game = price } };

        static Game_And_Product_Orders Product(int id, int price, string name = "Coca") =>
            new Game_And_Product_Orders { Id = id, Is_Product = true, Output_Order_Item = new Ouput_Orders { Id = id, Product_Price = price, Product_Name = name } };

        static DiscountResult Run(int type, int game, int product) =>
            EventDiscountStrategyFactory.GetStrategy(type).Calculate(new DiscountContext
            {
                EventDiscount = new Event_Discounts { Event_Type = type, Discount_Game = game, Discount_Product = product },
                SelectedItems = new List<Game_And_Product_Orders> { Game(100000), Product(2, 40000), Product(3, 60000, "Combo A") }
            });

        [Fact]
        public void Type1_takes_percentages_and_skips_combo_lines()
        {
            var r = Run(1, 10, 50);
            Assert.Equal(100000, r.GameMoney);
            Assert.Equal(10000, r.Discount);
            Assert.Equal(20000, r.DiscountProduct);
        }

        [Fact]
        public void Type2_takes_fixed_amounts_capped_at_eligible_products()
        {
            var r = Run(2, 15000, 90000);
            Assert.Equal(15000, r.Discount);
            Assert.Equal(40000, r.DiscountProduct);
        }

        [Fact]
        public void Type3_sets_the_game_money_to_the_event_amount()
        {
            var r = Run(3, 50000, 30000);
            Assert.Equal(50000, r.GameMoney);
            Assert.Equal(30000, r.DiscountProduct);
        }

        [Fact]
        public void Unknown_type_sums_without_discount()
        {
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
            var r = RunWindow(4, 60000);
            Assert.Equal(60000, r.UpPriceGameMoney);
            Assert.Equal(0, r.Discount);
        }

        [Fact]
        public void Type5_discounts_the_game_hours_inside_the_event_window()
        {
            var r = RunWindow(5, 30000);
            Assert.Equal(30000, r.Discount);
            Assert.Equal(0, r.UpPriceGameMoney);
        }

        [Fact]
        public void Type7_surcharges_game_and_products_by_percent()
        {
            var r = Run(7, 10, 5);
            Assert.Equal(10000, r.Total_Up_Price_Game);
            Assert.Equal(5000, r.Total_Up_Price_Product);
            Assert.Equal(15000, r.UpPriceGameMoney);
        }
        [Fact]
        public void Type12_reprices_the_played_minutes_at_the_event_hour_price()
        {
            var game = Game(100000); game.Quantity = 120;
            var r = EventDiscountStrategyFactory.GetStrategy(12).Calculate(new DiscountContext
            {
                EventDiscount = new Event_Discounts { Event_Type = 12, Discount_Game = 30000 },
                SelectedItems = new List<Game_And_Product_Orders> { game }
            });
            Assert.Equal(60000, r.GameMoney);
            Assert.Equal(40000, r.Discount);
        }
    }
}
