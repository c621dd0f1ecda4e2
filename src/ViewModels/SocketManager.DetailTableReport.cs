/*
 * Builds reply objects for two socket requests. HandleDetailTable turns one table's unpaid game
 * and product orders into a numbered line list, adds service fee and tax figures, and returns
 * them. GetReportMoney adds up today's product and ingredient stock movements and attaches the
 * day's money report entries. Each handler opens its own BilliardsDatabaseEntities context, reads
 * with AsNoTracking, and returns an anonymous object whose th or Th field names the reply kind.
 * Both take the current day from PreciseClockService, so "today" follows that clock.
 */
using Lorrovan.ViewModels;
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using WebSocketSharp;

namespace Lorrovan.ViewModels
{
	public partial class SocketManager : BaseViewModels
	{
			/// <summary>
			/// All database work runs inside Task.Run, so the caller awaits a thread-pool task. If
			/// Convert.ToInt32 cannot convert Id_Table, the returned task faults.
			/// </summary>
			public async Task<object> HandleDetailTable(Received_Data rs)
			{
					return await Task.Run<object>(() =>
					{
							using (var context = new BilliardsDatabaseEntities())
							{
									// These settings suit read-only work. With lazy loading off,
									// navigation properties stay unloaded, so serializing the
									// result later cannot start queries on the disposed context;
									// with proxies off, plain entity types come back.
									context.Configuration.AutoDetectChangesEnabled = false;
									context.Configuration.LazyLoadingEnabled = false;
									context.Configuration.ProxyCreationEnabled = false;

									int idTable = System.Convert.ToInt32(rs.Id_Table);
									// ✅ Kiểm tra tồn tại
									var tableExists = context.Tables.AsNoTracking().FirstOrDefault(t => t.Id == idTable);
									// An unknown table id returns null instead of a reply with
									// Status false, so callers must handle null.
									if (tableExists == null)
											return null;

									// The date is truncated to midnight and passed to
									// LoadDetailLists, whose two lists go out unchanged as
									// Output_Orders and Game_Orders.
									DateTime today = PreciseClockService.Instance.CurrentTime.DateTime.Date;
									// ✅ 2. Query độc lập (Không có vòng for)
									LoadDetailLists(context, today, out var finalOpenGameOrders, out var finalOpenProductOrders);

									// ✅ 3. Query độc lập (Không có vòng foreach)
									var openGameOrders = context.Game_Orders.AsNoTracking().Where(c => c.Paid_Date == null && c.Id_Table == idTable).OrderByDescending(c => c.Created_Date).ToList();
									// Unpaid means Paid_Date is null, and product rows with zero
									// quantity are skipped; both lists are sorted newest first.
									var openProductOrders = context.Ouput_Orders.AsNoTracking().Where(c => c.Paid_Date == null && c.Id_Table == idTable && c.Product_Quantity != 0).OrderByDescending(c => c.Created_Date).ToList();

									// ✅ 4. Khởi tạo trước Capacity an toàn
									var game_And_Product_Datas = new List<Game_And_Product_Data>(openGameOrders.Count + openProductOrders.Count);
									// The counter runs across both loops, so with 2 game orders
									// and 3 product orders the games get numbers 1–2 and the
									// products get 3–5.
									int stt = 0;

									foreach (var item in openGameOrders)
									{
											stt++;
											// Price_Game must have a value, or .Value throws. The
											// rounded price fills both Price and This_Money, so
											// the line total is not multiplied by Quantity (the
											// minute count).
											int displayPrice = DetailTableNewVersionViewModel.RoundUpToThousand(item.Price_Game.Value);
											// A game line counts as stopped once End_Time is set.
											// Created_Date must be non-null here as well.
											game_And_Product_Datas.Add(new Game_And_Product_Data
											{
													Stt = stt,
													Quantity = System.Convert.ToInt32(item.Count_Minutes),
													This_Money = displayPrice,
													Price = displayPrice,
													Title = "Tiền giờ",
													isStop = item.End_Time != null,
													Id = item.Id,
													isGameOrProduct = true,
													Created_Date = item.Created_Date.Value,
													Start_Time = item.Start_Time,
													End_Time = item.End_Time
											});
									}

									foreach (var item in openProductOrders)
									{
											stt++;
											// Product lines get no start or end times, and isStop
											// keeps its default.
											int displayPrice = DetailTableNewVersionViewModel.RoundUpToThousand(item.Product_Price.Value);
											game_And_Product_Datas.Add(new Game_And_Product_Data
											{
													Stt = stt,
													Quantity = System.Convert.ToInt32(item.Product_Quantity),
													This_Money = displayPrice,
													Price = displayPrice,
													Title = item.Product_Name,
													Id = item.Id,
													isGameOrProduct = false,
													Created_Date = item.Created_Date.Value
											});
									}

									// ✅ 5. Tính Phí & Thuế (Cốt lõi)
									object serviceFeeResult = null;
									// A failure in the fee and tax calculation is caught, so the
									// table details are still returned, with FeeTaxInfo left null.
									try
									{
											// The request carries exactly the ids of the lines
											// built above, so the fees cover the same orders the
											// client sees.
											var feeTaxRequest = new LoadServiceFeeAndTaxRequest
											{
													Id_Table = idTable,
													List_Id_Game = openGameOrders.Select(g => g.Id).ToList(),
													List_Id_Product = openProductOrders.Select(p => p.Id).ToList()
											};
											var feeTaxResult = CalculateServiceFeeAndTax(context, feeTaxRequest);
											serviceFeeResult = new
											{
													Status = feeTaxResult.Status,
													ServiceFee = feeTaxResult.Total_Service_Fee,
													TaxGame = feeTaxResult.Tax_Game,
													TaxProduct = feeTaxResult.Tax_Product,
													TotalTax = feeTaxResult.Total_Tax,
													TotalMoney = feeTaxResult.Total_Money
											};
									}
									catch (Exception ex)
									{
											// Only the exception message is written to the
											// console; the stack trace is dropped.
											System.Console.WriteLine("[HandleDetailTable] Không tính được phí/thuế kèm theo: " + ex.Message);
									}
									// Status is true even when the fee calculation failed.
									// Nickname is this connection's own, while filterNickName
									// echoes the requester's name.
									return new
									{
											Nickname = this._nickname, 
											filterNickName = rs.NickName,
											Game_And_Product_Datas = game_And_Product_Datas,
											Output_Orders = finalOpenProductOrders,
											Game_Orders = finalOpenGameOrders,
											FeeTaxInfo = serviceFeeResult,
											Room = this._room,
											Th = "detailtable",
											Status = true
									};
							}
					});
			}
			/// <summary>
			/// Runs synchronously on the caller's thread and returns one snapshot of today's stock
			/// activity plus the money report.
			/// </summary>
			public object GetReportMoney(Received_Data receivedData)
			{
					using (var context = new BilliardsDatabaseEntities())
					{
							// Every query below uses this clock-based day rather than the
							// machine's local clock.
							DateTime today = PreciseClockService.Instance.CurrentTime.DateTime.Date;

							// ✅ EF6 expression-tree–safe date range
							DateTime startDate = today;
							// The range is half-open: from midnight today up to but not including
							// midnight tomorrow, so a row stamped exactly at the next midnight
							// counts in tomorrow's report. Product output counts only Type 1
							// orders by Paid_Date, while product input uses Created_Date. Each sum
							// is grouped per product id in one query, and products with no rows
							// fall back to 0.
							DateTime endDate = today.AddDays(1); // exclusive upper bound (time >= start && time < end)

							// ==========================================================
							// TỐI ƯU HÓA N+1 DB QUERIES
							// ==========================================================
							// 1. Lấy thống kê Ouput cho tất cả Category hôm nay bằng 1 Query
							var outputStats = context.Ouput_Orders
									.AsNoTracking()
									.Where(c => c.Type == 1 &&
															c.Paid_Date >= startDate &&
															c.Paid_Date < endDate)
									.GroupBy(c => c.Id_Product)
									.Select(g => new { Id_Product = g.Key, Sum_Qty = g.Sum(x => x.Product_Quantity ?? 0) })
									.ToList()
									.ToDictionary(x => x.Id_Product.Value, x => (int)x.Sum_Qty);

							// 2. Lấy thống kê Input cho tất cả Category hôm nay bằng 1 Query
							var inputStats = context.Input_Orders
									.AsNoTracking()
									.Where(c => c.Created_Date >= startDate &&
															c.Created_Date < endDate)
									.GroupBy(c => c.Id_Product)
									.Select(g => new { Id_Product = g.Key, Sum_Qty = g.Sum(x => x.Product_Quantity ?? 0) })
									.ToList()
									.ToDictionary(x => x.Id_Product.Value, x => (int)x.Sum_Qty);

							// Tối ưu hóa lấy Category
							var categoryNames = context.Menu_Categorys
									.AsNoTracking()
									.Select(c => new { c.Id, c.Vn_Category_Name })
									.ToDictionary(c => c.Id, c => c.Vn_Category_Name);
							// Map kết quả ra Cus_Check_List_Orders_App trong bộ nhớ
							var cus_Check_List_Orders = context.Product_Categorys.AsNoTracking().OrderBy(p => p.Ordinal).ToList().Select(p => new Cus_Check_List_Orders_App
							{
									Product_Name = p.Vn_Product_Name,
									Quantity = p.Quantity ?? 0,
									Quantity_D = p.Quantity ?? 0,
									Sum_Ouput = outputStats.TryGetValue(p.Id, out int out_sum) ? out_sum : 0,
									Sum_Input = inputStats.TryGetValue(p.Id, out int in_sum) ? in_sum : 0,
									Sum_Ouput_D = outputStats.TryGetValue(p.Id, out int out_sum_d) ? out_sum_d : 0,
									Sum_Input_D = inputStats.TryGetValue(p.Id, out int in_sum_d) ? in_sum_d : 0,
									Type_Prod = 1,
									Category_Id = p.Category_Id ?? 0,
									Category_Name = (p.Category_Id.HasValue && categoryNames.TryGetValue(p.Category_Id.Value, out string catName)) ? catName : "Chưa phân loại",
									Area = p.Active ?? 0
							}).ToList();
							// 3. Lấy thống kê Nguyên liệu
							var ingInputStats = context.Stock_Orders.AsNoTracking()
									.Where(c => c.Created_Date >= startDate &&
															c.Created_Date < endDate)
									.GroupBy(c => c.Id_Ingredient)
									.Select(g => new { Id_Ingredient = g.Key, Sum_Qty = g.Sum(x => x.Ingredient_Quantity ?? 0) })
									.ToList()
									.ToDictionary(x => x.Id_Ingredient.Value, x => x.Sum_Qty);

							// Ingredient sums stay as unrounded doubles in their dictionaries, and
							// rounding happens only during mapping below.
							var ingOutputStats = context.Usage_Stock_Orders.AsNoTracking()
									.Where(c => c.Created_Date >= startDate &&
															c.Created_Date < endDate)
									.GroupBy(c => c.Id_Ingredient)
									.Select(g => new { Id_Ingredient = g.Key, Sum_Qty = g.Sum(x => x.Ingredient_Quantity ?? 0) })
									.ToList()
									.ToDictionary(x => x.Id_Ingredient.Value, x => x.Sum_Qty);

							// Products are tagged Type_Prod 1 and ingredients 2. For products, the
							// _D fields copy the integer ones. For ingredients, the integer fields
							// use Math.Round with its default to-even rule (6.5 → 6, 7.5 → 8),
							// while the _D fields keep two decimals.
							var listIngredient = context.Ingredients.AsNoTracking().OrderBy(i => i.Order).ToList();
							// Map danh sách nguyên liệu ra Cus_Check_List_Orders_App trong bộ nhớ
							var cus_Check_List_Orders_App_Ingredient_Orders = listIngredient.Select(ing => new Cus_Check_List_Orders_App
							{
									Product_Name = ing.Name_Ingredient,
									Quantity = (int)Math.Round((ing.Current_Quantity ?? 0)),
									Sum_Input = (int)Math.Round(ingInputStats.TryGetValue(ing.Id, out double in_v) ? in_v : 0),
									Sum_Ouput = (int)Math.Round(ingOutputStats.TryGetValue(ing.Id, out double out_v) ? out_v : 0),
									Quantity_D = Math.Round((ing.Current_Quantity ?? 0), 2),
									Sum_Input_D = Math.Round(ingInputStats.TryGetValue(ing.Id, out double in_d) ? in_d : 0, 2),
									Sum_Ouput_D = Math.Round(ingOutputStats.TryGetValue(ing.Id, out double out_d) ? out_d : 0, 2),
									Type_Prod = 2
							}).ToList();
							// Filters the in-memory _List_Report_Money by comparing Date_Report
							// with today.ToString(), which includes the midnight time and follows
							// the current culture, so an entry matches only if it was stored in
							// that same format.
							var Report_Money = _List_Report_Money.Where(ii => ii.Date_Report == today.ToString()).ToList();
							// The stock lists and the money entries travel together inside
							// messageText as one DataSet_Report_Money.
							return new
							{
									th = "getreportmoney",
									Status = true,
									messageText = new DataSet_Report_Money
									{
											Cus_Check_List_Orders_App = cus_Check_List_Orders,
											Cus_Check_List_Orders_App_Ingredient_Orders = cus_Check_List_Orders_App_Ingredient_Orders,
											Report_Money_Table = Report_Money
									}
							};
					}
			}
	}
}
