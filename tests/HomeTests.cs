using System;
using System.Linq;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Home page side: the auto light-off rule, the frame's table id, the state Stop_GameAsync
    /// saves and the free card. Start_GameAsync names MainWindow (whose Snackbar field cannot load
    /// under Mono), pause and transfer name MessageBox/Application, so they cannot run here; Mono's
    /// SerialPort cannot open a pty (it sets DTR), so the sender has no board to write to here.
    /// Also out of reach: Start (TableIsPlayMoney names LoginWindow), the open pause at stop
    /// (Table_IsStop, Pause_Table name MessageBox), the call frame (HandleCommand names brushes),
    /// and the maintenance on load (run by WindowLoaded, which only the constructor builds, and
    /// CleanupDuplicateGames names MainWindow).
    /// </summary>
    public class HomeTests
    {
        /// <summary>
        /// A timed game of N minutes switches the light off one minute early, and stopping the
        /// game removes its countdown.
        /// </summary>
        [Fact]
        public void AutoLightOff_EndsOneMinuteEarly_AndStops()
        {
            var manager = AutoLightOffManager.Instance;
            manager.StartTimer(97, 30, null);
            try
            {
                Assert.True(manager.IsTimerRunning(97));
                var remaining = manager.GetRemainingTime(97).Value;
                Assert.InRange(remaining.TotalMinutes, 28.9, 29.0);
            }
            finally
            {
                manager.StopTimer(97);
            }
            Assert.False(manager.IsTimerRunning(97));
            Assert.Null(manager.GetRemainingTime(97));
        }
        /// <summary>
        /// Serial frames from a light board (*NNS#, *NNP#, *NNC#) name the table by the one or two
        /// digits after '*'. The page is taken without its constructor (its brushes are WPF);
        /// ExtractTableId names no WPF type.
        /// </summary>
        [Fact]
        public void SerialFrame_TableIdIsTheDigitsAfterTheStar()
        {
            var page = (HomePageMVVM2025)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            Assert.Equal(7, page.ExtractTableId("*07P#"));
            Assert.Equal(3, page.ExtractTableId("* 3S#"));
            Assert.Equal(12, page.ExtractTableId("*123C#"));
            Assert.Equal(0, page.ExtractTableId("GETALL"));
        }
            static Lorrovan.Models.Cus_Table_Home Tile(int id)
        {
            var tile = (Lorrovan.Models.Cus_Table_Home)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Lorrovan.Models.Cus_Table_Home));
            tile.Id = id; tile.Table_Name = "Ban " + id; tile.Timer = new TableTimer(id);
            return tile;
        }

        /// <summary>
        /// Stop keeps the game unpaid and writes the paused minutes of the table timer into the
        /// pause record (Id_Staff), marking it done (Id_Event 0).
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task Stop_saves_the_paused_minutes_on_the_pause_record()
        {
            TestClock.Start();
            int id = new Random().Next(100000, 900000);
            int gameId;
            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
            {
                var game = db.Game_Orders.Add(new Lorrovan.Models.Game_Orders { Id_Table = id, Created_Date = DateTime.Now });
                db.SaveChanges(); gameId = game.Id;
                db.Event_Register.Add(new Lorrovan.Models.Event_Register { Id_Customer = gameId, Id_Staff = 0, Id_Event = 1 });
                db.SaveChanges();
            }
            var tile = Tile(id);
            tile.Timer.IsRunning = true;
            tile.Timer.Pause();
            tile.Timer._pauseStartTime = tile.Timer._pauseStartTime.Value.AddMinutes(-7);
            tile.Timer.Continue();

            var page = (HomePageMVVM2025)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            await page.Stop_GameAsync(tile, null);

            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
            {
                var pause = db.Event_Register.Single(e => e.Id_Customer == gameId);
                Assert.Equal(7, pause.Id_Staff);
                Assert.Equal(0, pause.Id_Event);
                Assert.Null(db.Game_Orders.Single(g => g.Id == gameId).Paid_Date);
            }
        }

        /// <summary>
        /// Auto light-off closes the game with a pause still open counted as paused, as the stop
        /// counts it: 60 minutes played, 5 paused before and 20 paused now bill 35 minutes at 1,000.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task AutoStop_counts_the_open_pause()
        {
            TestClock.Start();
            var now = PreciseClockService.Instance.CurrentTime.DateTime;
            var tile = Tile(0);
            int gameId;
            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
            {
                tile.Current_Table = db.Tables.Add(new Lorrovan.Models.Table { Vn_Table_Name = "Auto Stop", Id_Table_Type = new Random().Next(100000, 900000), Table_Price = 1000 });
                db.SaveChanges(); tile.Id = tile.Current_Table.Id;
                var game = db.Game_Orders.Add(new Lorrovan.Models.Game_Orders { Id_Table = tile.Id, Start_Time = now.AddMinutes(-60), Created_Date = now });
                db.SaveChanges(); gameId = game.Id;
                db.Event_Register.Add(new Lorrovan.Models.Event_Register { Id_Customer = gameId, Id_Staff = 5, Id_Event = 1, Created_Date = now.AddMinutes(-20) });
                db.SaveChanges();
            }
            var page = (HomePageMVVM2025)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            page.List_Table_Item = new System.Collections.ObjectModel.ObservableCollection<Lorrovan.Models.Cus_Table_Home> { tile };
            await page.AutoStopTable(tile.Id, null);

            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
            {
                var game = db.Game_Orders.Single(g => g.Id == gameId);
                Assert.Equal(35, game.Count_Minutes);
                Assert.Equal(35000, game.Price_Game);
            }
        }

        /// <summary>
        /// Loading the home page keeps each table's open game when some open game has no table.
        /// </summary>
        [Fact]
        public void Load_keeps_open_games_when_a_game_has_no_table()
        {
            int tableId, gameId, strayId;
            using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
            {
                var table = db.Tables.Add(new Lorrovan.Models.Table { Vn_Table_Name = "Load", Id_Table_Type = 1, Table_Price = 1000 });
                db.SaveChanges(); tableId = table.Id;
                var game = db.Game_Orders.Add(new Lorrovan.Models.Game_Orders { Id_Table = tableId, Start_Time = DateTime.Now, Created_Date = DateTime.Now });
                var stray = db.Game_Orders.Add(new Lorrovan.Models.Game_Orders { Start_Time = DateTime.Now, Created_Date = DateTime.Now });
                db.SaveChanges(); gameId = game.Id; strayId = stray.Id;
            }
            try
            {
                var page = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
                var bundle = typeof(HomePageMVVM2025).GetMethod("LoadAllTableDataAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(page, null);
                var games = (System.Collections.Generic.Dictionary<int?, System.Collections.Generic.List<Lorrovan.Models.Game_Orders>>)bundle.GetType().GetProperty("GameOrdersByTable").GetValue(bundle);
                Assert.True(games.ContainsKey(tableId));
                Assert.Equal(gameId, games[tableId].Single().Id);
            }
            finally
            {
                using (var db = new Lorrovan.Models.BilliardsDatabaseEntities())
                {
                    db.Game_Orders.Remove(db.Game_Orders.Single(g => g.Id == strayId));
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// After checkout, transfer or a deleted short game the table has no game, and
        /// RefreshTableDatabase (its UpdateTableItemInfo names brushes) gives the card
        /// TableDefaultAsync: Start enabled, Pause and Stop disabled, no money shown.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task Free_card_can_be_started_again()
        {
            var tile = Tile(1);
            tile.Start_Disabled = false; tile.Pause_Disabled = true; tile.Stop_Disabled = true; tile.Table_Game_Money_Display = 45000;
            var page = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HomePageMVVM2025));
            await (System.Threading.Tasks.Task)typeof(HomePageMVVM2025).GetMethod("TableDefaultAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(page, new object[] { tile });
            Assert.True(tile.Start_Disabled);
            Assert.False(tile.Pause_Disabled);
            Assert.False(tile.Stop_Disabled);
            Assert.Equal(0, tile.Table_Game_Money_Display);
        }
    }
}
