using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    // What a new install needs before any module opens: who is signed in, the first account, the stand-ins.
    public class FirstStartTests
    {
        /// <summary>A compiled view of the program (BAML in Lorrovan.g.resources), as text.</summary>
        private static string View(string name)
        {
            using (var reader = new ResourceReader(typeof(LoginWindowViewModels).Assembly.GetManifestResourceStream("Lorrovan.g.resources")))
            {
                reader.GetResourceData(name, out _, out byte[] data);
                return Encoding.UTF8.GetString(data);
            }
        }

        // The ~67 readers of "the current staff" take `new LoginWindow().DataContext`, and the module login fills
        // New_Login_Window's: both are WPF windows, which cannot be created under Mono. So the sharing is checked
        // where it is made, in the compiled views: both windows take the one view model the App's resources hold.
        [Fact]
        public void BothLoginWindows_TakeTheOneLoginViewModelOfTheApp()
        {
            string app = View("app.baml");
            Assert.Contains("LoginWindowViewModels", app);
            Assert.Contains("Login_ViewModel", app);
            foreach (string window in new[] { "loginwindow.baml", "new_login_window.baml" })
            {
                Assert.Contains("Login_ViewModel", View(window));
                Assert.DoesNotContain("LoginWindowViewModels", View(window));
            }
        }

        [Fact]
        public void NewDatabase_DirectorSignsInToEveryModule_AndTheClubHasItsHours()
        {
            DataTests.NewDatabaseFile();
            UserRoleCache.ClearCache();
            using (var db = new BilliardsDatabaseEntities())
            {
                // LoginWindowViewModels.Login_Command's check, with the account the README names.
                User director = db.Users.Single(s => (s.Account == "admin" || s.Number_Phone == "admin") && s.Password == "1234@");
                string access = UserRoleCache.GetModuleAccess(director.Role ?? 0);
                Assert.All(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 11 }, module => Assert.Contains(module.ToString(), access));
                Assert.Equal("Giám Đốc", db.UserRoles.Find(1).Role_Name);
                // The role editor deletes only a role with Active set; the staff pages read the date of birth.
                Assert.Null(db.UserRoles.Find(1).Active);
                Assert.NotNull(director.Date_Of_Birth);
                // AddCustomerVM's load: one row, both times set.
                Club_Info club = db.Club_Info.SingleOrDefault();
                Assert.True(club.Start_Time.Value < club.End_Time.Value);
            }
        }

        [Fact]
        public void StandIns_StartedFromTheirFile_KnowOnlyTheListedPhoneAccounts()
        {
            // The shipped standins.json on the program's VendorServerUrl; asked as the phone side asks it.
            IDisposable[] standIns = StandIns.Program.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standins.json"));
            try
            {
                MethodInfo check = typeof(SocketManager).GetMethod("TryGetStockWebUser", BindingFlags.NonPublic | BindingFlags.Instance);
                object[] listed = { "giamdoc", "club1", null }, other = { "khach", "club1", null };
                Assert.True((bool)check.Invoke(SocketManager.Instance, listed));
                Assert.Equal("Giám Đốc", listed[2]);
                Assert.False((bool)check.Invoke(SocketManager.Instance, other));
            }
            finally
            {
                foreach (IDisposable standIn in standIns) standIn.Dispose();
            }
        }
    }
}
