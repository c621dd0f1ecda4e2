/*
 * Prints the bill for a settled accumulated payment, building a FlowDocument through
 * CreateBillDocumentAsync for each target printer. It first reads the first server account name to
 * decide whether the two extra printers apply. It then prints to the default printer when the
 * printer list is empty, or otherwise to the named cash printer. For account "tq3" it also prints
 * to Printer_T3 or Printer_T4, depending on the current table's background color. Exceptions
 * raised while printing are caught and shown in a message box rather than passed to the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Visibility = System.Windows.Visibility;
using Fixed_Images = Lorrovan.Models.Fixed_Cost;
using Lorrovan.Models;
using System.Printing;
namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Copy_Number sets how many jobs each named printer receives, so zero or a negative value
        /// prints nothing there; the three point values are passed unchanged into every document
        /// built here.
        /// </summary>
        private async Task PrintAccumulateBillAsync(Accumulate Accmulate_Item, ObservableCollection<Fixed_Cost> Check_List_Printer, string Type_Payment, string Printer_Cash, int Copy_Number, string Printer_T3, string Printer_T4, int Current_Point, int Use_Point, int Remaining_Point)
        {
            // The id is turned into text once here and reused, since every CreateBillDocumentAsync
            // call below takes it as a string.
            string Id_Accumulate = Accmulate_Item.Id.ToString();
            try
            {
                string Account_Name = "";
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Only the first account row is read, and its name later decides whether the
                    // T3 and T4 blocks can run.
                    Account_Name = db.Server_Accounts.FirstOrDefault().Account_Name;
                }

                // With an empty printer list, the bill goes once to the default queue of a new
                // PrintDialog, ignoring both Printer_Cash and Copy_Number.
                if (Check_List_Printer.Count == 0)
                {
                    PrintDialog printDialog = new PrintDialog();
                    FlowDocument flowDocument = await CreateBillDocumentAsync("", Id_Accumulate, Type_Payment, Input_Note_Accumulate, Current_Point, Use_Point, Remaining_Point);
                    flowDocument.Name = "FlowDoc";
                    IDocumentPaginatorSource paginatorSource = flowDocument;
                    printDialog.PrintDocument(paginatorSource.DocumentPaginator, "");
                }
                else if (Printer_Cash != null && Printer_Cash != "")
                {
                    PrintDialog printDialog = new PrintDialog();
                    // Assigning PrintQueue targets the queue named by Printer_Cash on the local
                    // print server instead of the default printer.
                    printDialog.PrintQueue = new PrintQueue(new PrintServer(), Printer_Cash);
                    FlowDocument flowDocument = await CreateBillDocumentAsync("", Id_Accumulate, Type_Payment, Input_Note_Accumulate, Current_Point, Use_Point, Remaining_Point);
                    flowDocument.Name = "FlowDoc";
                    IDocumentPaginatorSource paginatorSource = flowDocument;
                    // The same paginator is sent once per copy; for example, Copy_Number 2 sends
                    // two identical jobs.
                    for (int i = 0; i < Copy_Number; i++)
                    {
                        printDialog.PrintDocument(paginatorSource.DocumentPaginator, "");
                    }
                }

                // The T3 and T4 blocks run regardless of the branch above, so one bill can reach
                // the cash printer and one of these printers as well.
                if (Printer_T3 != null && Printer_T3 != "" && Account_Name == "tq3")
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // Id_Table is an instance member, so the table checked is the view model's
                        // current table, not one taken from Accmulate_Item.
                        var Table_Item = db.Tables.Where(c => c.Id == Id_Table).FirstOrDefault();
                        // The stored color must equal this exact string, including case and
                        // length, for the T3 printer to be used.
                        if (Table_Item.Background_Color == "#FF004D40")
                        {
                            PrintDialog printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), Printer_T3);
                            FlowDocument flowDocument = await CreateBillDocumentAsync("", Id_Accumulate, Type_Payment, Input_Note_Accumulate, Current_Point, Use_Point, Remaining_Point);
                            flowDocument.Name = "FlowDoc";
                            IDocumentPaginatorSource paginatorSource = flowDocument;
                            for (int i = 0; i < Copy_Number; i++)
                            {
                                printDialog.PrintDocument(paginatorSource.DocumentPaginator, "");
                            }
                        }
                    }
                }

                if (Printer_T4 != null && Printer_T4 != "" && Account_Name == "tq3")
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var Table_Item = db.Tables.Where(c => c.Id == Id_Table).FirstOrDefault();
                        // This color string differs from the T3 one, so a single table reaches at
                        // most one of the two extra printers.
                        if (Table_Item.Background_Color == "#7D7C7C")
                        {
                            PrintDialog printDialog = new PrintDialog();
                            printDialog.PrintQueue = new PrintQueue(new PrintServer(), Printer_T4);
                            FlowDocument flowDocument = await CreateBillDocumentAsync("", Id_Accumulate, Type_Payment, Input_Note_Accumulate, Current_Point, Use_Point, Remaining_Point);
                            flowDocument.Name = "FlowDoc";
                            IDocumentPaginatorSource paginatorSource = flowDocument;
                            for (int i = 0; i < Copy_Number; i++)
                            {
                                printDialog.PrintDocument(paginatorSource.DocumentPaginator, "");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[PRINT ERROR] " + ex.Message);
                // The exception is only reported, and the method then completes normally.
                MessageBox.Show("⚠\uFE0F Lỗi in hóa đơn (nhưng đã thanh toán thành công):\n" + ex.Message);
            }
        }
    }
}
