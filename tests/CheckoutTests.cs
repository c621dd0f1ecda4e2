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
    // The phone's payment also holds the customer's lock while it changes the points.
    public class CheckoutTests
    {
        /// <summary>A table with a stopped, unpaid hour of play at 60,000.</summary>
        private static int TableWithAnHourPlayed()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Checkout Test", Table_Price = 60000 });
                db.SaveChanges();
                db.Game_Orders.Add(new Game_Orders { Id_Table = table.Id, Start_Time = DateTime.Now.AddHours(-1), End_Time = DateTime.Now, Created_Date = DateTime.Now, Price_Game = 60000, Count_Minutes = 60 });
                db.SaveChanges();
                return table.Id;
            }
        }

        [Fact]
        public async Task PhonePayment_WithPosVatOn_BuildsTheBillsInvoiceAndCallsTheEInvoice()
        {
            TestClock.Start();
            int tableId = TableWithAnHourPlayed();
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

        /// <summary>
        /// Two phone payments for one customer (10 % back on the game): each waits for the customer's
        /// lock, and the second adds its points to the first's 6,000. (A tier card another test adds
        /// may lower the second bill, and with it its points.)
        /// </summary>
        [Fact]
        public async Task PhonePayment_SecondForTheSameCustomer_AddsToThePoints()
        {
            TestClock.Start();
            int customerId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var customer = db.Customers.Add(new Customer { Real_Name = "Points Test", Accumulate = 10, Discount = 0, Discount_Product = 0, Created_Date = DateTime.Now });
                db.SaveChanges();
                customerId = customer.Id;
            }
            foreach (int tableId in new[] { TableWithAnHourPlayed(), TableWithAnHourPlayed() })
            {
                SocketManager.Instance.ReceiveCheckoutCommandAsync(new Received_Data { NickName = "club1-app-flutter", Data = "{\"isCash\":true,\"Id_Customer\":" + customerId + "}" }, tableId);
                for (int i = 0; i < 150 && !new BilliardsDatabaseEntities().Accumulates.Any(a => a.Id_Table == tableId); i++) await Task.Delay(100);
            }

            var customerLock = PaymentLockManager.GetCustomerLock(customerId);   // released as the payment ends
            Assert.True(await customerLock.WaitAsync(TimeSpan.FromSeconds(15)));
            customerLock.Release();
            var rows = new BilliardsDatabaseEntities().Accumulates.Where(a => a.Id_Customer == customerId).OrderBy(a => a.Id).ToList();
            Assert.Equal(6000, rows[0].A_Current);
            Assert.True(rows[1].A_Plus > 0);
            Assert.Equal(6000 + rows[1].A_Plus, rows[1].A_Current);
        }

        /// <summary>
        /// A member's training card discounts 23:00-02:00 by half (the counter's checkout, through
        /// CalculateTrainingCardGameDiscount): play from 10:00 to 12:00 lies outside it and gets none.
        /// </summary>
        [Fact]
        public void TrainingCard_OverMidnight_GivesNoDiscountToDaytimePlay()
        {
            TestClock.Start();
            Training_Cards card; int customerId, tableId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var customer = db.Customers.Add(new Customer { Real_Name = "Training Test", Created_Date = DateTime.Now });
                card = db.Training_Cards.Add(new Training_Cards { Name_Card = "Night", Emp_Created_Id = 1, Created_Date = DateTime.Now, Updated_Date = DateTime.Now });
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Training Test", Id_Table_Type = -new Random().Next(100000, 900000), Table_Price = 60000 });
                db.SaveChanges();
                db.Training_Card_Times.Add(new Training_Card_Times { Card_Id = card.Id, Start_Time = new DateTime(2025, 1, 1, 23, 0, 0), End_Time = new DateTime(2025, 1, 1, 2, 0, 0), Discount_Game = 50, Apply_Days = "" });
                db.Customer_Buy_Cards.Add(new Customer_Buy_Cards { Id_Customer = customer.Id, Id_Card = card.Id, Type_Card = 100, Exp_Date = DateTime.Now.AddYears(1), Created_Date = DateTime.Now, Current_Money_Card = 600 });
                db.SaveChanges();
                customerId = customer.Id; tableId = table.Id;
            }
            Assert.Equal(0, TrainingDiscountFrom10To12(card, customerId, tableId));
        }

        /// <summary>
        /// The counter checkout's training-card discount for one game on the table from 10:00 to
        /// 12:00 at 1,000 a minute.
        /// </summary>
        private static object TrainingDiscountFrom10To12(Training_Cards card, int customerId, int tableId)
        {
            var day = new DateTime(2025, 3, 5);
            var game = new Game_And_Product_Orders { Id = 1, Is_Product = false, Start_Time = day.AddHours(10), End_Time = day.AddHours(12), Game_Order_Item = new Game_Orders { Id_Table = tableId } };
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var detail = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DetailTableNewVersionViewModel));
            using (var db = new BilliardsDatabaseEntities())
                return typeof(DetailTableNewVersionViewModel).GetMethod("CalculateTrainingCardGameDiscount", flags)
                    .Invoke(detail, new object[] { card, new System.Collections.Generic.List<Game_And_Product_Orders> { game }, customerId, db, 1000 });
        }

        /// <summary>
        /// A member with a 60-minute training card (half off 08:00-20:00) who later bought a money card
        /// of 500,000: the card discount and the charge read the training card's 60 minutes, not the
        /// money card's balance. Two hours at 1,000 a minute get 30,000 off, not 60,000.
        /// </summary>
        [Fact]
        public void TrainingCard_WithANewerMoneyCard_UsesTheTrainingCardsMinutes()
        {
            TestClock.Start();
            Training_Cards card; int customerId, tableId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var customer = db.Customers.Add(new Customer { Real_Name = "Training And Money", Created_Date = DateTime.Now });
                card = db.Training_Cards.Add(new Training_Cards { Name_Card = "Day", Emp_Created_Id = 1, Created_Date = DateTime.Now, Updated_Date = DateTime.Now, Training_Minutes = 60 });
                var money = db.Customer_Cards.Add(new Customer_Cards { Name_Card = "Money", Type_Card = 3, Total_Money_Card = 500000, Discount_Game = 0, Discount_Product = 0 });
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Training Test", Id_Table_Type = -new Random().Next(100000, 900000), Table_Price = 60000 });
                db.SaveChanges();
                db.Training_Card_Times.Add(new Training_Card_Times { Card_Id = card.Id, Start_Time = new DateTime(2025, 1, 1, 8, 0, 0), End_Time = new DateTime(2025, 1, 1, 20, 0, 0), Discount_Game = 50, Apply_Days = "" });
                db.Customer_Buy_Cards.Add(new Customer_Buy_Cards { Id_Customer = customer.Id, Id_Card = card.Id, Type_Card = 100, Exp_Date = DateTime.Now.AddYears(1), Created_Date = DateTime.Now.AddDays(-2), Current_Money_Card = 60 });
                db.Customer_Buy_Cards.Add(new Customer_Buy_Cards { Id_Customer = customer.Id, Id_Card = money.Id, Type_Card = 3, Exp_Date = DateTime.Now.AddYears(1), Created_Date = DateTime.Now.AddDays(-1), Current_Money_Card = 500000 });
                db.SaveChanges();
                customerId = customer.Id; tableId = table.Id;
            }
            Assert.Equal(30000, TrainingDiscountFrom10To12(card, customerId, tableId));
        }
    }
}
