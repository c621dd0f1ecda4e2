using Lorrovan.Models;
using Lorrovan.Services;
using Google.Apis.Logging;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static System.Net.WebRequestMethods;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        async Task HandleAddProduct(Received_Data rs)
        {
            // ✅ STEP 1: SAVE TO DATABASE FIRST, BEFORE ANY NOTIFICATION
            bool saveSuccess = false;
            try
            {
                using (var db = new BilliardsDatabaseEntities())
                {
                    int idTable = Convert.ToInt32(rs.Id_Table);
                    var tableName = "Không Xác Định";
                    _tableCache.TryGetValue(idTable, out Lorrovan.Models.Table table);
                    if (table != null)
                    {
                        tableName = table.Vn_Table_Name;
                    }
                    var appIdUser = rs.NickName.Replace("-app-flutter", "");
                    int id_Staff = 1000;
                    string staff_Name = "Unknown";
                    User user_ = db.Users.FirstOrDefault(c => c.Account == appIdUser);
                    if (user_ != null)
                    {
                        id_Staff = user_.Id;
                        staff_Name = user_.Real_Name;
                    }  
                    var listProductBar = new List<Ouput_Orders>();
                    var listProductKitchen = new List<Ouput_Orders>();
                    var listProductCall = new List<Ouput_Orders>();
                    var listProductKitchenAndCash = new List<Ouput_Orders>();
                    var listProductBarAndCash = new List<Ouput_Orders>();
                    var listProductAll = new List<Ouput_Orders>();
                    var productIds = rs.List_Ouput_Order.Select(x => x.Id_Product).Distinct().ToList();

                    var productCategoriesDict = db.Product_Categorys
                        .Where(p => productIds.Contains(p.Id))
                        .ToDictionary(p => p.Id);
                    foreach (var item in rs.List_Ouput_Order)
                    { 
                        if (item.Active == 0) listProductBar.Add(item);
                        else if (item.Active == 1) listProductCall.Add(item);
                        else if (item.Active == 3) listProductKitchen.Add(item);
                        else if (item.Active == 4) listProductBarAndCash.Add(item);
                        else if (item.Active == 5) listProductKitchenAndCash.Add(item);
                        else { 
                            listProductKitchen.Add(item);
                            listProductCall.Add(item);
                            listProductBar.Add(item);
                            listProductBarAndCash.Add(item);
                            listProductKitchenAndCash.Add(item); 
                        }
                        listProductAll.Add(item);

                        if (productCategoriesDict.TryGetValue(item.Id_Product.Value, out Product_Categorys productCategories))
                        {
                            productCategories.Quantity = productCategories.Quantity - item.Product_Quantity;
                            _productCache[productCategories.Id] = productCategories;
                        }
                    }
                    var existingOrdersDict = db.Ouput_Orders
                        .Where(c => c.Id_Table == idTable && c.Paid_Date == null && c.Id_Game == null && c.Product_Quantity != 0)
                        .GroupBy(x => x.Id_Product)
                        .Select(g => g.OrderByDescending(o => o.Created_Date).FirstOrDefault())
                        .Where(x => x != null)
                        .ToDictionary(x => x.Id_Product);

                    foreach (var item in rs.List_Ouput_Order)
                    {
                        if (existingOrdersDict.TryGetValue(item.Id_Product, out Ouput_Orders existingOrder))
                        {
                            existingOrder.Product_Quantity += item.Product_Quantity;
                            existingOrder.Product_Price += item.Product_Price;
                            existingOrder.Id_Staff = id_Staff;
                            existingOrder.Status = id_Staff;
                            existingOrder.Staff_Name = staff_Name;
                        }
                        else {
                            var newOrder = new Ouput_Orders
                            {
                                Id_Product = item.Id_Product,
                                Id_Staff = id_Staff,
                                Id_Table = idTable,
                                Id_Game = item.Id_Game,
                                Product_Name = item.Product_Name,
                                Price_Unit = item.Price_Unit,
                                Product_Price = item.Product_Price,
                                Product_Quantity = item.Product_Quantity,
                                Created_Date = PreciseClockService.Instance.CurrentTime.DateTime,
                                Status = id_Staff,
                                Staff_Name = staff_Name                                };
                            db.Ouput_Orders.Add(newOrder);
                        }
                    }
                    await db.SaveChangesAsync();
                    saveSuccess = true;

                    // ✅ STEP 2: SEND WPF NOTIFICATION SECOND (after save succeeds)
                    EmitWpfAsync(new Received_Data
                    {
                        NickName = _nickname,
                        My_NickName = rs.NickName,
                        Room = _room,
                        Prop = "addproduct",
                        Status = true
                    });
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        HomePageMVVM2025.Instance.RefreshTableDatabase(idTable);
                    }, System.Windows.Threading.DispatcherPriority.Background);


                    await SendFirebaseNotification(
                        NotificationType.ProductOrdered,
                        idTable,
                        tableName,
                        staff_Name,  // Real_Name lookup
                        new Dictionary<string, object>
                        {
                            { "ProductCount", rs.List_Ouput_Order.Count },
                            { "Items", string.Join(", ",
                                rs.List_Ouput_Order
                                    .Take(4)
                                    .Select(o => $"{o.Product_Name} x{o.Product_Quantity}"))
                                + (rs.List_Ouput_Order.Count > 4 ? $" và {rs.List_Ouput_Order.Count - 4} món khác" : "") }
                        }
                    );


                    // ✅ STEP 3: PRINTING LAST
                    PrintProductReceipts(db, listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, rs.NickName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HandleAddProduct-Background] Error: {ex.Message}");
                // ✅ Emit error notification
                if (!saveSuccess)
                {
                    EmitWpfAsync(new Received_Data
                    {
                        NickName = _nickname,
                        My_NickName = rs.NickName,
                        Room = _room,
                        Prop = "addproduct",
                        Status = false,
                        Err_Content = "Không lưu được order: " + ex.Message
                    });
                }
            }
        }

