using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    // Checkout and the e-invoice it issues (issue 14). Every payment hands its invoice to
    // EasyInvoiceExample.ComprehensiveInvoiceCreation, whose body names MessageBox: under Mono that
    // method fails as a whole, so no invoice reaches the EasyInvoice stand-in here. The phone's payment
    // logs the invoice it built for the bill before that call; the test reads that log.
    // The counter buttons' payment (PaymentWindowEnter, Payment_Order) names WPF types throughout.
    public class CheckoutTests
    {
        [Fact]
        public async Task PhonePayment_WithPosVatOn_BuildsTheBillsInvoiceAndCallsTheEInvoice()
        {
            TestClock.Start();
            int tableId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Checkout Test", Table_Price = 60000 });
                db.SaveChanges();
                tableId = table.Id;
                db.Game_Orders.Add(new Game_Orders { Id_Table = tableId, Start_Time = DateTime.Now.AddHours(-1), End_Time = DateTime.Now, Created_Date = DateTime.Now, Price_Game = 60000, Count_Minutes = 60 });
                db.SaveChanges();
            }
            AppConfig saved = ConfigManager.LoadConfig(), config = ConfigManager.LoadConfig();
            config.isPOSVAT = true;
            ConfigManager.SaveConfig(config);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                SocketManager.Instance.ReceiveCheckoutCommandAsync(new Received_Data { NickName = "club1-app-flutter", Data = "{\"isCash\":true}" }, tableId);
                for (int i = 0; i < 100 && !log.ToString().Contains($"[PAYMENT] ✅ Bàn {tableId} "); i++) await Task.Delay(100);
            }
            finally { Console.SetOut(console); ConfigManager.SaveConfig(saved); }

            int total;
            using (var db = new BilliardsDatabaseEntities())
                total = db.Accumulates.Single(a => a.Id_Table == tableId).Total_Price.Value;
            var lines = log.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            Assert.EndsWith($"= {total:N0}đ", lines.Single(l => l.StartsWith("[CreateElectronicInvoiceFromPayment] Invoice Total:")));
            Assert.Contains("[CreateElectronicInvoiceFromPayment] Calling EasyInvoiceHelper...", lines);
        }
    }
}
