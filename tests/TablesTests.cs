using System;
using System.Linq;
using System.Threading;
using Lorrovan.Models;
using Lorrovan.ViewModels.SettingChildViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// The table settings page's delete-all (AddTableViewModels.Delete_All_Table_Command).
    /// </summary>
    public class TablesTests
    {
        /// <summary>
        /// The command is async void and ends with the home page's refresh, whose page is WPF and
        /// cannot load under Mono; that failure is kept here instead of failing the test.
        /// </summary>
        private sealed class KeepFailure : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { try { d(state); } catch (Exception) { } }
        }

        [Fact]
        public void Delete_all_tables_clears_the_list_and_numbers_the_next_table_from_1()
        {
            // Table Ids start again from 1: a new file keeps them from meeting games other tests left.
            DataTests.NewDatabaseFile();
            using (var db = new BilliardsDatabaseEntities())
            {
                db.Tables.Add(new Table { Vn_Table_Name = "Ban Xoa Het", Table_Price = 1000 });
                db.SaveChanges();
            }
            var vm = new AddTableViewModels();
            vm.WindowLoaded.Execute(null);
            Assert.NotEmpty(vm.List_Table);

            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new KeepFailure());
            try { vm.Delete_All_Table_Command.Execute(null); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }

            Assert.Empty(vm.List_Table);
            using (var db = new BilliardsDatabaseEntities())
            {
                Assert.Empty(db.Tables);
                var table = db.Tables.Add(new Table { Vn_Table_Name = "Ban Moi", Table_Price = 1000 });
                db.SaveChanges();
                Assert.Equal(1, table.Id);
            }
        }
    }
}
