/*
 * Reads printer settings from Fixed_Cost rows whose Reason_Price is 0 to 3. Each row's Reason_Name
 * holds a printer name and Copy_Number holds a copy count, which is 1 when null. For each slot
 * that has a printer name and products to print, the method starts a print job on the thread pool.
 * Every job gets all five product lists, and the slot number tells the print method which slip to
 * make. Slot 2 is used together with slot 0 or slot 1 for pay-now slips, and it prints a cashier
 * slip by itself only when neither slot 0 nor slot 1 has a printer name. The jobs run at the same
 * time. The method logs how many were started and returns without waiting for them.
 */
using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Windows;
using System.Net.WebSockets;
using System.Threading.Tasks;
using SocketIOClient;
using SocketIOClient.Transport;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;
using QRCoder;
namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        public async Task PrintProductReceipts(BilliardsDatabaseEntities db, List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductCall, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, int idTable, string tableName, string printerName)
        {
            try
            {
                // ToList runs the query first, and the dictionary is built in memory after that.
                // Two rows with the same Reason_Price make ToDictionary throw, and the catch then
                // logs the error before any job is started.
                var printerConfigs = db.Fixed_Cost
                      .Where(c => c.Reason_Price >= 0 && c.Reason_Price <= 3)
                      .Select(c => new { c.Reason_Price, c.Reason_Name, CopyNumber = c.Copy_Number ?? 1 })
                      .ToList()
                      .ToDictionary(x => x.Reason_Price, x => new { x.Reason_Name, x.CopyNumber });

                var printTasks = new List<Task>();

                // Each branch uses its own out variable, so each lambda captures the settings of
                // its own slot.
                if (printerConfigs.TryGetValue(0, out var printerBar) && !string.IsNullOrEmpty(printerBar.Reason_Name) && listProductBar.Count > 0)
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductSlip(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 0, printerBar.Reason_Name, printerName, printerBar.CopyNumber);
                    }));
                }

                if (printerConfigs.TryGetValue(1, out var printerKitchen) && !string.IsNullOrEmpty(printerKitchen.Reason_Name) && listProductKitchen.Count > 0)
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductSlip(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 1, printerKitchen.Reason_Name, printerName, printerKitchen.CopyNumber);
                    }));
                }

                // A pay-now bar slip needs printer names in both slot 0 and slot 2, but it prints
                // on the slot 0 printer with the slot 0 copy count.
                if (printerConfigs.TryGetValue(0, out var printerBar2) && printerConfigs.TryGetValue(2, out var printerCash2) &&
                    !string.IsNullOrEmpty(printerBar2.Reason_Name) && !string.IsNullOrEmpty(printerCash2.Reason_Name) && listProductBarAndCash.Count > 0)
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductSlipPayNow(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 0, printerBar2.Reason_Name, printerName, printerBar2.CopyNumber);
                    }));
                }

                if (printerConfigs.TryGetValue(1, out var printerKitchen3) && printerConfigs.TryGetValue(2, out var printerCash3) &&
                    !string.IsNullOrEmpty(printerKitchen3.Reason_Name) && !string.IsNullOrEmpty(printerCash3.Reason_Name) && listProductKitchenAndCash.Count > 0)
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductSlipPayNow(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 1, printerKitchen3.Reason_Name, printerName, printerKitchen3.CopyNumber);
                    }));
                }

                // The code slip is on slot 3, but it only prints when the bar list has items.
                if (printerConfigs.TryGetValue(3, out var printerCode) && !string.IsNullOrEmpty(printerCode.Reason_Name) && listProductBar.Count > 0)
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductCode(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 3, printerCode.Reason_Name, printerName, printerCode.CopyNumber);
                    }));
                }

                // This is the only branch that does not depend on any list having items.
                if (printerConfigs.TryGetValue(2, out var printerCash) && !string.IsNullOrEmpty(printerCash.Reason_Name) &&
                    !(printerConfigs.ContainsKey(0) && !string.IsNullOrEmpty(printerConfigs[0].Reason_Name)) &&
                    !(printerConfigs.ContainsKey(1) && !string.IsNullOrEmpty(printerConfigs[1].Reason_Name)))
                {
                    printTasks.Add(Task.Run(() =>
                    {
                        PrintProductCashier(listProductBar, listProductKitchen, listProductCall, listProductBarAndCash, listProductKitchenAndCash, idTable, tableName, 2, printerCash.Reason_Name, printerName, printerCash.CopyNumber);
                    }));
                }

                Console.WriteLine($"[PrintProductReceipts] Queued {printTasks.Count} print jobs");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PrintProductReceipts] Error: {ex.Message}");
            }
        }
    }
}
