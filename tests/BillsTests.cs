/*
 * Runs the program's revenue summary, shift-handover list, e-invoice client, day totals and Excel
 * export against the shared test database and an EasyInvoiceServer on a loopback port. Each
 * database test deletes the rows of its own date window before seeding it, and the windows start
 * 0, 10 and 20 days after Day, so one test's cleanup does not remove another's rows. Two tests
 * make NewOrderViewModels without running its constructor and set by hand only the state the
 * method under test reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EasyInvoiceService;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorrovan.Tests
{
    // Bills, shift checkout, revenue and e-invoice (issue 5). Each test runs through the
    // program's own code on the program's own database context.
    public class BillsTests
    {
        /// <summary>
        /// Every window in this class is an offset of this fixed day, so the seeded rows and the
        /// ranges queried stay the same from run to run.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2031, 3, 14);

        [Fact]
        public void Revenue_summary_adds_up_the_paid_bills_of_the_range_less_input_orders()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // The test database is shared and kept between runs: start from an empty range.
                DateTime day = Day, last = Day.AddDays(3);
                db.Accumulates.RemoveRange(db.Accumulates.Where(a => a.Created_Date >= day && a.Created_Date <= last));
                db.Input_Orders.RemoveRange(db.Input_Orders.Where(o => o.Created_Date >= day && o.Created_Date <= last));
                db.Accumulates.Add(new Accumulate { Created_Date = Day.AddHours(10), Id_Game = "/:120000", Total_Price = 120000, Total_Game = 100000, Total_Product = 20000, Discount = 5000 });
                db.Accumulates.Add(new Accumulate { Created_Date = Day.AddHours(15), Id_Game = "/:80000", Total_Price = 80000, Total_Game = 80000, A_Minus = 3000 });
                // This bill lies on Day+3, outside the queried range Day to Day+1, so the summary
                // must leave it out; the cleanup above still reaches it because that range runs to
                // Day+3.
                db.Accumulates.Add(new Accumulate { Created_Date = Day.AddDays(3), Id_Game = "/:999", Total_Price = 999 });
                db.Input_Orders.Add(new Input_Orders { Created_Date = Day.AddHours(11), Price_Order = 30000 });
                db.SaveChanges();

                // Expected figures: two bills totalling 200,000 less the 30,000 input order gives
                // 170,000 received; game money 100,000 + 80,000; discounts add the first bill's
                // Discount and the second's A_Minus.
                var s = RevenueInsights.Summary(db, Day, Day.AddDays(1));

                Assert.Equal(2, s.TotalInvoices);
                Assert.Equal(200000 - 30000, s.TotalReceived);
                Assert.Equal(180000, s.TotalGameMoney);
                Assert.Equal(20000, s.TotalProductMoney);
                Assert.Equal(5000 + 3000, s.TotalDiscountGames);
            }
        }

        [Fact]
        public void Shift_list_gives_each_handover_of_the_range_with_its_money_and_refuses_other_roles()
        {
            var shiftDay = Day.AddDays(10);
            using (var db = new BilliardsDatabaseEntities())
            {
                DateTime last = shiftDay.AddDays(5);
                db.CheckOut_Historys.RemoveRange(db.CheckOut_Historys.Where(c => c.Created_Date >= shiftDay && c.Created_Date <= last));
                db.CheckOut_Historys.Add(new CheckOut_Historys { Created_Date = shiftDay.AddHours(14), Staff_Name = "A", Name_Staff_Transform = "B", Staff_Current_Money = 500000, Computer_Current_Money = 520000, Lost_Money = -20000, Excess_Money = 0 });
                db.CheckOut_Historys.Add(new CheckOut_Historys { Created_Date = shiftDay.AddHours(22), Staff_Name = "B", Name_Staff_Transform = "C", Staff_Current_Money = 300000, Computer_Current_Money = 290000, Lost_Money = 0, Excess_Money = 10000 });
                // Seeded five days later, outside the single day asked for, so Total must stay 2.
                db.CheckOut_Historys.Add(new CheckOut_Historys { Created_Date = shiftDay.AddDays(5), Staff_Name = "X" });
                db.SaveChanges();
            }
            // Is_Month 2 = the phone's own date range (0 would be today's business day); the end is inclusive.
            string range = "{\"Is_Month\":2,\"Start_Date\":\"" + shiftDay.ToString("yyyy-MM-dd") + "\",\"End_Date\":\"" + shiftDay.ToString("yyyy-MM-dd") + " 23:59:59\"}";

            // The same request under two role names: the test expects the first to be served and
            // the second refused.
            var ok = RevenueListService.Execute("revenue_shift_list", range, "Giám Đốc");
            var refused = RevenueListService.Execute("revenue_shift_list", range, "Thu Ngân");

            Assert.True(ok.Status, ok.Err_Content);
            // Converting Data to a JObject lets the test read Total and Items without knowing
            // Data's concrete type.
            var data = JObject.FromObject(ok.Data);
            Assert.Equal(2, (int)data["Total"]);
            var items = data["Items"].ToList();
            Assert.Equal("B", (string)items[0]["Staff_Name"]);      // newest first
            Assert.Equal(10000, (int)items[0]["Excess_Money"]);
            // The 14:00 handover comes second because the list is newest first.
            Assert.Equal(-20000, (int)items[1]["Lost_Money"]);
            Assert.False(refused.Status);
        }

        [Fact]
        public async System.Threading.Tasks.Task E_invoice_for_a_paid_bill_is_issued_and_found_by_its_key()
        {
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released for the server below.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            // The server is built with the same three credentials the client uses on the next
            // lines; the client on the wrong-account line changes only the second one, and that
            // lookup is expected to fail.
            using (var server = new EasyInvoiceServer(port, "shop", "secret", "0101234567"))
            {
                server.Start();
                var game = new InvoiceGameInput { Ids = new List<int> { 1 }, TotalMinutes = 120, Gross = 100000, Vat = 8000, VatRate = 8 };
                // 108,000 is the game's 100,000 gross plus its 8,000 VAT.
                var items = InvoiceItemBuilder.Build(game, new List<InvoiceProductInput>(), 108000);
                // The invoice amount the lookup returns is expected to equal this total plus this
                // tax.
                decimal total = items.Sum(i => (decimal)i.Total), tax = items.Sum(i => (decimal)i.VATAmount);
                string ikey = "ACC00000001";

                var client = new EasyInvoice(server.Url, "shop", "secret", "0101234567");
                var issued = await client.CreateInvoiceFromOrderAsync(ikey, "Khách lẻ", "", "", "", "", items, total, tax);
                var found = await client.GetInvoicesByIkeysAsync(new List<string> { ikey });
                var wrongAccount = await new EasyInvoice(server.Url, "shop", "wrong", "0101234567").GetInvoicesByIkeysAsync(new List<string> { ikey });

                Assert.True(issued.Success, issued.Message);
                Assert.False(string.IsNullOrEmpty(issued.Data.KeyInvoiceNo[ikey]));
                var invoice = Assert.Single(found.Data.Invoices);
                Assert.Equal(2, invoice.InvoiceStatus);
                Assert.Equal(total + tax, invoice.Amount);
                Assert.False(wrongAccount.Success);
            }
        }

        [Fact]
        public void Day_totals_and_bill_list_keep_a_bill_with_no_points_deducted()
        {
            DateTime day = Day.AddDays(20), next = day.AddDays(1);
            using (var db = new BilliardsDatabaseEntities())
            {
                db.Accumulates.RemoveRange(db.Accumulates.Where(a => a.Created_Date >= day && a.Created_Date < next));
                db.Accumulates.Add(new Accumulate { Created_Date = day.AddHours(10), Play_Paid = day.AddHours(10), Id_Game = "/:50000", Total_Price = 50000, Total_Game = 50000, Discount = 0, Discount_Product = 0, A_Plus = 0 });
                db.SaveChanges();
            }
            // The constructor is skipped, so no field is set except the list assigned on the next
            // line; the method under test must need nothing more.
            var vm = (NewOrderViewModels)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(NewOrderViewModels));
            vm.List_Checkout_OrderNumbers = new System.Collections.ObjectModel.ObservableCollection<CheckoutOrderNumbers>();

            // Covers the half-open day [day, next); the seeded bill sets no A_Minus, and the list
            // is still expected to hold it with A_Minus 0.
            long total = vm.Get_Total_Money_From_Accumulates_By_Date(day, next, 0, 0, 0, 0);

            Assert.Equal(50000, total);
            Assert.Equal(0, Assert.Single(vm.List_Checkout_OrderNumbers).A_Minus);
        }

        [Fact]
        public void Detailed_excel_export_writes_one_row_per_bill_and_the_totals_row()
        {
            var vm = (NewOrderViewModels)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(NewOrderViewModels));
            var data = new System.Collections.ObjectModel.ObservableCollection<CheckoutOrderNumbers>
            {
                new CheckoutOrderNumbers { Id_No = 7, Table_Name = "Bàn 1", Game_Money = 100000, Product_Money = 20000, Discount_Game = 5000, Total_Money = 115000, Type_Paid = true, Staff_Name = "A" },
                new CheckoutOrderNumbers { Id_No = 8, Table_Name = "Bàn 2", Game_Money = 50000, Total_Money = 50000, Staff_Name = "B" },
            };
            // A fresh file name on each run, so an earlier export cannot be read back by mistake.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bills-export-" + Guid.NewGuid() + ".xlsx");
            double last = 0;

            // The callback keeps only the latest percent, which must reach 100 once the export
            // finishes.
            vm.ExportDataToExcelFlat_WithProgress(data, path, (percent, message) => last = percent);

            using (var package = new OfficeOpenXml.ExcelPackage(new System.IO.FileInfo(path)))
            {
                var ws = package.Workbook.Worksheets.First();   // the first sheet, whatever base the index counts from
                // Row 3 holds the headers, rows 4 and 5 the two bills and row 6 the totals; column
                // 11 labels the bill with Type_Paid true differently from the one that leaves it
                // unset.
                Assert.Equal("Số HĐ", ws.Cells[3, 2].Text);
                Assert.Equal(7, Convert.ToInt32(ws.Cells[4, 2].Value));
                Assert.Equal("Chuyển Khoản", ws.Cells[4, 11].Text);
                Assert.Equal("Tiền Mặt", ws.Cells[5, 11].Text);
                Assert.Equal("TỔNG CỘNG", ws.Cells[6, 1].Text);
                // The totals row sums Total_Money: 115,000 + 50,000.
                Assert.Equal(165000, Convert.ToInt64(ws.Cells[6, 10].Value));
            }
            Assert.Equal(100, last);
        }
    }
}
