/*
 * Backs the bottom bar of the billiards screen as one shared view model. It exposes bindable
 * status text, brushes, the clock time and the list of table areas, and holds the commands the
 * bar's buttons run. On construction it loads the areas from the database, subscribes to the
 * precise clock so Time_Server follows it, and builds the commands. Turn_On_Light opens free
 * orders marked with the cleaning note on idle tables of the selected area. Payment_Turn_On_Light
 * later closes and settles those same orders, saves a zero-value Accumulate row, switches lights
 * off and prints a receipt.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using EntityState = System.Data.Entity.EntityState;

namespace Lorrovan.ViewModels
{
	/// <summary>
	/// Reached only through Instance; the constructor is private, so one object serves every
	/// binding that uses Instance.
	/// </summary>
	internal class BottomBarViewModels : BaseViewModels
	{
		/// <summary>
		/// Stays null until the Instance getter first runs.
		/// </summary>
		private static BottomBarViewModels _instance;
		private Brush _Status_Foreground;
		private Brush _Net_Foreground;
		private bool _isUseCleaning;
		private string _Exp_Date;
		private string _Lorrovan_Board;
		private string _Lorrovan_COM;
		private string _Lorrovan_COM_Status;
		private string _Name_Of_Staff;
		private string _Name_Of_Version;
		private string _Billb_Mobile_Server_Status;
		private string _Billb_Mobile_Server_QR_Status;
		/// <summary>
		/// Backs Time_Server; the two names differ, so bindings must use Time_Server.
		/// </summary>
		private DateTime _Timer_Server;
		/// <summary>
		/// Filled once in the constructor with every TableTypes row.
		/// </summary>
		private ObservableCollection<TableType> _List_Table_Type;
		/// <summary>
		/// Area chosen in the bar; both cleaning commands copy its Id and name and refuse to run
		/// while it is null.
		/// </summary>
		private TableType _SelectedTableType;

		public Brush Status_Foreground
		{
			get { return _Status_Foreground; }
			set
			{
				_Status_Foreground = value;
				OnPropertyChanged("Status_Foreground");
			}
		}

		public Brush Net_Foreground
		{
			get { return _Net_Foreground; }
			set
			{
				_Net_Foreground = value;
				OnPropertyChanged("Net_Foreground");
			}
		}

		public bool IsUseCleaning
		{
			get { return _isUseCleaning; }
			set
			{
				_isUseCleaning = value;
				OnPropertyChanged("IsUseCleaning");
			}
		}

		public static BottomBarViewModels Instance
		{
			// The null-coalescing assignment creates the instance on first access; later calls
			// return the same object.
			get { return _instance ?? (_instance = new BottomBarViewModels()); }
		}

		public ObservableCollection<TableType> List_Table_Type
		{
			get { return _List_Table_Type; }
			set
			{
				_List_Table_Type = value;
				OnPropertyChanged("List_Table_Type");
			}
		}

		public string Name_Of_Staff
		{
			get { return _Name_Of_Staff; }
			set
			{
				_Name_Of_Staff = value;
				OnPropertyChanged("Name_Of_Staff");
			}
		}

		public string Billb_Mobile_Server_Status
		{
			get { return _Billb_Mobile_Server_Status; }
			set
			{
				_Billb_Mobile_Server_Status = value;
				OnPropertyChanged("Billb_Mobile_Server_Status");
			}
		}

		public string Billb_Mobile_Server_QR_Status
		{
			get { return _Billb_Mobile_Server_QR_Status; }
			set
			{
				_Billb_Mobile_Server_QR_Status = value;
				OnPropertyChanged("Billb_Mobile_Server_QR_Status");
			}
		}

		public string Name_Of_Version
		{
			get { return _Name_Of_Version; }
			set
			{
				_Name_Of_Version = value;
				OnPropertyChanged("Name_Of_Version");
			}
		}

		public string Exp_Date
		{
			get { return _Exp_Date; }
			set
			{
				_Exp_Date = value;
				OnPropertyChanged("Exp_Date");
			}
		}

		public string Lorrovan_COM_Status
		{
			get { return _Lorrovan_COM_Status; }
			set
			{
				_Lorrovan_COM_Status = value;
				OnPropertyChanged("Lorrovan_COM_Status");
			}
		}

		public string Lorrovan_Board
		{
			get { return _Lorrovan_Board; }
			set
			{
				_Lorrovan_Board = value;
				OnPropertyChanged("Lorrovan_Board");
			}
		}

		public string Lorrovan_COM
		{
			get { return _Lorrovan_COM; }
			set
			{
				_Lorrovan_COM = value;
				OnPropertyChanged("Lorrovan_COM");
			}
		}

		/// <summary>
		/// Rewritten on every TimeUpdated event of the precise clock, with the value converted to
		/// local time.
		/// </summary>
		public DateTime Time_Server
		{
			get { return _Timer_Server; }
			set
			{
				_Timer_Server = value;
				OnPropertyChanged("Time_Server");
			}
		}

		/// <summary>
		/// These commands are assigned only in the constructor's non-designer branch, so they stay
		/// null in the XAML designer.
		/// </summary>
		public ICommand SelectTableTypeCommand { get; set; }
		public ICommand Windowloaded { get; set; }
		public ICommand Open_Chat_Browser { get; set; }
		public ICommand CheckUpdateCommand { get; set; }

		public ICommand Turn_On_Light { get; set; }
        public ICommand Payment_Turn_On_Light { get; set; }

        public TableType SelectedTableType
		{
			get { return _SelectedTableType; }
			set
			{
				_SelectedTableType = value;
				OnPropertyChanged("SelectedTableType");
			}
		}

		private BottomBarViewModels()
		{
			// In design mode nothing is set up: no database access, clock subscription or
			// commands, so the designer never opens the database.
			if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
			}
			else
			{
				Name_Of_Version = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
					.ToString();
				Status_Foreground =
					(Brush)new BrushConverter().ConvertFrom("#FFFFFF");
				Net_Foreground =
					(Brush)new BrushConverter().ConvertFrom("#FFFFFF");
				// The context is disposed as soon as the rows are copied into the collection, so
				// the items are no longer attached to a live context.
				using (var db = new BilliardsDatabaseEntities())
				{
					List_Table_Type = new ObservableCollection<TableType>(db.TableTypes);
				}

				// Khởi động PreciseClockService và subscribe events
				PreciseClockService.Instance.TimeUpdated += (t) =>
				{
					// t carries an offset; LocalDateTime converts it to the machine's zone before
					// it reaches the binding.
					Time_Server = t.LocalDateTime;
				};
				// Only logs whether the clock fell back to machine time or synced; no bound
				// property changes here.
				PreciseClockService.Instance.SyncStatusChanged += (isFallback) =>
				{
					if (isFallback)
						System.Console.WriteLine("⚠️ Fallback giờ máy");
					else
						System.Console.WriteLine("✅ Đồng bộ giờ NTP thành công");
				};

				// Runs when the window loads. The clock starts first, so CurrentTime is available
				// to the commands and the license check.
				Windowloaded = new RelayCommand<object>(p => true, p =>
				{
					// Khởi động đồng bộ giờ NTP
					PreciseClockService.Instance.Start();
					// The license check is started on a pool thread and not awaited; its outcome
					// arrives later through Exp_Date.
					Task.Run(() => CheckLicenseAsync());

					// Load cấu hình dọn vệ sinh
					var config = ConfigManager.LoadConfig();
					// IsUseCleaning is taken from the saved config on each load, not from the
					// database.
					IsUseCleaning = config.isUseCleaning;
				});

				Open_Chat_Browser = new RelayCommand<object>(p => true, async p =>
				{
					// Every click opens a new, non-modal chat window; earlier ones stay open.
					new ChatBrowser().Show();
				});

				// Lệnh thanh toán bật đèn dọn vệ sinh (có tính tiền)
				Payment_Turn_On_Light = new RelayCommand<object>(p => true, async p =>
				{
					// Settles the cleaning orders of the selected area in stages. It counts them
					// off the UI thread and asks for confirmation. It then closes them, marks them
					// paid and adds a zero-total Accumulate row in one save. Finally it sends
					// light-off commands, prints the receipt on the UI thread and refreshes the
					// home page. CanExecute always returns true, so the null check below is the
					// only guard on the area.
					try
					{
						// 1. Kiểm tra đã chọn khu vực (loại bàn)
						if (SelectedTableType == null)
						{
							MessageBox.Show("Vui lòng chọn khu vực trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
							return;
						}

						// Copied into locals so the background queries never read
						// SelectedTableType, which may change while they run.
						var selectedTableTypeId = SelectedTableType.Id;
						var selectedTableTypeName = SelectedTableType.Vn_Table_Name;

						// 2. Hiển thị thông tin chi tiết và xác nhận thanh toán
						var totalCleaningGames = 0;
						// The filter matches orders with IsFree 1, no Paid_Date, a table in the
						// chosen area and a note exactly equal to the text Turn_On_Light writes;
						// any other note text is not counted.
						await Task.Run(() =>
						{
							using (var db = new BilliardsDatabaseEntities())
							{
								var cleaningGames = from g in db.Game_Orders
								                    join t in db.Tables on g.Id_Table equals t.Id
								                    where g.IsFree == 1 && g.Note == "Bật Đèn Dọn Vệ Sinh" && g.Paid_Date == null && t.Id_Table_Type == selectedTableTypeId
								                    select g;

								totalCleaningGames = cleaningGames.Count();
							}
						});

						// Nothing to settle ends the command with an information box and no data
						// change.
						if (totalCleaningGames == 0)
						{
							MessageBox.Show("Không có bàn dọn vệ sinh nào cần thanh toán!",
								"Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
							return;
						}

						// Anything other than Yes ends the command before any write.
						var confirmResult = MessageBox.Show(
							$"Khu vực: {selectedTableTypeName}\n" +
							$"Tìm thấy {totalCleaningGames} bàn dọn vệ sinh chưa thanh toán.\n" +
							$"Tổng tiền: 0đ (Miễn phí)\n\n" +
							$"Bạn có muốn thanh toán tất cả không?",
							"Xác nhận thanh toán",
							MessageBoxButton.YesNo,
							MessageBoxImage.Question
						);

						if (confirmResult != MessageBoxResult.Yes)
							return;

						// 3. Thực hiện thanh toán
						var paymentResult = await Task.Run(() =>
						{
							// Both failure returns use the same tuple element names and types as
							// the success return, so the compiler infers one tuple type for the
							// lambda.
							using (var db = new BilliardsDatabaseEntities())
							{
								// One timestamp is used for End_Time, Paid_Date and the Accumulate
								// dates, so every record of this payment shares the same instant.
								var now = PreciseClockService.Instance.CurrentTime.DateTime;

								// 3.1. Lấy thông tin nhân viên đang thanh toán
								var loginViewModel = Application.Current.Dispatcher.Invoke(() =>
									Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels
								);
								// The login view model is read from application resources through
								// Dispatcher.Invoke because this code runs on a pool thread. The
								// sale staff Id wins over the login Id; with neither, the payment
								// is refused before any change.
								var currentStaffId = loginViewModel?.Id_Sale ?? loginViewModel?.Id_Login;
								// The name falls back the same way, then to a fixed placeholder
								// text.
								var currentStaffName = loginViewModel?.Name_Sale ?? loginViewModel?.Name_Login ?? "Không xác định";

								if (!currentStaffId.HasValue)
								{
									return (Success: false, Message: "Vui lòng đăng nhập trước!", AccumulateId: 0, Count: 0, StaffName: "", TableDetails: new List<(string, int)>(), TableMacAddresses: new List<string>());
								}

								// 3.2. Lấy danh sách bàn dọn vệ sinh cần thanh toán
								var cleaningGamesPayment = from g in db.Game_Orders
								                           join t in db.Tables on g.Id_Table equals t.Id
								                           where g.IsFree == 1
								                                 && g.Note == "Bật Đèn Dọn Vệ Sinh"
								                                 && g.Paid_Date == null
								                                 && t.Id_Table_Type == selectedTableTypeId
								                           select new
								                           {
									                           g.Id,
									                           g.Id_Table,
									                           g.Start_Time,
									                           g.End_Time,
									                           t.Vn_Table_Name,
									                           t.Table_Mac
								                           };

								// The query runs again instead of reusing the earlier count, so
								// the list reflects orders as they stand after the confirmation;
								// an empty list returns a failure without saving.
								var cleaningGamesList = cleaningGamesPayment.ToList();

								if (!cleaningGamesList.Any())
								{
									return (Success: false, Message: "Không có game nào cần thanh toán!", AccumulateId: 0, Count: 0, StaffName: "", TableDetails: new List<(string, int)>(), TableMacAddresses: new List<string>());
								}

								// 3.3. Tính tổng thời gian và đóng game (KHÔNG tính tiền)
								var tableIds = new List<int>();
								var tableDetails = new List<(string tableName, int minutes)>();
								var tableMacAddresses = new List<string>();

								foreach (var game in cleaningGamesList)
								{
									var minutes = 0;

									// Minutes round up from start to end, or to now while the
									// order is open: start 10:00:00 and now 10:12:30 give 12.5,
									// shown as 13. An order without Start_Time gets 0.
									if (game.Start_Time.HasValue)
									{
										var endTime = game.End_Time ?? now;
										minutes = (int)Math.Ceiling((endTime - game.Start_Time.Value).TotalMinutes);
									}

									// Cập nhật game order - đóng game nếu chưa đóng
									var gameOrder = db.Game_Orders.Find(game.Id);
									// Find loads the entity by key so it can be changed; the
									// anonymous projection above is read-only.
									if (gameOrder != null)
									{
										// Đóng game nếu chưa đóng
										if (!gameOrder.End_Time.HasValue)
										{
											// Only orders still open are closed here, with
											// Count_Minutes rounded up the same way as above.
											gameOrder.End_Time = now;
											gameOrder.Count_Minutes = (int)Math.Ceiling((now - gameOrder.Start_Time.Value).TotalMinutes);
										}

										// Đánh dấu thanh toán (miễn phí)
										gameOrder.Paid_Date = now;
										gameOrder.Id_Staff = currentStaffId;
										gameOrder.Type_Paid = 0; // 0 = Tất toán
										// Setting the state to Modified makes EF write every
										// column of the row on SaveChanges, not just the ones
										// changed above.
										db.Entry(gameOrder).State = EntityState.Modified;
									}

									// Despite its name, this list collects game order Ids; they
									// end up in the Accumulate's Id_Game.
									tableIds.Add(game.Id);
									tableDetails.Add((game.Vn_Table_Name, minutes));

							    // ✅ CHỈ tắt đèn nếu bàn chưa end_time (thực sự đã ngắt điện trước đó)
							    if (!game.End_Time.HasValue && !string.IsNullOrEmpty(game.Table_Mac))
							    {
								    // End_Time is read from the projection taken before the loop,
								    // so an order closed in this loop still counts as running and
								    // its light goes off. Orders already closed before payment,
								    // and tables without a Table_Mac, get no command.
								    tableMacAddresses.Add(game.Table_Mac);
									System.Console.WriteLine($"[Payment_Turn_On_Light] Bàn {game.Vn_Table_Name} đang chạy -> Sẽ tắt đèn ({game.Table_Mac})");
								}
							    else
							    {
								    System.Console.WriteLine($"[Payment_Turn_On_Light] Bàn {game.Vn_Table_Name} đã tắt -> BỎ QUA tắt đèn");
							    }
							}

								// 3.4. Tạo Accumulate record (tổng = 0 đồng do dọn vệ sinh miễn phí)
								var gameIdString = string.Join(",", tableIds) + "/:0";
								// Id_Game is the comma-joined order Ids plus the fixed suffix:
								// orders 41 and 42 give "41,42/:0". Every amount is zero and no
								// table or customer is set.
								var accumulate = new Accumulate
								{
									A_Start = 0,
									A_Minus = 0,
									A_Plus = 0,
									A_Current = 0,
									Id_Table = null,
									Id_Game = gameIdString,
									Id_Customer = null,
									Play_Paid = now,
									Play_Date = now,
									Discount = 0,
									Discount_Product = 0,
									Total_Price = 0, // Dọn vệ sinh không tính tiền
									Total_Game = 0,
									Total_Product = 0,
									Id_Event = null,
									Id_Product = "",
									Id_Staff = currentStaffId,
									Taxt_Game = 0,
									Taxt_Product = 0,
									Created_Date = now,
									Campaign_Id = null
								};

								// A single SaveChanges writes the order updates and the new
								// Accumulate together, and EF6 runs it in one transaction.
								// accumulate.Id is read after it and used as the receipt number.
								db.Accumulates.Add(accumulate);
								db.SaveChanges();

								return (Success: true, Message: "", AccumulateId: accumulate.Id, Count: cleaningGamesList.Count, StaffName: currentStaffName, TableDetails: tableDetails, TableMacAddresses: tableMacAddresses);
							}
						});

						// ✅ KIỂM TRA KẾT QUẢ THANH TOÁN TRƯỚC KHI TIẾP TỤC
						if (!paymentResult.Success)
						{
							// Hiển thị thông báo lỗi và KHÔNG in hóa đơn
							MessageBox.Show(paymentResult.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
							// A failure result stops here, before any light command, receipt or
							// refresh.
							return;
						}

						// 4. Gửi lệnh tắt đèn đến các bàn đã thanh toán (CHỈ gửi lệnh, KHÔNG gọi UI)
						if (paymentResult.TableMacAddresses.Count > 0)
						{
							// Commands go out on a pool thread. Each MAC goes to the wired sender
							// first, then after 100 ms to the wireless sender only while its port
							// reports open. A failure for one MAC is logged and the loop moves on
							// to the next.
							await Task.Run(async () =>
							{
								foreach (var tableMac in paymentResult.TableMacAddresses)
								{
									try
									{
										// Gửi lệnh qua cả 2 cổng serial (có dây và không dây)
										HomePageMVVM2025.Instance._serialWiredSender?.SendCommand(tableMac);
										System.Console.WriteLine($"[Payment_Turn_On_Light] Sent OFF command (Wired) to: {tableMac}");

										await Task.Delay(100); // Delay giữa 2 cổng

										if (HomePageMVVM2025.Instance.serialWireless?.IsOpen == true)
										{
											HomePageMVVM2025.Instance._serialWireLessSender?.SendCommand(tableMac);
											System.Console.WriteLine($"[Payment_Turn_On_Light] Sent OFF command (Wireless) to: {tableMac}");
										}
									}
									catch (Exception ex)
									{
										System.Console.WriteLine($"[Payment_Turn_On_Light] Error sending OFF command to {tableMac}: {ex.Message}");
									}
								}
							});
						}
						else
						{
							System.Console.WriteLine($"[Payment_Turn_On_Light] Không có bàn nào cần tắt đèn (tất cả đã tắt trước đó)");
						}

						// 5. ✅ IN HÓA ĐƠN (Sau khi UI thread hoàn thành)
						await Application.Current.Dispatcher.InvokeAsync(() =>
						{
							// Printing runs on the UI thread because PrintDialog and FlowDocument
							// are dispatcher-bound WPF objects. The print queue name comes from
							// the Fixed_Cost row whose Reason_Price is 2. With no such row or an
							// empty name, the dialog's default queue is used.
							try
							{
								// Lấy reason price và tên máy in
								string reasonPriceName = null;
								using (var db = new BilliardsDatabaseEntities())
								{
									// All Fixed_Cost rows are loaded, then filtered in memory.
									var reasonPrices = db.Fixed_Cost.ToList();
									var reasonCost = reasonPrices.FirstOrDefault(c => c.Reason_Price == 2);
									reasonPriceName = reasonCost?.Reason_Name;
								}

								// Tạo hóa đơn
								var invoice = CreateCleaningInvoice(
									paymentResult.AccumulateId,
									paymentResult.Count,
									paymentResult.StaffName,
									paymentResult.TableDetails
								);

								// Kiểm tra invoice có null không trước khi in
								if (invoice != null)
								{
									// A null invoice means CreateCleaningInvoice already showed
									// its own error. Printing is then skipped, but the success
									// message below still appears, since the payment is saved.
									PrintDialog printDialog = new PrintDialog();
									if (!string.IsNullOrEmpty(reasonPriceName))
									{
										// The named queue must exist on the local print server, or
										// the constructor throws and the catch below reports it as
										// a printing error.
										printDialog.PrintQueue = new PrintQueue(new PrintServer(), reasonPriceName);
									}
									IDocumentPaginatorSource idpSource = invoice;
									printDialog.PrintDocument(idpSource.DocumentPaginator, "Hóa Đơn Dọn Vệ Sinh");
								}

								// The second line of the final message depends on whether any
								// light-off command was sent.
								var lightsMessage = paymentResult.TableMacAddresses.Count > 0
									? $"\nĐã gửi lệnh tắt đèn cho {paymentResult.TableMacAddresses.Count} bàn."
									: $"\n(Không có bàn nào cần tắt đèn - tất cả đã tắt trước đó)";

								MessageBox.Show(
									$"Đã thanh toán thành công {paymentResult.Count} bàn dọn vệ sinh!{lightsMessage}\nSố hóa đơn: #{paymentResult.AccumulateId}",
									"Hoàn thành",
									MessageBoxButton.OK,
									MessageBoxImage.Information);
							}
							catch (Exception ex)
							{
								// Print errors only warn; the orders and Accumulate row are
								// already saved at this point.
								MessageBox.Show($"Lỗi khi in hóa đơn: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
							}
						});

						// 6. ✅ Refresh UI SAU KHI MỌI THỨ HOÀN THÀNH (tắt và di chuyển messages)
						await Task.Run(async () =>
						{
							// Đợi để đảm bảo serial messages đã được gửi (tắt và di chuyển)
							await Task.Delay(500);

							// After a 500 ms pause for the serial sends to finish, RefreshAllAsync
							// is started on the UI thread; the task it returns is not awaited
							// here.
							await Application.Current.Dispatcher.InvokeAsync(() =>
							{
								// Sử dụng RefreshAllAsync() để thực hiện đầy đủ logic: hiện bàn, refresh tiền và trạng thái serial
								HomePageMVVM2025.Instance?.RefreshAllAsync();
							});
						});
					}
					catch (Exception ex)
					{
						// Catches failures from the count, the save and any other step not handled
						// by an inner catch; it shows the error and logs the stack trace.
						MessageBox.Show($"Lỗi khi thanh toán dọn vệ sinh:\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
						System.Console.WriteLine($"[Payment_Turn_On_Light] Exception: {ex.Message}\n{ex.StackTrace}");
					}
				});

				SelectTableTypeCommand = new RelayCommand<TableType>(p => true,
					p =>
					{
						// A null parameter leaves the previous selection in place.
						if (p != null)
						{
							SelectedTableType = p;
						}
					});

				CheckUpdateCommand = new RelayCommand<object>(p => true, (p) =>
				{
					// ShowDialog blocks this command until the update window closes.
					UpdateWindow updateWindow = new UpdateWindow();
					updateWindow.ShowDialog();
				});

				// Bật đèn dọn vệ sinh cho các bàn trống trong khu vực đã chọn
				Turn_On_Light = new RelayCommand<object>(p => SelectedTableType != null, async p =>
				{
					// Opens a free cleaning order on every idle table of the selected area and
					// sends each one a light-on command. CanExecute already requires an area; the
					// check inside repeats it for cases where Execute runs without CanExecute.
					try
					{
						if (SelectedTableType == null)
						{
							MessageBox.Show("Vui lòng chọn khu vực trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
							return;
						}

						// Lấy thông tin nhân viên đang đăng nhập
						int? staffId = null;
						// Runs before any await, on the thread that invoked the command. Unlike
						// the payment command, only Id_Sale is used here, with no fallback to
						// Id_Login.
						var loginViewModel = Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
						staffId = loginViewModel?.Id_Sale;

						if (!staffId.HasValue)
						{
							MessageBox.Show("Vui lòng đăng nhập trước!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
							return;
						}

						var selectedTableTypeId = SelectedTableType.Id;
						var selectedTableTypeName = SelectedTableType.Vn_Table_Name;

						// Bật đèn dọn vệ sinh (tạo Game_Orders miễn phí và gửi lệnh bật đèn)
						var result = await Task.Run(() =>
						{
							// Reading, sending and inserting all run on a pool thread; the
							// anonymous result carries the counts and new table Ids back.
							using (var db = new BilliardsDatabaseEntities())
							{
								int countTurned = 0;
								int countSkipped = 0;
								List<int> tableIds = new List<int>();

								// Lấy tất cả bàn thuộc khu vực này
								var tables = (from t in db.Tables
								              where t.Id_Table_Type == selectedTableTypeId
								              select new
								              {
									              t.Id,
									              t.Vn_Table_Name,
									              t.Mobile_Mac
								              }).ToList();

								// An area with no tables returns a failure, shown as an
								// information box.
								if (tables.Count == 0)
								{
									return new { Success = false, Message = $"Không có bàn nào thuộc khu vực {selectedTableTypeName}!", CountTurned = 0, CountSkipped = 0, TableIds = tableIds };
								}

								// A table counts as busy when any of its orders has no End_Time,
								// whether free or paid. Contains over this list becomes an IN
								// filter in the SQL.
								var tableIdList = tables.Select(t => t.Id).ToList();

								// Kiểm tra và tạo game order cho bàn trống
								var existingTableIds = (from g in db.Game_Orders
								                        where tableIdList.Contains((int)g.Id_Table) && g.End_Time == null
								                        select g.Id_Table).Distinct().ToList();

								// Tạo Game_Orders mới cho các bàn trống
								var now = PreciseClockService.Instance.CurrentTime.DateTime;
								// Every new order in this batch shares the same start and creation
								// time.
								var gameOrdersToCreate = new List<Game_Orders>();

								foreach (var table in tables)
								{
									// Nếu đã có game, bỏ qua bàn đó
									if (existingTableIds.Contains(table.Id))
									{
										// Busy tables get neither an order nor a command; they
										// only raise the skipped count.
										countSkipped++;
										System.Console.WriteLine($"[Turn_On_Light] Bỏ qua bàn {table.Vn_Table_Name} - Đang có game chơi");
										continue;
									}

									// Gửi lệnh bật đèn qua COM hoặc Mobile
									if (!string.IsNullOrEmpty(table.Mobile_Mac))
									{
										// The command is sent inside the loop, before the orders
										// are saved below, and goes to Mobile_Mac, whereas payment
										// sends to Table_Mac. A table without Mobile_Mac still
										// gets an order. A send error is logged and the table
										// still counts as turned on.
										try
										{
											HomePageMVVM2025.Instance._serialWiredSender?.SendCommand(table.Mobile_Mac);
											if (HomePageMVVM2025.Instance.serialWireless?.IsOpen == true)
											{
												HomePageMVVM2025.Instance._serialWireLessSender?.SendCommand(table.Mobile_Mac);
											}
											System.Console.WriteLine($"[Turn_On_Light] Đã gửi lệnh bật đèn cho bàn {table.Vn_Table_Name} ({table.Mobile_Mac})");
										}
										catch (Exception ex)
										{
											System.Console.WriteLine($"[Turn_On_Light] Lỗi gửi lệnh cho bàn {table.Vn_Table_Name}: {ex.Message}");
										}
									}
									// Tạo Game_Orders không tính phí
									gameOrdersToCreate.Add(new Game_Orders
									{
										Id_Table = table.Id,
										Start_Time = now,
										End_Time = null, // Chưa kết thúc
										Count_Minutes = 0,
										Price_Unit = 0,
										Price_Game = 0, // Không tính tiền
										Id_Customer = null,
										Id_Staff = staffId,
										Created_Date = now,
										Note = "Bật Đèn Dọn Vệ Sinh", // ✅ Đánh dấu để dễ nhận diện
										IsFree = 1,
										Type_Paid = 0
									});
									// Only tables that received a new order are listed; the UI
									// step later starts their timers.
									tableIds.Add(table.Id);
									countTurned++;
								}

								// Bulk insert Game_Orders
								if (gameOrdersToCreate.Count > 0)
								{
									// All new orders go in with one AddRange and one SaveChanges;
									// when every table was busy nothing is saved.
									db.Game_Orders.AddRange(gameOrdersToCreate);
									db.SaveChanges();
								}

								string message = $"Đã bật đèn dọn vệ sinh:\n" +
								                 $"- Số bàn đã bật: {countTurned}\n" +
								                 $"- Số bàn bỏ qua (đang có game): {countSkipped}";

								// This anonymous type must keep the same member names and types as
								// the failure return above, so both returns share one type.
								return new { Success = true, Message = message, CountTurned = countTurned, CountSkipped = countSkipped, TableIds = tableIds };
							}
						});

						if (!result.Success)
						{
							// The failure message is shown with an information icon rather than an
							// error.
							MessageBox.Show(result.Message, "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
							return;
						}

						// The result is shown before the home page timers are started below.
						MessageBox.Show(result.Message, "Hoàn thành", MessageBoxButton.OK, MessageBoxImage.Information);

						// Cập nhật UI home - mở timer và gửi lệnh bật đèn cho các bàn
						await Application.Current.Dispatcher.InvokeAsync(async () =>
						{
							// ✅ Gửi lệnh bật đèn và mở timer cho từng bàn
							foreach (var tableId in result.TableIds)
							{
								// Each new table is looked up in the home page list. A table
								// missing there is skipped. Its timer starts only if it has one,
								// then TableIsStart updates its state.
								var tableItem = HomePageMVVM2025.Instance.List_Table_Item.FirstOrDefault(t => t.Id == tableId);
								if (tableItem != null)
								{
									// Start timer
									if (tableItem.Timer != null)
									{
										tableItem.Timer.Start();
										System.Console.WriteLine($"[Turn_On_Light] Timer started for table {tableId}");
									}

									// Cập nhật trạng thái và gửi lệnh đèn
									HomePageMVVM2025.Instance.TableIsStart(tableItem);
								}
							}

							// ✅ Refresh tiền chính xác sau khi bật đèn
							await HomePageMVVM2025.Instance.RefreshTableMoneyOnlyAsync();
						});
					}
					catch (Exception ex)
					{
						// Catches failures from the lookup, the send loop and the save; counts and
						// new orders from a failed save are lost with the exception.
						MessageBox.Show($"Lỗi khi bật đèn dọn vệ sinh:\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
						System.Console.WriteLine($"[Turn_On_Light] Exception: {ex.Message}\n{ex.StackTrace}");
					}
				});
			}
		}

		/// <summary>
		/// Tạo hóa đơn thanh toán dọn vệ sinh (miễn phí)
		/// </summary>
		private FlowDocument CreateCleaningInvoice(int invoiceId, int tableCount, string staffName, List<(string tableName, int minutes)> tableDetails)
		{
			// Builds a narrow receipt document. On any exception it logs, shows a message box and
			// returns null instead of the document.
			FlowDocument fc = new FlowDocument();

			try
			{
				using (var db = new BilliardsDatabaseEntities())
				{
					// SingleOrDefault expects at most one Club_Info row. With none, name, address
					// and hotline become empty strings; with more than one it throws and the catch
					// below handles it.
					var clubInfo = db.Club_Info.SingleOrDefault();
					string clubName = clubInfo?.Club_Name ?? "";
					string lorrovanCom = clubInfo?.Club_Address ?? "";
					string lorrovanBoard = clubInfo?.Club_Hotline ?? "";

					// Club_Logo is converted to int and only compared with zero. Zero or no value
					// selects the wide layout, 270 units and 44-character break lines; anything
					// else selects 165 units and 32 characters.
					int logoSize = clubInfo != null && clubInfo.Club_Logo != null
						? Convert.ToInt32(clubInfo.Club_Logo)
						: 0;

					double width = logoSize == 0 ? 270 : 165;
					int descLength = logoSize == 0 ? 44 : 32;

				// Page, column and maximum width are all set to the same value, so the document
				// lays out as one column of that width.
				fc.PageWidth = width;
				fc.ColumnWidth = width;
				fc.MaxPageWidth = width;
				fc.FontWeight = FontWeights.SemiBold;
				fc.PagePadding = new System.Windows.Thickness(3);
				fc.ColumnGap = 0;
				fc.FontFamily = new System.Windows.Media.FontFamily("Courier New");

				Section sec = new Section();

				// Header - Thông tin CLB
				System.Windows.Documents.Paragraph p_Header_ClubName = new System.Windows.Documents.Paragraph
				{
					FontSize = 13,
					Margin = new System.Windows.Thickness(0, 0, 0, 3),
					TextAlignment = System.Windows.TextAlignment.Center,
					FontWeight = FontWeights.Bold
				};

			// This paragraph holds the receipt title, number and current clock time, yet it is
			// added after the club name and address paragraphs.
			p_Header_ClubName.Inlines.Add(new Run("HÓA ĐƠN DỌN VỆ SINH") { FontSize = 14 });
			p_Header_ClubName.Inlines.Add(new LineBreak());
			p_Header_ClubName.Inlines.Add(new Run($"#{invoiceId}") { FontSize = 12, FontWeight = FontWeights.Normal });
			p_Header_ClubName.Inlines.Add(new LineBreak());
			p_Header_ClubName.Inlines.Add(new Run(PreciseClockService.Instance.CurrentTime.DateTime.ToString("dd/MM/yyyy HH:mm")) { FontSize = 11, FontWeight = FontWeights.Normal });

			System.Windows.Documents.Paragraph p1 = new System.Windows.Documents.Paragraph
			{
				FontSize = 12,
				Margin = new System.Windows.Thickness(0, 0, 0, 3),
				TextAlignment = System.Windows.TextAlignment.Center,
				FontWeight = FontWeights.Bold
			};
			p1.Inlines.Add(new Run(clubName.ToUpper()));

			System.Windows.Documents.Paragraph p2 = new System.Windows.Documents.Paragraph
			{
				FontSize = 11,
				Margin = new System.Windows.Thickness(0, 3, 0, 3),
				TextAlignment = System.Windows.TextAlignment.Left
			};
			p2.Inlines.Add($"Địa chỉ: {lorrovanCom}");
			p2.Inlines.Add(new LineBreak());
			p2.Inlines.Add($"Hotline: {lorrovanBoard}");
			p2.Inlines.Add(new LineBreak());
			// Break lines are drawn by the shared helper at descLength characters, matching the
			// chosen width.
			p2.Inlines.Add(BillPrintingHelpers.CreateBreakLine(descLength));

			// Thông tin nhân viên
			System.Windows.Documents.Paragraph p3 = new System.Windows.Documents.Paragraph
			{
				FontSize = 11,
				Margin = new System.Windows.Thickness(0, 2, 0, 2),
				TextAlignment = System.Windows.TextAlignment.Left
			};
			p3.Inlines.Add($"Thu ngân: {staffName}");
			p3.Inlines.Add(new LineBreak());
			p3.Inlines.Add($"Số bàn: {tableCount}");
			p3.Inlines.Add(new LineBreak());
			p3.Inlines.Add(BillPrintingHelpers.CreateBreakLine(descLength));

			// Danh sách bàn
			System.Windows.Documents.Paragraph p4 = new System.Windows.Documents.Paragraph
			{
				FontSize = 11,
				Margin = new System.Windows.Thickness(0, 2, 0, 2),
				TextAlignment = System.Windows.TextAlignment.Left
			};
			p4.Inlines.Add(new Run("DANH SÁCH BÀN DỌN VỆ SINH") { FontWeight = FontWeights.Bold });
			p4.Inlines.Add(new LineBreak());
			p4.Inlines.Add(BillPrintingHelpers.CreateBreakLine(descLength));

			int totalMinutes = 0;
			int stt = 0;
			foreach (var table in tableDetails)
			{
				stt++;
				totalMinutes += table.minutes;
				p4.Inlines.Add($"{stt}. {table.tableName} - {table.minutes} phút");
				p4.Inlines.Add(new LineBreak());
			}
			p4.Inlines.Add(BillPrintingHelpers.CreateBreakLine(descLength));

			// Tổng kết
			System.Windows.Documents.Paragraph p5 = new System.Windows.Documents.Paragraph
			{
				FontSize = 11,
				Margin = new System.Windows.Thickness(0, 2, 0, 3),
				TextAlignment = System.Windows.TextAlignment.Left
			};
			p5.Inlines.Add($"Tổng thời gian: {totalMinutes} phút");
			p5.Inlines.Add(new LineBreak());
			p5.Inlines.Add(new Run("Tổng tiền: 0đ (Miễn phí)") { FontWeight = FontWeights.Bold, FontSize = 12 });
			p5.Inlines.Add(new LineBreak());
			p5.Inlines.Add(BillPrintingHelpers.CreateBreakLine(descLength));

			System.Windows.Documents.Paragraph p6 = new System.Windows.Documents.Paragraph
			{
				FontSize = 11,
				Margin = new System.Windows.Thickness(0, 3, 0, 0),
				TextAlignment = System.Windows.TextAlignment.Center,
				FontStyle = FontStyles.Italic
			};
			p6.Inlines.Add("Cảm ơn quý khách!"); 
			p6.Inlines.Add(new LineBreak());
			p6.Inlines.Add($"PM Quản Lý Billiards Tắt/Bật Đèn Tự Động"); 
			p6.Inlines.Add(new LineBreak());
			p6.Inlines.Add(new Run("http://cue-software.example - 0123.45.678") { FontSize = 10 });

			// The order of these adds sets the printed order: club name, address, title block,
			// staff, table list, totals, footer.
			sec.Blocks.Add(p1);
			sec.Blocks.Add(p2);
			sec.Blocks.Add(p_Header_ClubName);
			sec.Blocks.Add(p3);
			sec.Blocks.Add(p4);
			sec.Blocks.Add(p5);
			sec.Blocks.Add(p6);

				fc.Blocks.Add(sec);

				return fc;
			}
			}
			catch (Exception ex)
			{
				// The caller runs on the dispatcher, so this message box appears on the UI thread;
				// the caller checks for the null result.
				System.Console.WriteLine($"[CreateCleaningInvoice] Error: {ex.Message}");
				MessageBox.Show($"Lỗi tạo hóa đơn dọn vệ sinh: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
				// Trả về null nếu có lỗi
				return null;
			}
		}

		private string GetComputerId()
		{
			// Asks WMI for Win32_Processor and returns the processorID of the first instance
			// enumerated. A missing property or value, or no instances, gives UNKNOWN.
			ManagementClass mc = new ManagementClass("win32_processor");
			var moc = mc.GetInstances();
			foreach (ManagementObject mo in moc)
			{
				return mo.Properties["processorID"]?.Value?.ToString() ?? "UNKNOWN";
			}
			return "UNKNOWN";
		}

		/// <summary>
		/// Checks the license with the server and fills Exp_Date. A reachable server with status 1
		/// gives the server date. Any exception falls back to the stored Reg_End, and a failing
		/// fallback gives a fixed message.
		/// </summary>
		private async Task CheckLicenseAsync()
		{
			try
			{
				// Reads the single stored server account; without one, the check stops with a
				// message and no request is made.
				var acc = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();
				if (acc == null)
				{
				    Exp_Date = "Chưa có tài khoản máy chủ.";
				    return;
				}

				// Posts the account as a form body and expects JSON back; Timeout is 5000 ms.
				var request = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("billiards-login"));
				request.Method = "POST";
				request.Timeout = 5000;

				string postData =
					$"account_name={acc.Account_Name}&account_pass={acc.Account_Password}";
				byte[] data = Encoding.UTF8.GetBytes(postData);

				request.ContentType = "application/x-www-form-urlencoded";
				request.Accept = "application/json";
				request.ContentLength = data.Length;

				using (var stream = await request.GetRequestStreamAsync())
				{
					await stream.WriteAsync(data, 0, data.Length);
				}

				using (var response = await request.GetResponseAsync())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					string result = await reader.ReadToEndAsync();
					// Only status 1 counts as verified; any other value shows the unverified
					// message.
					var json = JsonConvert.DeserializeObject<Cus_Server_Account>(result);

					if (json.status == 1)
					{
						{
							// Both dates are parsed with the current culture, so the server's text
							// must match that culture's date pattern or the parse throws into the
							// catch.
							var regEnd = DateTime.Parse(json.reg_end, System.Globalization.CultureInfo.CurrentCulture);
							var timeServer = DateTime.Parse(json.time_server, System.Globalization.CultureInfo.CurrentCulture);

							// Reg_End is kept as text from DateTime.ToString(), so it follows the
							// current culture's default pattern. It is saved only when that text
							// changes, so repeat checks with an unchanged date write nothing.
							if (acc.Reg_End != regEnd.ToString())
							{
								acc.Reg_End = regEnd.ToString();
								DataProvider.Ins.Data.SaveChanges();
							}

							Exp_Date = $"Bản Quyền Sử Dụng Đến : {regEnd:dd/MM/yyyy}";

							// Cập nhật Device ID nếu chưa có
							if (string.IsNullOrWhiteSpace(json.device_id))
							{
								// Runs only when the server reports an empty device_id.
								await UpdateDeviceIdAsync(acc);
							}
						}
					}
					else
					{
						Exp_Date = "Bản Quyền Chưa Được Xác Thực.";
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Lỗi kiểm tra bản quyền: " + ex.Message);
				try
				{
					// The account is read again because the one from the try block is out of scope
					// here.
					var acc = DataProvider.Ins.Data.Server_Accounts.SingleOrDefault();
					// Sử dụng thời gian chuẩn từ PreciseClockService thay vì DateTime.Now
					var localTime = PreciseClockService.Instance.CurrentTime;

					if (acc != null)
					{
						var vi = new System.Globalization.CultureInfo("vi-VN");
						// The stored text is parsed with vi-VN rules, day before month. A date
						// shown this way comes from the local record and carries the (CXT) suffix.
						var fallbackDate = DateTime.Parse(acc.Reg_End, vi);
						Exp_Date = $"Bản Quyền Sử Dụng Đến : {fallbackDate:dd/MM/yyyy} (CXT)";
					}
				}
				catch
				{
					// Reached when the account read or the parse fails.
					Exp_Date = "Không thể xác định bản quyền.";
				}
			}
		}

		/// <summary>
		/// Sends the processor ID with the account and stored end date to the update-device
		/// endpoint. The response body is read and discarded, and any failure is only logged.
		/// </summary>
		private async Task UpdateDeviceIdAsync(Server_Accounts acc)
		{
			try
			{
				string deviceId = GetComputerId();
				var request = (HttpWebRequest)WebRequest.Create(ServerEndpoints.Api("update-device"));
				request.Method = "POST";
				request.Timeout = 5000;
				// Reg_End must match day/month/year with a 12-hour clock and AM/PM designator in
				// the current culture; any other shape throws before the request is sent.
				var dt = DateTime.ParseExact(acc.Reg_End, "dd/MM/yyyy hh:mm:ss tt",
					System.Globalization.CultureInfo.CurrentCulture);

				string postData =
					$"account_name={acc.Account_Name}&account_pass={acc.Account_Password}&device_id={deviceId}&end_date={dt:yyyy-MM-ddTHH:mm:ss}";
				var data = Encoding.UTF8.GetBytes(postData);

				request.ContentType = "application/x-www-form-urlencoded";
				request.Accept = "application/json";
				request.ContentLength = data.Length;

				using (var stream = await request.GetRequestStreamAsync())
				{
					await stream.WriteAsync(data, 0, data.Length);
				}

				using (var response = await request.GetResponseAsync())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					string result = await reader.ReadToEndAsync();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Lỗi cập nhật DeviceID: " + ex.Message);
			}
		}
	}
}
