/*
 * Sums three per-record figures of Accumulates rows (Discount_Product, A_Minus and A_Plus) over a
 * date range, either across all tables or for one table. Each method opens its own database
 * context and keeps rows whose Created_Date lies between startDate and endDate, both ends
 * included. It sums one column, converts the sum to int, stores it in a matching class property
 * and returns it. The three methods share no state beyond those properties and can be called in
 * any order.
 */
using Lorrovan.Models;
using SocketIOClient;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        #region Get_Total_Accumulates_By_Date
        // GET TOTAL DISCOUNT PRODUCTS 16-11-2020
        public int Get_Total_Discount_Product_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            // The context is disposed when the using block ends, which is after the sum has been
            // read and converted.
            using (var db = new BilliardsDatabaseEntities())
            {
                // An idTable of 0 means all tables; any other value, e.g. 3, keeps only rows whose
                // Id_Table equals 3.
                if (idTable == 0)
                {
                    // Because both bounds are inclusive, a row created exactly at endDate is
                    // counted.
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate).Sum(c => c.Discount_Product);
                    try
                    {
                        // If the conversion throws, e.g. for a sum beyond int range, the catch
                        // sets the total to 0 instead of letting the call fail.
                        Total_Discount_Products = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Discount_Products = 0;
                    }
                }
                else
                {
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate 
                    && c.Created_Date <= endDate && c.Id_Table == idTable).Sum(c => c.Discount_Product);
                    try
                    {
                        Total_Discount_Products = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Discount_Products = 0;
                    }
                }
                // The property keeps this value after the call returns, so it reflects the range
                // and table of the most recent call.
                return Total_Discount_Products;
            }
        }
        // GET TOTAL MINUS ACCUMULATE 16-11-2020
        public int Get_Total_Minus_Accumulates_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // get total minus accumulate
                if (idTable == 0)
                {
                    // This uses the same date and table filter as the discount total but sums
                    // A_Minus instead.
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate).Sum(c => c.A_Minus);
                    try
                    {
                        Total_Minus_Accumulates = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Minus_Accumulates = 0;
                    }
                }
                else
                {
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate 
                    && c.Id_Table == idTable).Sum(c => c.A_Minus);
                    try
                    {
                        Total_Minus_Accumulates = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Minus_Accumulates = 0;
                    }
                }
                return Total_Minus_Accumulates;
            }
        }
        // GET TOTAL PLUS ACCUMULATE 16-11-2020
        public int Get_Total_Plus_Accumulates_By_Date(DateTime startDate, DateTime endDate, int idTable)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                if (idTable == 0)
                {
                    // This uses the same filter again, summing A_Plus.
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate).Sum(c => c.A_Plus);
                    try
                    {
                        Total_Plus_Accumulates = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Plus_Accumulates = 0;
                    }
                }
                else
                {
                    var total = db.Accumulates.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate
                    && c.Id_Table == idTable).Sum(c => c.A_Plus);
                    try
                    {
                        Total_Plus_Accumulates = Convert.ToInt32(total);
                    }
                    catch (Exception)
                    {
                        Total_Plus_Accumulates = 0;
                    }
                }
                // The result is returned through Total_Plus_Accumulates, which holds the last plus
                // total computed.
                return Total_Plus_Accumulates;
            }
        }
        #endregion
    }
}
