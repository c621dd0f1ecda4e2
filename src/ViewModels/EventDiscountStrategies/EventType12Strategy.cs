using Lorrovan.Models;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.EventDiscountStrategies;
using System;
using System.Data.Entity;

namespace Lorrovan.ViewModels.EventDiscountStrategies
{
    /// <summary>
    /// Event Type 12 - Đổi Giá Game Theo Giờ
    /// </summary>
    public class EventType12Strategy : IEventDiscountStrategy
    {
        /// <summary>
        /// Game lines are repriced at the hourly rate in Discount_Game. A lower price counts as
        /// Discount and a higher one as Total_Up_Price_Game.
        /// </summary>
        public DiscountResult Calculate(DiscountContext context)
        {
            DiscountResult result = new DiscountResult();

            // === BƯỚC 1: Lấy giá mới từ Discount_Game ===
            int newPricePerHour = context.EventDiscount.Discount_Game.Value;
            // Integer division drops the remainder. For example, 50,000 per hour gives 833 per
            // minute, so 60 minutes cost 49,980, rounded up to 50,000. Discount_Game must have a
            // value.
            int newPricePerMinute = newPricePerHour/60;
            // === BƯỚC 2: Tính lại giá Game ===
            foreach (var item in context.SelectedItems)
            {
                if (!item.Is_Product)
                {
                    // Quantity is read as minutes played.
                    int totalMinutes = item.Quantity.Value; // Số phút chơi
                    int newGamePrice = DetailTableNewVersionViewModel.RoundUpToThousand(totalMinutes * newPricePerMinute);

                    int originalPrice = item.Game_Order_Item.Price_Game.Value;

                    // So sánh: Giá mới vs Giá gốc
                    int difference = originalPrice - newGamePrice;

                    if (difference > 0)
                    {
                        // Giá mới THẤP HƠN → Khách được GIẢM
                        result.Discount += difference;
                    }
                    else if (difference < 0)
                    {
                        // Giá mới CAO HƠN → Khách BỊ TĂNG
                        result.Total_Up_Price_Game += Math.Abs(difference);
                    }

                    result.GameMoney += newGamePrice; // Thanh toán theo giá mới
                }
                else
                {
                    result.ProductMoney += item.Output_Order_Item?.Product_Price ?? 0;
                }
            }

            result.UpPriceGameMoney = result.Total_Up_Price_Game;
            result.UpPriceGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.UpPriceGameMoney);
            result.GameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(result.GameMoney);
            result.Discount = DetailTableNewVersionViewModel.RoundUpToThousand(result.Discount);
            // DiscountProduct is not set in this method, so it stays at its initial value.
            result.DiscountProduct = DetailTableNewVersionViewModel.RoundUpToThousand(result.DiscountProduct);


            // === BƯỚC 3: Tính APlus ===
            if (context.SelectedUser != null)
            {
                // The price increase is already part of GameMoney, so it is not added to the
                // points base again.
                result.APlus = ((result.GameMoney - result.Discount - context.AMinus) *
                                context.SelectedUser.Customer.Accumulate.Value) / 100;
            }
            return result;
        }
    }
}
