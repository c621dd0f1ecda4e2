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
    }
}
