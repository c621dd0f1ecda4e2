/*
 * Turns a discount request into the input a discount strategy needs, and turns the strategy's
 * result into the response sent back. ToDiscountContext loads the requested game and product order
 * rows, wraps each as one selected line, and packs them with the event and table into a
 * DiscountContext. A strategy then fills a DiscountResult, and ToDiscountEventResponse adds
 * service fees and taxes from a separate TaxAndFeeResult to produce the final total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrovan.Models;
using Lorrovan.ViewModels.Helpers;


namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    public static class DiscountContextExtensions
    {
        /// <summary>
        /// Convert DiscountEventRequest thành DiscountContext để đưa vào Strategy
        /// </summary>
        public static DiscountContext ToDiscountContext(
            this DiscountEventRequest request,
            BilliardsDatabaseEntities db,
            Event_Discounts eventDiscount)
        {
            // An empty id list skips the database query and yields an empty list. Ids that match
            // no row drop out, and a repeated id still returns its row once, because the query
            // filters rows with Contains.
            var listGame = request.List_Id_Game.Count > 0
                ? db.Game_Orders.Where(g => request.List_Id_Game.Contains(g.Id)).ToList()
                : new List<Game_Orders>();

            var listProduct = request.List_Id_Product.Count > 0
                ? db.Ouput_Orders.Where(p => request.List_Id_Product.Contains(p.Id)).ToList()
                : new List<Ouput_Orders>();

            // Game lines are added before product lines, so strategies see the items in that
            // order.
            var selectedItems = new List<Game_And_Product_Orders>();

            foreach (var game in listGame)
            {
                // A game line carries its minutes as Quantity and has no Price_Per_Unit.
                selectedItems.Add(new Game_And_Product_Orders
                {
                    Id = game.Id,
                    Is_Product = false,
                    Quantity = game.Count_Minutes,
                    Game_Order_Item = game,
                    Total_Price = game.Price_Game
                });
            }

            foreach (var product in listProduct)
            {
                // Price_Per_Unit and Quantity let EventType10Strategy list each product unit
                // separately when it picks free items.
                selectedItems.Add(new Game_And_Product_Orders
                {
                    Id = product.Id,
                    Is_Product = true,
                    Quantity = product.Product_Quantity,
                    Output_Order_Item = product,
                    Total_Price = product.Product_Price,
                    Price_Per_Unit = product.Price_Unit,
                });
            }

            // Money totals start at zero and no user is set, so a strategy builds its totals from
            // SelectedItems alone and skips any user-based step, such as EventType10Strategy's
            // APlus.
            var context = new DiscountContext
            {
                EventDiscount = eventDiscount,
                SelectedItems = selectedItems,
                TableId = request.Id_Table,
                SelectedUser = null,
                AMinus = 0,
                CurrentGameMoney = 0,
                CurrentProductMoney = 0
            };

            return context;
        }

        /// <summary>
        /// Finalize DiscountResult → DiscountEventResponse
        /// </summary>
        public static DiscountEventResponse ToDiscountEventResponse(
            this DiscountResult result,
            Event_Discounts eventDiscount,
             TaxAndFeeResult taxAndFee)
        {
            // The final total combines both money amounts, both discounts, the total service fee
            // and the total tax. The per-category fee and tax values are only copied into the
            // response.
            int finalTotal = Lorrovan.ViewModels.Helpers.BillingHelper.CalculateFinalTotal(
    result.GameMoney, result.ProductMoney, result.Discount, result.DiscountProduct,
    taxAndFee.TotalServiceFee, taxAndFee.TotalTax);


            return new DiscountEventResponse
            {
                Status = true,
                Err_Content = "",
                Event_Name = eventDiscount.Event_Name,
                Event_Type = eventDiscount.Event_Type ?? 0,
                Total_Game_Money = result.GameMoney,
                Total_Product_Money = result.ProductMoney,
                Discount_Game = result.Discount,
                Discount_Product = result.DiscountProduct,
                Up_Price_Game_Money = result.UpPriceGameMoney,
                Service_Fee_Game = taxAndFee.ServiceFeeGame,
                Service_Fee_Product = taxAndFee.ServiceFeeProduct,
                Total_Service_Fee = taxAndFee.TotalServiceFee,
                Tax_Game = taxAndFee.TaxGame,
                Tax_Product = taxAndFee.TaxProduct,
                Total_Tax = taxAndFee.TotalTax,
                Total_Money = finalTotal,
            };
        }
    }
}
