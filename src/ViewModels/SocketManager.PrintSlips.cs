/*
 * Turns lists of ordered items into printed slips. Each Print method picks the list and heading to
 * use, and all of them go through PrintSlip. PrintSlip builds the document on the WPF dispatcher
 * thread and sends it to the named printer the requested number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        // Phiếu in món gọi từ điện thoại (PrintProductReceipts, SocketManager.ProductReceipts.cs): kind 0 bar,
        // 1 bếp, 2 thu ngân, 3 mã order; mỗi phiếu in Copy_Number bản ra máy in đã chọn.

        private void PrintProductSlip(List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductCall, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, int idTable, string tableName, int kind, string printer, string nickName, int copies)
        {
            // Kind 0 picks the bar list and heading, and any other kind picks the kitchen ones.
            // The "-app-flutter" suffix is stripped from the nick name before it reaches the
            // document. The other three lists are not used here.
            PrintSlip(printer, copies, () => CreateFlowDocument(nickName.Replace("-app-flutter", ""), idTable, kind == 0 ? listProductBar : listProductKitchen, tableName, kind == 0 ? "BAR" : "BẾP"));
        }

        private void PrintProductSlipPayNow(List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductCall, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, int idTable, string tableName, int kind, string printer, string nickName, int copies)
        {
            // Same choice by kind as above, but using the lists of items that are also paid at the
            // cashier.
            PrintSlip(printer, copies, () => CreateFlowDocument(nickName.Replace("-app-flutter", ""), idTable, kind == 0 ? listProductBarAndCash : listProductKitchenAndCash, tableName, kind == 0 ? "BAR / THU NGÂN" : "BẾP / THU NGÂN"));
        }

        private void PrintProductCode(List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductCall, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, int idTable, string tableName, int kind, string printer, string nickName, int copies)
        {
            // Prints one tag per bar item, each through its own PrintSlip call. Because PrintSlip
            // catches its own errors, one failed tag does not stop the rest.
            foreach (var product in listProductBar)
                PrintSlip(printer, copies, () => CreateFlowDocumentTag(nickName.Replace("-app-flutter", ""), product, idTable));
        }

        private void PrintProductCashier(List<Ouput_Orders> listProductBar, List<Ouput_Orders> listProductKitchen, List<Ouput_Orders> listProductCall, List<Ouput_Orders> listProductBarAndCash, List<Ouput_Orders> listProductKitchenAndCash, int idTable, string tableName, int kind, string printer, string nickName, int copies)
        {
            // Merges all five lists. Distinct drops entries that are equal under the type's
            // default equality, so an item found in several lists prints once.
            var all = listProductBar.Concat(listProductKitchen).Concat(listProductCall).Concat(listProductBarAndCash).Concat(listProductKitchenAndCash).Distinct().ToList();
            PrintSlip(printer, copies, () => CreateFlowDocument(nickName.Replace("-app-flutter", ""), idTable, all, tableName, "THU NGÂN"));
        }

        private static void PrintSlip(string printer, int copies, Func<FlowDocument> createDocument)
        {
            try
            {
                // Invoke runs synchronously on the UI thread, which owns the dialog and document
                // objects. An exception thrown inside it comes back out here and is logged by the
                // catch.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var printDialog = new PrintDialog();
                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), printer);
                    var flowDocument = createDocument();
                    // A null document prints nothing.
                    if (flowDocument == null) return;
                    var source = (IDocumentPaginatorSource)flowDocument;
                    // The same paginator is printed once per copy, with job names printer_1,
                    // printer_2 and so on. A copies value of zero or less prints nothing.
                    for (int i = 0; i < copies; i++)
                        printDialog.PrintDocument(source.DocumentPaginator, printer + "_" + (i + 1));
                });
            }
            catch (Exception ex) { Console.WriteLine($"[PrintSlip] {printer}: {ex.Message}"); }
        }
    }
}
