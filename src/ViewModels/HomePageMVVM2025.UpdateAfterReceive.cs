/*
 * Resets a home-page table's button states, text colour and money totals, then reloads them from
 * the database. The newest unpaid game order for the table supplies the elapsed time and game
 * price, and the unpaid output orders for the table supply the product total. The passed table
 * object is changed in place, and the method opens and disposes its own database context.
 */
using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025 : BaseViewModels
    {
        private async Task UpdateTableAfterRecieveData(Cus_Table_Home Current_Table)
        {
            Current_Table.Start_Disabled = true;
            Current_Table.Start_Opacity = 1;

            if (Current_Table.Current_Table.Active != 0)
            {
                Current_Table.Pause_Disabled = false;
                Current_Table.Pause_Opacity = 0.3f;
            }
            else
            {
                Current_Table.Pause_Disabled = false;
                Current_Table.Pause_Opacity = 0.3f;
            }

            Current_Table.Stop_Disabled = false;
            Current_Table.Stop_Opacity = 0.3f;

            Current_Table.Text_Foreground = Default_Foreground;

            //Set time to 0
            Current_Table.Table_Game_Money = 0;
            Current_Table.Table_Product_Money = 0;
            Current_Table.Timer.ElapsedTime = TimeSpan.Zero;
            Current_Table.Table_Game_Money_Display = 0;

            using (var context = new BilliardsDatabaseEntities())
            {
                //Update time
                var currentOrder = context.Game_Orders
                    .Where(c => c.Id_Table == Current_Table.Id && c.Paid_Date == null)
                    .OrderByDescending(c => c.Created_Date)
                    .FirstOrDefault();

                if (currentOrder != null)
                {
                    // Start_Time and End_Time are read with .Value, so an unpaid game order whose
                    // start or end time is null throws here.
                    var minutes = CalculateTotalMinutes(currentOrder.Start_Time.Value, currentOrder.End_Time.Value);

                    Current_Table.Timer.ElapsedTime = TimeSpan.FromMinutes(minutes);
                    TableIsStop(Current_Table);

                    Current_Table.Table_Game_Money = currentOrder.Price_Game.Value;
                    Current_Table.Table_Game_Money_Display = currentOrder.Price_Game.Value;
                }
                else
                {
                    // Without an unpaid game order, the timer and game money keep the zero values
                    // set above.
                    Current_Table.Table_Game_Money = 0;
                }

                //Update product money

                int sumProduct = 0;
                try
                {
                    // Casting to int? lets Sum return null instead of throwing when no rows match,
                    // and ?? then turns that empty case into 0.
                    sumProduct = context.Ouput_Orders
                    .Where(c => c.Id_Table == Current_Table.Id && c.Paid_Date == null)
                    .Sum(c => (int?)c.Product_Price) ?? 0; // Default to 0 if no orders are found
                }
                catch (Exception ex)
                {

                }

                // If the query above throws, sumProduct keeps its starting value, so the product
                // total is shown as 0.
                Current_Table.Table_Product_Money = sumProduct;
            }
        }
    }
}
