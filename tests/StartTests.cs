/*
 * Checks two startup rules without any network. The clock tests write an offset file and a
 * checkpoint file in the Data folder and create a fresh clock through its non-public constructor.
 * They then invoke its private fallback method by reflection and read CanStartApp,
 * StartupBlockReason and CurrentTime. Dispose deletes both files after each test. The role tests
 * add a role row and show that the cache keeps the first value it read until ClearCache is called.
 */
using System;
using System.IO;
using System.Reflection;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    // The clock gate's offline rules (PreciseClockService, run from App.OnStartup when no NTP/HTTP time
    // answers). The fallback is reached without any network by calling it directly on a fresh instance.
    [Collection("PreciseClockFiles")]
    public class StartClockGateTests : IDisposable
    {
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        private static readonly string OffsetFile = Path.Combine(DataDir, "time_offset.dat");
        private static readonly string CheckpointFile = Path.Combine(DataDir, "time_checkpoint.dat");

        private static PreciseClockService Offline(TimeSpan? savedOffset, DateTimeOffset checkpoint)
        {
            // Passing true lets Activator reach the non-public constructor, so each test gets its
            // own instance.
            var clock = (PreciseClockService)Activator.CreateInstance(typeof(PreciseClockService), true);
            // A null offset deletes the file, which drives the no-saved-offset branch.
            if (savedOffset.HasValue) File.WriteAllText(OffsetFile, savedOffset.Value.TotalSeconds.ToString());
            else File.Delete(OffsetFile);
            // The round-trip "O" format keeps the UTC offset, and the last test parses it back.
            File.WriteAllText(CheckpointFile, checkpoint.ToString("O"));
            typeof(PreciseClockService).GetMethod("HandleFallbackMode", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(clock, null);
            return clock;
        }

        /// <summary>
        /// xUnit builds a new class instance per test and disposes it afterwards, so no file
        /// carries into the next test.
        /// </summary>
        public void Dispose()
        {
            File.Delete(OffsetFile);
            File.Delete(CheckpointFile);
        }

        [Fact]
        public void ClockMovedBackBeforeLastSync_BlocksStart()
        {
            // A checkpoint one hour ahead means the local clock now reads earlier than the last
            // sync.
            var clock = Offline(TimeSpan.FromSeconds(30), DateTimeOffset.Now.AddHours(1));
            Assert.False(clock.CanStartApp);
            Assert.Contains("quá khứ", clock.StartupBlockReason);
        }

        [Fact]
        public void LastSyncOlderThanSevenDays_BlocksStart()
        {
            // The block reason names the age in days, so eight days back must show "8 ngày".
            var clock = Offline(TimeSpan.FromSeconds(30), DateTimeOffset.Now.AddDays(-8));
            Assert.False(clock.CanStartApp);
            Assert.Contains("8 ngày", clock.StartupBlockReason);
        }

        [Fact]
        public void RecentSyncWithSavedOffset_StartsOnCorrectedTime()
        {
            var clock = Offline(TimeSpan.FromMinutes(10), DateTimeOffset.Now.AddDays(-1));
            Assert.True(clock.CanStartApp);
            // A 10-minute offset puts CurrentTime about 10 minutes ahead of Now; the 0.1-minute
            // margin covers the time the test takes to run.
            Assert.InRange((clock.CurrentTime - DateTimeOffset.Now).TotalMinutes, 9.9, 10.1);
        }

        [Fact]
        public void DriftOverFiveMinutesWithoutOffset_BlocksStart()
        {
            var clock = Offline(null, DateTimeOffset.Now.AddMinutes(-6));
            Assert.False(clock.CanStartApp);
            Assert.Contains("KHÔNG CHÍNH XÁC", clock.StartupBlockReason);
        }

        [Fact]
        public void DriftBetweenTwoAndFiveMinutes_StartsAndMovesCheckpoint()
        {
            // With 3 minutes of drift the app starts, and the checkpoint file is expected to be
            // rewritten to about the current time.
            var clock = Offline(null, DateTimeOffset.Now.AddMinutes(-3));
            Assert.True(clock.CanStartApp);
            var moved = DateTimeOffset.Parse(File.ReadAllText(CheckpointFile));
            Assert.True(DateTimeOffset.Now - moved < TimeSpan.FromMinutes(1));
        }
    }

    // Module access that the module login (LoginWindowViewModels.Login_Command) reads for a user's role.
    public class StartUserRoleCacheTests
    {
        private static int AddRole(string access)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var role = new UserRole { Role_Name = "Nhân viên", Module_Access = access, Active = 0 };
                db.UserRoles.Add(role);
                db.SaveChanges();
                // The Id is only filled in once SaveChanges has inserted the row.
                return role.Id;
            }
        }

        [Fact]
        public void StaffRole_GetsItsModules_KeptInCacheUntilCleared()
        {
            int staff = AddRole("3,6");
            Assert.Equal("3,6", UserRoleCache.GetModuleAccess(staff));

            using (var db = new BilliardsDatabaseEntities())
            {
                db.UserRoles.Find(staff).Module_Access = "3";
                db.SaveChanges();
            }
            // The row now says "3", but the cache still returns the value it read first.
            Assert.Equal("3,6", UserRoleCache.GetModuleAccess(staff));
            UserRoleCache.ClearCache();
            Assert.Equal("3", UserRoleCache.GetModuleAccess(staff));
        }

        [Fact]
        public void UnknownRole_GetsNoModules()
        {
            // No role has Id -1, so no module string comes back.
            Assert.Null(UserRoleCache.GetModuleAccess(-1));
        }
    }
}
