/*
 * Tests the program's phone-facing code end to end. One test downloads the order page from
 * WebServerService on a free loopback port. Five tests send a request from a simulated phone
 * through a local SocketRelayServer and check the reply that SocketManager emits back, and one
 * publishes to NotificationService and polls the database for the log row and the purge. Each
 * relay test seeds the shared database, then calls RouteThroughRelay, which reaches
 * SocketManager's private members by reflection using the Flags constant. The tests share the
 * database and SocketManager's static user cache, so assertions pick their own rows by the id the
 * seed returned or by a unique title.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Newtonsoft.Json.Linq;
using SocketIOClient;
using VendorServer;
using Xunit;

namespace Lorrovan.Tests
{
    // The phone side: QR-ordering web server, socket router, notification queue.
    // Every one of OrderController's six route bodies (table/status, clubinfo, categories, products,
    // orders, POST order) runs its work through Application.Current.Dispatcher (WPF). Under Mono the
    // route method fails before its own try (MissingMethodException: Application.get_Current), so the
    // server answers 500 to every /api route: the routes are not called here; the server and its page are.
    public class PhoneTests
    {
        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port. The listener is stopped
        /// before the number is returned so the server under test can bind that same port.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the vendor relay stand-in, connects the program to it as InitSocket does (SocketManager.cs) and
        /// a phone of room club1, which sends the request; returns the program's reply of the request's Prop that the
        /// phone gets (null if none comes within 10 s). InitSocket names Brushes (WPF), so its lines run here without the
        /// connection-status updates, the client pointed at this relay; the nickname and room are the program's own,
        /// read from the club's server account (Server_Accounts club1).</summary>
        private static async Task<JObject> RouteThroughRelay(Received_Data request)
        {
            // Leaves exactly one server account, club1 with password pw, which is the account the
            // program reads its nickname and room from and the one the login test's credentials
            // must match.
            using (var db = new BilliardsDatabaseEntities())
            {
                // Every existing account is removed first, so no other account can be the one
                // read.
                db.Server_Accounts.RemoveRange(db.Server_Accounts);
                db.Server_Accounts.Add(new Server_Accounts { Account_Name = "club1", Account_Password = "pw" });
                db.SaveChanges();
            }
            int port = FreePort();
            // The relay gets an empty RelayAccount array and is disposed at the end of this block,
            // after both clients have disconnected.
            using (var relay = new SocketRelayServer(port, new RelayAccount[0]))
            {
                relay.Start();
                var manager = SocketManager.Instance;
                // Local helper that finds a private instance or static SocketManager method by
                // name and invokes it on the singleton. A misspelled name makes GetMethod return
                // null, and the Invoke call then throws NullReferenceException.
                object Call(string name, params object[] args) => typeof(SocketManager).GetMethod(name, Flags).Invoke(manager, args);
                Call("InitializeConfiguration");
                // With Reconnection off, the program's client does not retry after DisconnectAsync
                // or after the relay is disposed. It uses the same WebSocket transport and EIO 4
                // as the phone client below.
                var program = new SocketIO($"http://127.0.0.1:{port}", new SocketIOOptions
                {
                    AutoUpgrade = true, EIO = 4, Path = null, Reconnection = false,
                    ConnectionTimeout = TimeSpan.FromSeconds(10), Transport = SocketIOClient.Transport.TransportProtocol.WebSocket
                });
                // Writes this client into SocketManager's private client field, so the program's
                // own emit and handler code sends through the test relay.
                typeof(SocketManager).GetField("client", Flags).SetValue(manager, program);
                // Handlers are registered before ConnectClientAsync, so events that arrive right
                // after the connect reach the program.
                Call("RegisterEvents", program);
                await (Task)Call("ConnectClientAsync", program);
                // The nickname and room come from SocketManager's private fields. If the connect
                // failed, the emit is skipped, no reply can come, and the wait below ends with
                // null after 10 s.
                if (program.Connected)
                    await (Task<bool>)Call("SafeEmitAsync", "send-nickname", new User_Data
                    {
                        NickName = (string)typeof(SocketManager).GetField("_nickname", Flags).GetValue(manager),
                        Room = (string)typeof(SocketManager).GetField("_room", Flags).GetValue(manager)
                    });

                // The phone uses the nickname club1-app-flutter and room club1, the same values
                // each test's request carries.
                var phone = new SocketIO($"http://127.0.0.1:{port}", new SocketIOOptions { EIO = 4, Transport = SocketIOClient.Transport.TransportProtocol.WebSocket });
                // Completed by the first matching reply. TrySetResult ignores any later match
                // instead of throwing.
                var reply = new TaskCompletionSource<JObject>();
                phone.On("wpf-send-data", r =>   // the client reads with System.Text.Json
                {
                    // The payload arrives as a System.Text.Json element and is re-parsed into a
                    // JObject, so the tests can index fields with Newtonsoft.
                    var answer = JObject.Parse(r.GetValue<System.Text.Json.JsonElement>().GetRawText());
                    // A reply counts when either its Prop or its Th field equals the request's
                    // Prop. Other traffic on the same event is ignored.
                    if ((string)answer["Prop"] == request.Prop || (string)answer["Th"] == request.Prop) reply.TrySetResult(answer);
                });
                // Connect, then announce nickname and room, then send the request: the same order
                // the program's own client follows above.
                await phone.ConnectAsync();
                await phone.EmitAsync("send-nickname", new { NickName = "club1-app-flutter", Room = "club1" });
                await phone.EmitAsync("wpf-recive-data", request);

                // Waits at most 10 000 ms. If the delay finishes first, the result is null, which
                // the callers' Assert.NotNull reports. Reading Result does not block here, because
                // WhenAny returned the already completed task.
                var result = await Task.WhenAny(reply.Task, Task.Delay(10000)) == reply.Task ? reply.Task.Result : null;
                // Both clients disconnect before the relay is disposed, so the next test builds
                // fresh connections.
                await program.DisconnectAsync();
                await phone.DisconnectAsync();
                return result;
            }
        }

        /// <summary>
        /// Covers private instance and static members, so the same flags find SocketManager's
        /// instance fields and methods and its static _userOkCache.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void WebServer_ServesTheOrderPageTheQrCodesPointAt()
        {
            int port = FreePort();
            var server = new WebServerService();
            server.Start(port);
            try
            {
                // Fetches the order page with table_id=1. UTF-8 decoding keeps any non-ASCII text
                // in the page intact.
                string page = new WebClient { Encoding = System.Text.Encoding.UTF8 }
                    .DownloadString($"http://127.0.0.1:{port}/order.html?table_id=1");
                // Checks a script fragment that joins an api prefix with a path, rather than
                // calling any /api route.
                Assert.Contains("api' + path", page);
                // BaseUrl must end with the port given to Start and a trailing slash; for example,
                // port 50123 gives a value ending in ":50123/".
                Assert.EndsWith(":" + port + "/", server.BaseUrl);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public async Task SocketRouter_LoginRequest_RepliesToThePhoneThroughTheRelay()
        {
            // These credentials match the club1/pw account that RouteThroughRelay seeds. The Data
            // field is a JSON string, with User_Permission sent as the string "1".
            var answer = await RouteThroughRelay(new Received_Data
            {
                Prop = "login", NickName = "club1-app-flutter", Room = "club1",
                Data = "{\"User_Name\":\"club1\",\"User_Password\":\"pw\",\"User_Permission\":\"1\"}"
            });
            Assert.NotNull(answer);
            Assert.Equal("login", (string)answer["Prop"]);
            Assert.True((bool)answer["Status"]);
        }

        [Fact]
        public async Task SocketRouter_HomePage_SendsEveryTableWithItsStateAndTheShiftTotals()
        {
            // Starts the program's clock before any seeded time is read, as the program's own
            // start-up does.
            TestClock.Start();
            int tableId;
            using (var db = new BilliardsDatabaseEntities())
            {
                // Fills only missing opening hours: an unset start becomes midnight today and an
                // unset end becomes 23:59 today. Hours that are already set are left as they are.
                var club = db.Club_Info.FirstOrDefault() ?? db.Club_Info.Add(new Club_Info { Club_Name = "club1" });
                club.Start_Time = club.Start_Time ?? DateTime.Today;
                club.End_Time = club.End_Time ?? DateTime.Today.AddHours(23).AddMinutes(59);
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Home Test", Table_Price = 60000 });
                db.SaveChanges();
                tableId = table.Id;
                // An open game that started 30 minutes ago, with no end time and Price_Game 30000.
                // The reply's Total_Money for this table must equal that stored value.
                db.Game_Orders.Add(new Game_Orders { Id_Table = tableId, Start_Time = DateTime.Now.AddMinutes(-30), Created_Date = DateTime.Now, Price_Game = 30000 });
                db.SaveChanges();
            }
            // The vendor's check-user-billiards answer (5 minutes in the program's cache): this phone account is the club's.
            ((System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>)typeof(SocketManager)
                .GetField("_userOkCache", Flags).GetValue(null))["club1|club1"] = DateTime.UtcNow.AddMinutes(5);
            // The cache entry written just above has to exist before this call, so the request is
            // answered from the cache and the program makes no vendor check.
            var answer = await RouteThroughRelay(new Received_Data { Prop = "homepage", NickName = "club1-app-flutter", Room = "club1" });
            Assert.NotNull(answer);
            Assert.Equal("homepage", (string)answer["Prop"]);
            // Single throws if the seeded table is missing from List_Table or appears twice. A
            // table with an open game reports isRunning as the string "1".
            var row = answer["List_Table"].Single(t => (int)t["Id"] == tableId);
            Assert.Equal("1", (string)row["isRunning"]);
            Assert.Equal(30000, (int)row["Total_Money"]);
            // Uses at least 1 rather than exactly 1, because open games left by other tests in the
            // shared database are also counted.
            Assert.True((int)answer["Total_Table_Running"] >= 1);
        }

        [Fact]
        public async Task SocketRouter_DetailTable_SendsTheTablesOpenLinesAndTotals()
        {
            TestClock.Start();
            int tableId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Detail Test", Table_Price = 60000 });
                db.SaveChanges();
                tableId = table.Id;
                // A 45-minute game with Price_Game 45000 and no product lines, so the details must
                // hold exactly one line with This_Money 45000.
                db.Game_Orders.Add(new Game_Orders { Id_Table = tableId, Start_Time = DateTime.Now.AddMinutes(-45), Created_Date = DateTime.Now, Count_Minutes = 45, Price_Game = 45000 });
                db.SaveChanges();
            }
            // The vendor's check-user-billiards answer, kept where the program keeps it: its own request (Check_Existed_User_Remote) names MessageBox (WPF).
            ((System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>)typeof(SocketManager)
                .GetField("_userOkCache", Flags).GetValue(null))["club1|club1"] = DateTime.UtcNow.AddMinutes(5);
            var answer = await RouteThroughRelay(new Received_Data { Prop = "detailtable", NickName = "club1-app-flutter", Room = "club1", Id_Table = tableId });
            Assert.NotNull(answer);
            Assert.Equal(45000, (int)answer["Game_And_Product_Datas"].Single()["This_Money"]);
            Assert.True((bool)answer["FeeTaxInfo"]["Status"]);
            // Checks at least 45000 rather than an exact total, because fee and tax settings in
            // the shared database may change the figure.
            Assert.True((int)answer["FeeTaxInfo"]["TotalMoney"] >= 45000);
        }

        [Fact]
        public async Task SocketRouter_RevenueAnalysis_OneDayOfAClubClosingBeforeMidnightEndsThatEvening()
        {
            // A fixed past day. The window from it to dayAfter covers that day and the next, and
            // is cleared of Accumulate rows below.
            var day = new DateTime(2003, 3, 10);
            var dayAfter = day.AddDays(2);
            DateTime? oldStart, oldEnd;
            using (var db = new BilliardsDatabaseEntities())
            {
                var club = db.Club_Info.FirstOrDefault() ?? db.Club_Info.Add(new Club_Info { Club_Name = "club1" });
                oldStart = club.Start_Time;
                oldEnd = club.End_Time;
                // Open from 08:00 to 22:00 on the same day, so the day's business window closes
                // before midnight.
                club.Start_Time = day.AddHours(8);
                club.End_Time = day.AddHours(22);
                // Removes every Accumulate row in the two-day window, so only the two rows added
                // next fall inside it.
                db.Accumulates.RemoveRange(db.Accumulates.Where(a => a.Created_Date >= day && a.Created_Date < dayAfter));
                // One row at noon on the day (100000) and one at noon the next day (50000). A
                // one-day request must count only the first, giving 100000 and not 150000.
                db.Accumulates.Add(new Accumulate { Created_Date = day.AddHours(12), Total_Price = 100000, Total_Game = 100000, Total_Product = 0 });
                db.Accumulates.Add(new Accumulate { Created_Date = day.AddDays(1).AddHours(12), Total_Price = 50000, Total_Game = 50000, Total_Product = 0 });
                db.SaveChanges();
            }
            try
            {
                ((System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>)typeof(SocketManager)
                    .GetField("_userOkCache", Flags).GetValue(null))["club1|club1"] = DateTime.UtcNow.AddMinutes(5);
                // Start and end both name noon of the day. The assertion requires the window built
                // from them to include that noon row and exclude the next day's row.
                var answer = await RouteThroughRelay(new Received_Data
                {
                    Prop = "get_revenue_analysis", NickName = "club1-app-flutter", Room = "club1",
                    Data = "{\"Start_Date\":\"2003-03-10 12:00:00\",\"End_Date\":\"2003-03-10 12:00:00\"}"
                });
                Assert.NotNull(answer);
                Assert.Equal(100000, (int)answer["TotalRevenue"]);
            }
            finally
            {
                // Restores the saved opening hours so later tests see the club's previous times.
                // The Accumulate rows are kept.
                using (var db = new BilliardsDatabaseEntities())
                {
                    var club = db.Club_Info.First();
                    club.Start_Time = oldStart;
                    club.End_Time = oldEnd;
                    db.SaveChanges();
                }
            }
        }

        [Fact]
        public async Task SocketRouter_DeleteOrder_ReturnsTheLineToStockOnce()
        {
            TestClock.Start();
            int lineId, productId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Delete Test", Table_Price = 60000 });
                // Stock starts at 10.
                var product = db.Product_Categorys.Add(new Product_Categorys { Vn_Product_Name = "Delete Test Cola", Quantity = 10 });
                db.SaveChanges();
                productId = product.Id;
                // An order line for 2 units at 20000 each, 40000 in total, on a fresh table.
                var line = db.Ouput_Orders.Add(new Ouput_Orders { Id_Table = table.Id, Id_Product = product.Id, Product_Name = "Delete Test Cola", Product_Quantity = 2, Price_Unit = 20000, Product_Price = 40000, Created_Date = DateTime.Now });
                db.SaveChanges();
                lineId = line.Id;
            }
            var request = new Received_Data { Prop = "deleteorder", NickName = "club1-app-flutter", Room = "club1", Id_Order = lineId };
            // The first delete must report Status true.
            Assert.True((bool)(await RouteThroughRelay(request))["Status"]);
            using (var db = new BilliardsDatabaseEntities())
            {
                var line = db.Ouput_Orders.Single(c => c.Id == lineId);
                // The line stays in the table with its quantity and price zeroed. Stock goes from
                // 10 to 10 + 2 = 12, and one Return_Products row records the 2 units.
                Assert.Equal(0, line.Product_Quantity);
                Assert.Equal(0, line.Product_Price);
                Assert.Equal(12, db.Product_Categorys.Single(c => c.Id == productId).Quantity);
                Assert.Equal(2, db.Return_Products.Single(c => c.Id_Product == productId).Quantity_Product);
            }
            // Repeating the same request must fail, so the zeroed line is not returned to stock a
            // second time; that would have taken stock to 14.
            Assert.False((bool)(await RouteThroughRelay(request))["Status"]);
        }

        [Fact]
        public async Task NotificationQueue_LogsEachItemAndPurgesOldLogs()
        {
            // The program starts its clock in App.OnStartup (offline: machine time), and purges once a day
            // per process: another test's notification may have used today's purge already.
            TestClock.Start();
            using (var db = new BilliardsDatabaseEntities())
            {
                // A log row 200 days old, which the purge is expected to remove.
                db.Notification_Logs.Add(new Notification_Logs { Category = "old", Title = "old", Created_Date = DateTime.Now.AddDays(-200) });
                db.SaveChanges();
            }
            // Resetting the static _lastPurge to DateTime.MinValue makes the once-a-day purge due
            // again in this process.
            typeof(NotificationService).GetField("_lastPurge", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            NotificationService.Start();
            // A Guid suffix makes the title unique, so the poll below finds only this test's row.
            string title = "test-" + Guid.NewGuid().ToString("N");
            NotificationService.Publish(new NotificationItem { Category = "table_started", Level = NotificationLevel.Info, Title = title, Body = "b" });

            Notification_Logs logged = null;
            // Polls up to 50 times at 200 ms, about 10 s, because the queue writes the log on a
            // background worker.
            for (int i = 0; i < 50 && logged == null; i++)
            {
                await Task.Delay(200);
                using (var db = new BilliardsDatabaseEntities())
                    logged = db.Notification_Logs.FirstOrDefault(n => n.Title == title);
            }
            Assert.NotNull(logged);
            Assert.Equal("table_started", logged.Category);
            bool oldLeft = true;   // the worker purges just after it logs the item
            // Polls up to 25 times at 200 ms. The check runs before each wait, so the loop ends at
            // once if the old row is already gone.
            for (int i = 0; i < 25 && oldLeft; i++)
            {
                using (var db = new BilliardsDatabaseEntities())
                    oldLeft = db.Notification_Logs.Any(n => n.Title == "old");
                if (oldLeft) await Task.Delay(200);
            }
            Assert.False(oldLeft);
        }
    }
}
