/*
 * Builds one snapshot for the home page: the state and pending money of every table, plus totals
 * for the current business shift. The shift window is worked out from the club's opening and
 * closing times. Tables are then joined with their newest open game order and their unpaid product
 * sums. Shift totals come from five parallel queries, each on its own context. The anonymous
 * result object is read dynamically by callers, and it is null when no club info row exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
	public partial class SocketManager : BaseViewModels
	{
		/// <summary>
		/// Returns an anonymous type typed as dynamic, so callers must read properties such as
		/// Tables or TotalMoney by name with no compile-time check.
		/// </summary>
		private dynamic GetHomePageData()
		{
			Club_Info clubInfo;
			TimeSpan startTime;
			TimeSpan endTime;
			DateTime shiftDate;
			DateTime startDay;
			DateTime nextDate;
			List<Table> tableList;
			Dictionary<int, int> activeOrdersDict;
			ObservableCollection<Cus_Table_Item> tableItemList;
			int totalRunning;
			int moneyTemp;
			DateTime now;
			Accumulate_Info total_Money;
			long totalMoney;
			long totalGameMoney;

			using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
			{
				clubInfo = db.Club_Info.FirstOrDefault();
				if (clubInfo == null)
				{
					return null;
				}

				// Only the time-of-day parts of the stored opening and closing values are used;
				// their dates are ignored.
				startTime = clubInfo.Start_Time.Value.TimeOfDay;
				endTime = clubInfo.End_Time.Value.TimeOfDay;
				shiftDate = PreciseClockService.Instance.CurrentTime.DateTime;
				// Before opening time, the moment still belongs to the previous day's shift. With
				// opening at 10:00 and now at 02:00 on day 5, shiftDate becomes day 4, startDay is
				// day 4 and nextDate is day 5.
				if (shiftDate.TimeOfDay < startTime)
				{
					shiftDate = shiftDate.AddDays(-1);
				}
				startDay = shiftDate.Date;
				nextDate = shiftDate.AddDays(1).Date;
				// A closing time of 23:59, or any closing time later than the opening time, means
				// the shift ends on the same calendar day it started, so the window is pulled back
				// from the next day.
				if (endTime == new TimeSpan(23, 59, 0) || endTime > startTime)
				{
					// Opening 10:00 and closing 22:00 give a window from day 4 10:00 to day 4
					// 22:00. Closing at 02:00 is not later than 10:00, so the window runs to day 5
					// 02:00.
					nextDate = nextDate.AddDays(-1);
				}
				DateTime startDate = startDay + startTime;
				DateTime endDate = nextDate + endTime;

				tableList = db.Tables.ToList();

				// Rows are projected and fetched first, then grouped in memory. Per table, only
				// the game order with the latest Created_Date is kept.
				var activeGameOrdersDict = db.Game_Orders
					.Where(g => (g.End_Time == null || g.Paid_Date == null) && g.Id_Table != null)
					.Select(g => new
					{
						g.Id_Table,
						g.Price_Game,
						g.Count_Minutes,
						g.Created_Date,
						g.Paid_Date,
						g.End_Time,
						g.Start_Time
					})
					.ToList()
					.GroupBy(g => g.Id_Table.Value)
					.ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Created_Date).First());

				// Sums the unpaid product prices per table inside the database, so each table key
				// appears once.
				activeOrdersDict = db.Ouput_Orders
					.Where(o => o.Paid_Date == null && o.Id_Table != null && o.Product_Price != null)
					.GroupBy(o => o.Id_Table)
					.Select(g => new
					{
						Id_Table = g.Key.Value,
						TotalPrice = g.Sum(o => o.Product_Price)
					})
					.ToList()
					.ToDictionary(x => x.Id_Table, x => x.TotalPrice.Value);

				tableItemList = new ObservableCollection<Cus_Table_Item>();
				totalRunning = 0;
				moneyTemp = 0;
				now = PreciseClockService.Instance.CurrentTime.DateTime;

				for (int i = 0; i < tableList.Count; i++)
				{
					Table table = tableList[i];
					int tableMoney = 0;
					int runningMinutes = 0;
					// The state codes are "0" for a free or settled table, "1" for a game still
					// running with no end time, and "2" for a game that has ended but is unpaid.
					string state = "0";

					if (activeGameOrdersDict.TryGetValue(table.Id, out var gameOrder))
					{
						// The begin time falls back from Start_Time to Created_Date and then to
						// now. A game with no end time counts up to now, and the cast truncates,
						// so 95.7 minutes becomes 95.
						DateTime begin = gameOrder.Start_Time ?? gameOrder.Created_Date.GetValueOrDefault(now);
						DateTime finish = gameOrder.End_Time.GetValueOrDefault(now);
						runningMinutes = (int)(finish - begin).TotalMinutes;

						if (!gameOrder.End_Time.HasValue)
						{
							state = "1";
						}
						else if (!gameOrder.Paid_Date.HasValue)
						{
							state = "2";
						}
						else
						{
							state = "0";
						}

						// Any unpaid game adds its game price and counts toward totalRunning,
						// whether it is still running or has already ended.
						if (!gameOrder.Paid_Date.HasValue)
						{
							tableMoney = Convert.ToInt32(gameOrder.Price_Game);
							totalRunning++;
						}
					}

					// Unpaid products are added even when the table has no game order.
					if (activeOrdersDict.TryGetValue(table.Id, out int productMoney))
					{
						tableMoney += productMoney;
					}

					moneyTemp += tableMoney;
					tableItemList.Add(new Cus_Table_Item
					{
						Stt = i + 1,
						Table_Item = table,
						Vn_Table_Type_Name = table.Vn_Table_Name,
						Kr_Table_Type_Name = table.Kr_Table_Name,
						Id = table.Id,
						isRunning = state,
						Count_Running = runningMinutes,
						Total_Money = tableMoney
					});
				}

				int totalCountMinutes = 0;
				long totalProductMoney = 0L;
				int totalDiscountGames = 0;
				int totalDiscountProducts = 0;
				int totalMinusAccumulates = 0;
				int totalPlusAccumulates = 0;
				int totalInputProductMoney = 0;
				int totalOrderPayment = 0;

				// Each branch opens its own context, writes a separate local and returns only
				// after all branches finish. This keeps the locals safe to read below.
				Parallel.Invoke(
					() =>
					{
						using (BilliardsDatabaseEntities ctx = new BilliardsDatabaseEntities())
						{
							// The cast to a nullable type makes Sum over no rows return null,
							// which becomes 0 instead of an exception.
							totalCountMinutes = ctx.Game_Orders
								.Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate)
								.Sum(c => (int?)c.Count_Minutes)
								.GetValueOrDefault();
						}
					},
					() =>
					{
						using (BilliardsDatabaseEntities ctx = new BilliardsDatabaseEntities())
						{
							totalProductMoney = ctx.Ouput_Orders
								.Where(c => c.Paid_Date >= startDate && c.Paid_Date <= endDate)
								.Sum(c => (long?)c.Product_Price)
								.GetValueOrDefault();
						}
					},
					() =>
					{
						using (BilliardsDatabaseEntities ctx = new BilliardsDatabaseEntities())
						{
							// The matching rows are fetched once and the four sums are taken in
							// memory.
							var accumulates = ctx.Accumulates
								.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate)
								.Select(c => new
								{
									c.Discount,
									c.Discount_Product,
									c.A_Minus,
									c.A_Plus
								})
								.ToList();
							totalDiscountGames = accumulates.Sum(c => c.Discount.GetValueOrDefault());
							totalDiscountProducts = accumulates.Sum(c => c.Discount_Product.GetValueOrDefault());
							totalMinusAccumulates = accumulates.Sum(c => c.A_Minus.GetValueOrDefault());
							totalPlusAccumulates = accumulates.Sum(c => c.A_Plus.GetValueOrDefault());
						}
					},
					() =>
					{
						using (BilliardsDatabaseEntities ctx = new BilliardsDatabaseEntities())
						{
							totalInputProductMoney = ctx.Input_Orders
								.Where(c => c.Created_Date >= startDate && c.Created_Date <= endDate)
								.Sum(c => (int?)c.Price_Order)
								.GetValueOrDefault();
						}
					},
					() =>
					{
						using (BilliardsDatabaseEntities ctx = new BilliardsDatabaseEntities())
						{
							// Counts the accumulate records in the window, one per payment.
							totalOrderPayment = ctx.Accumulates
								.Count(c => c.Created_Date >= startDate && c.Created_Date <= endDate);
						}
					});

				total_Money = Get_Total_Money_From_Accumulates_By_Date(startDate, endDate, 0, 0);
				// Net money is the accumulated income minus the cost of stock bought. For example,
				// 5,000,000 minus 1,200,000 gives 3,800,000.
				totalMoney = total_Money.Total_Money - totalInputProductMoney;
				// For example, 5,000,000 − 1,500,000 products − 100,000 product discounts +
				// 200,000 game discounts gives 3,600,000.
				totalGameMoney = total_Money.Total_Money - totalProductMoney - totalDiscountProducts + totalDiscountGames;
				// The results of these two calls are not used in this method.
				Get_Total_Game_Money_By_Time(startDate, endDate);
				Get_Product_Best_Sale(startDate, endDate);

				Console.WriteLine(string.Format("[HandleHomePage] ✓ Processed {0} tables", tableItemList.Count));
				Console.WriteLine(string.Format("  Total Running: {0}", totalRunning));
				Console.WriteLine(string.Format("  Money Temp: {0:N0}đ", moneyTemp));
				Console.WriteLine(string.Format("  Total Money: {0:N0}đ", totalMoney));
				Console.WriteLine(string.Format("  Table States - 0 (Xanh): {0}, 1 (Vàng): {1}, 2 (Đỏ): {2}",
					tableItemList.Count(t => t.isRunning == "0"),
					tableItemList.Count(t => t.isRunning == "1"),
					tableItemList.Count(t => t.isRunning == "2")));

				return new
				{
					Tables = tableItemList,
					TotalRunning = totalRunning,
					MoneyTemp = moneyTemp,
					TotalCountMinutes = totalCountMinutes,
					TotalProductMoney = totalProductMoney,
					TotalOrderPayment = totalOrderPayment,
					TotalDiscountGames = totalDiscountGames,
					TotalDiscountProducts = totalDiscountProducts,
					TotalMinusAccumulates = totalMinusAccumulates,
					TotalMoney = totalMoney,
					TotalGameMoney = totalGameMoney,
					TotalInputProductMoney = totalInputProductMoney
				};
			}
		}
	}
}