#if DUPLICATE_MEMBER
        private void PrintProductReceipts(BilliardsDatabaseEntities db, List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductAll, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, List<Ouput_Orders> listProductCall, int idTable, string tableName, string printerName)
        {
            var printerBar = db.Printer_Reason.FirstOrDefault(c => c.Id == 3);
            var printerKitchen = db.Printer_Reason.FirstOrDefault(c => c.Id == 17);
            var printerBar2 = db.Printer_Reason.FirstOrDefault(c => c.Id == 2);
            var printerCash2 = db.Printer_Reason.FirstOrDefault(c => c.Id == 18);
            var printerKitchen3 = db.Printer_Reason.FirstOrDefault(c => c.Id == 17);
            var printerCash3 = db.Printer_Reason.FirstOrDefault(c => c.Id == 2);
            var printerCode = db.Printer_Reason.FirstOrDefault(c => c.Id == 7);
            var printerCash = db.Printer_Reason.FirstOrDefault(c => c.Id == 19);


            // ✅ PRINT BAR (Active == 0)
            if (listProductBar.Any())
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerBar.Reason_Name);
                            var flowDocument = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductBar, tableName, "BAR");
                            if (flowDocument != null)
                            {
                                var documentSource = (IDocumentPaginatorSource)flowDocument;
                                for (int i = 0; i < printerBar.CopyNumber; i++)
                                {
                                    printDialog.PrintDocument(documentSource.DocumentPaginator, $"Bar_{i + 1}");
                                }
                                Console.WriteLine($"[PrintBar] ✓ Printed {printerBar.CopyNumber} copies");
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex) { Console.WriteLine($"[PrintBar] Error: {ex.Message}"); }
                });
            }

            // ✅ PRINT KITCHEN (Active == All OR 3)
            if (listProductKitchen.Any())
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerKitchen.Reason_Name);
                            var flowDocument = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductKitchen, tableName, "BẾP");
                            if (flowDocument != null)
                            {
                                var documentSource = (IDocumentPaginatorSource)flowDocument;
                                for (int i = 0; i < printerKitchen.CopyNumber; i++)
                                {
                                    printDialog.PrintDocument(documentSource.DocumentPaginator, $"Kitchen_{i + 1}");
                                }
                                Console.WriteLine($"[PrintKitchen] ✓ Printed {printerKitchen.CopyNumber} copies");
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex) { Console.WriteLine($"[PrintKitchen] Error: {ex.Message}"); }
                });
            }

            // ✅ PRINT BOTH BAR AND CASH (Active == 4 OR All)
            if (listProductBarAndCash.Any())
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialogBar = new PrintDialog();
                            printDialogBar.PrintQueue = new PrintQueue(new PrintServer(), printerBar2.Reason_Name);
                            var flowDocumentBar = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductBarAndCash, tableName, "BAR");
                            if (flowDocumentBar != null)
                            {
                                var documentSourceBar = (IDocumentPaginatorSource)flowDocumentBar;
                                for (int i = 0; i < printerBar2.CopyNumber; i++)
                                {
                                    printDialogBar.PrintDocument(documentSourceBar.DocumentPaginator, $"Bar_{i + 1}");
                                }
                            }
                            var printDialogCash = new PrintDialog();
                            printDialogCash.PrintQueue = new PrintQueue(new PrintServer(), printerCash2.Reason_Name);
                            var flowDocumentCash = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductBarAndCash, tableName, "THU NGÂN");
                            if (flowDocumentCash != null)
                            {
                                var documentSourceCash = (IDocumentPaginatorSource)flowDocumentCash;
                                for (int i = 0; i < printerCash2.CopyNumber; i++)
                                {
                                    printDialogCash.PrintDocument(documentSourceCash.DocumentPaginator, $"Cash_{i + 1}");
                                }
                            }
                            Console.WriteLine($"[PrintBarAndCash] ✓ Bar: {printerBar2.CopyNumber} copies, Cash: {printerCash2.CopyNumber} copies");
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex) { Console.WriteLine($"[PrintBarAndCash] Error: {ex.Message}"); }
                });
            }


            // ✅ PRINT BOTH KITCHEN AND CASH (Active == 5 OR All)
            if (listProductKitchenAndCash.Any())
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialogKitchen = new PrintDialog();
                            printDialogKitchen.PrintQueue = new PrintQueue(new PrintServer(), printerKitchen3.Reason_Name);
                            var flowDocumentKitchen = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductKitchenAndCash, tableName, "BAR");
                            if (flowDocumentKitchen != null)
                            {
                                var documentSourceKitchen = (IDocumentPaginatorSource)flowDocumentKitchen;
                                for (int i = 0; i < printerBar2.CopyNumber; i++)
                                {
                                    printDialogKitchen.PrintDocument(documentSourceKitchen.DocumentPaginator, $"Bar_{i + 1}");
                                }
                            }
                            var printDialogCash = new PrintDialog();
                            printDialogCash.PrintQueue = new PrintQueue(new PrintServer(), printerCash3.Reason_Name);
                            var flowDocumentCash = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductKitchenAndCash, tableName, "THU NGÂN");
                            if (flowDocumentCash != null)
                            {
                                var documentSourceCash = (IDocumentPaginatorSource)flowDocumentCash;
                                for (int i = 0; i < 1; i++)
                                {
                                    printDialogCash.PrintDocument(documentSourceCash.DocumentPaginator, $"Cash_{i + 1}");
                                }
                            }
                            Console.WriteLine($"[PrintBarAndCash] ✓ Bar: {printerBar2.CopyNumber} copies, Cash: {printerCash3.CopyNumber} copies");
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex) { Console.WriteLine($"[PrintBarAndCash] Error: {ex.Message}"); }
                });
            }


            // ✅ PRINT CODE TAGS (Active == 0)
            _ = Task.Run(() =>
            {
                try
                {
                    foreach (var item in listProductBar)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerCode.Reason_Name);
                            var flowDocument = CreateFlowDocumentTag(printerName.Replace("-app-flutter", ""), item, idTable);
                            if (flowDocument != null)
                            {
                                var documentSource = (IDocumentPaginatorSource)flowDocument;
                                for (int i = 0; i < printerCode.CopyNumber; i++)
                                {
                                    printDialog.PrintDocument(documentSource.DocumentPaginator, $"Tag_{item.Id}_{i + 1}");
                                }
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    Console.WriteLine($"[PrintCode] ✓ Printed {printerCode.CopyNumber} tags per product");
                }
                catch (Exception ex) { Console.WriteLine($"[PrintCode] Error: {ex.Message}"); }
            });

            // ✅ PRINT ONLY PRODUCTS WITH Active == 1 (CALL)
            if (listProductCall.Any())
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), printerCash.Reason_Name);
                            var flowDocument = CreateFlowDocument(printerName.Replace("-app-flutter", ""), idTable, listProductCall, tableName,"CLB");
                            if (flowDocument != null)
                            {
                                var documentSource = (IDocumentPaginatorSource)flowDocument;
                                for (int i = 0; i < printerCash.CopyNumber; i++)
                                {
                                    printDialog.PrintDocument(documentSource.DocumentPaginator, $"Cash_{i + 1}");
                                }
                                Console.WriteLine($"[PrintCash] ✓ Printed {printerCash.CopyNumber} copies");
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex) { Console.WriteLine($"[PrintCash] Error: {ex.Message}"); }
                });
            }
        }
#endif

    }
}
