/*
 * Runs the socket handlers and view models against the test database and checks their writes by
 * reading them back through fresh BilliardsDatabaseEntities contexts. Each request is a typed
 * request object serialized with J and passed with a caller name and role, and the role string
 * decides whether a handler acts. Replies come back as StockResult: Status reports success and
 * Data is read as JSON through Data. Rows a test needs but does not exercise are inserted
 * directly, as NewCustomer does, and the fingerprint manager is checked with no reader attached.
 */
using System;
using System.Linq;
using Lorrovan.Models;
using Lorrovan.Services;
using Lorrovan.ViewModels;
using Lorrovan.ViewModels.ManagerChildViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Customers, cards, campaigns/vouchers, staff accounts and error/bonus records, through the
    /// socket handlers the phone side uses (CustomerService, CampaignService, UserAccountService)
    /// and AddErrorBonusViewModels' commands. After a write the handlers refresh the WPF caches,
    /// which needs WPF, so writes are checked in the database. Each test uses its own names.
    /// </summary>
    public class CustomerTests
    {
        /// <summary>
        /// The role passed to each handler call that is expected to succeed; calls made with
        /// another role are expected to return Status false.
        /// </summary>
        private const string Director = "Giám Đốc";

        /// <summary>
        /// Handlers take their request as a JSON string, so each typed request is serialized with
        /// Json.NET first.
        /// </summary>
        private static string J(object o) => JsonConvert.SerializeObject(o);
        /// <summary>
        /// Turns the reply's Data object into a JObject so tests can index it by property name,
        /// e.g. Data(r)["Customers"].
        /// </summary>
        private static JObject Data(StockResult r) => JObject.FromObject(r.Data);

        /// <summary>
        /// Inserts a customer straight through the context, bypassing the handlers, and returns the
        /// Id the database assigned during SaveChanges.
        /// </summary>
        private static int NewCustomer(string name, string phone)
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                var c = new Customer { Real_Name = name, Display_Name = name, Number_Phone = phone, Created_Date = DateTime.Now };
                db.Customers.Add(c);
                db.SaveChanges();
                return c.Id;
            }
        }

        [Fact]
        public void Customer_handlers_add_edit_search_delete()
        {
            // A save with no Id is expected to insert a new row; the reply is not read, and the
            // next block finds the row by its phone instead.
            CustomerService.Execute("customer_save", J(new CustomerRequest { Real_Name = "Khach Test A", Display_Name = "THE-A", Number_Phone = "0901000001", Date_Of_Birth = "1990-05-01", Discount = 10 }), Director);
            int id;
            using (var db = new BilliardsDatabaseEntities())
            {
                // Single also fails the test if the phone matches more than one row.
                var c = db.Customers.Single(x => x.Number_Phone == "0901000001");
                Assert.Equal("Khach Test A", c.Real_Name);
                Assert.Equal((byte?)10, c.Discount);
                id = c.Id;
            }

            // The same action with Id set is expected to update that row in place rather than add
            // a second customer.
            CustomerService.Execute("customer_save", J(new CustomerRequest { Id = id, Real_Name = "Khach Test B", Display_Name = "THE-B", Number_Phone = "0901000001" }), Director);
            Assert.Equal("Khach Test B", new BilliardsDatabaseEntities().Customers.Single(x => x.Id == id).Real_Name);

            // The key is lower case while the stored name is "Khach Test B", so this expects the
            // search to ignore case; Single requires exactly one hit.
            var found = CustomerService.Execute("customer_list", J(new CustomerRequest { Key = "khach test b" }), Director);
            Assert.True(found.Status);
            Assert.Equal(id, (int)Data(found)["Customers"].Single()["Id"]);

            // Delete needs only the Id; the check afterwards uses a new context, so it sees the
            // table rather than entities an earlier context tracked.
            CustomerService.Execute("customer_delete", J(new CustomerRequest { Id = id }), Director);
            Assert.False(new BilliardsDatabaseEntities().Customers.Any(x => x.Id == id));
        }

        [Fact]
        public void Customer_save_refuses_a_phone_another_customer_uses_and_staff_without_permission()
        {
            // Next(10000000, 99999999) gives eight digits, so the phone is ten digits starting
            // with 09.
            string phone = "09" + new Random().Next(10000000, 99999999);   // the test database is kept between runs
            NewCustomer("Khach Trung So", phone);
            // A second customer with the same phone must be refused, and the count check after it
            // confirms that nothing was inserted.
            var r = CustomerService.Execute("customer_save", J(new CustomerRequest { Real_Name = "Khach Khac", Display_Name = "X", Number_Phone = phone }), Director);
            Assert.False(r.Status);
            Assert.Equal(1, new BilliardsDatabaseEntities().Customers.Count(x => x.Number_Phone == phone));
            // The same handler called with another role is expected to refuse even a read with an
            // empty request.
            Assert.False(CustomerService.Execute("customer_list", "{}", "Thu Ngân").Status);
        }

        [Fact]
        public void Bought_card_starts_with_its_full_balance_and_price_paid()
        {
            int customerId = NewCustomer("Khach The", "0901000003");
            int cardId;
            using (var db = new BilliardsDatabaseEntities())
            {
                // Face value 500,000 and price 450,000 differ, so the bought copy shows which
                // amount lands in which column.
                var card = new Customer_Cards { Name_Card = "The 500k Test", Type_Card = 2, Total_Money_Card = 500000, Real_Price_Card = 450000, Created_Date = DateTime.Now };
                db.Customer_Cards.Add(card);
                db.SaveChanges();
                cardId = card.Id;
            }

            CustomerService.Execute("customer_card_add", J(new CustomerRequest { Id = customerId, Card_Id = cardId, Exp_Date = DateTime.Now.AddMonths(3).ToString("yyyy-MM-dd") }), Director);

            // Expected copy: Total_Card_Money and Current_Money_Card both take the 500,000 face
            // value, Total_Payment_Card takes the 450,000 price, and the date-only expiry is
            // stored at hour 23 of that day.
            var bought = new BilliardsDatabaseEntities().Customer_Buy_Cards.Single(b => b.Id_Customer == customerId);
            Assert.Equal(cardId, bought.Id_Card);
            Assert.Equal(500000, bought.Total_Card_Money);
            Assert.Equal(500000, bought.Current_Money_Card);
            Assert.Equal(450000, bought.Total_Payment_Card);
            Assert.Equal(23, bought.Exp_Date.Value.Hour);

            // A request that names both a money card and a training card is expected to be
            // refused.
            var both = CustomerService.Execute("customer_card_add", J(new CustomerRequest { Id = customerId, Card_Id = cardId, Training_Card_Id = 1, Exp_Date = "2030-01-01" }), Director);
            Assert.False(both.Status);
        }

        /// <summary>
        /// The customer's card window (DetailCustomerViewModels): a bought card chosen from the
        /// list just opened is edited and saved at once.
        /// </summary>
        [Fact]
        public void Bought_card_edit_is_saved_on_first_try()
        {
            TestClock.Start();
            int customerId = NewCustomer("Khach Sua The", "0901000004");
            using (var db = new BilliardsDatabaseEntities())
            {
                // The card is saved before the bought row is added, because that row needs the
                // card's generated Id.
                var card = db.Customer_Cards.Add(new Customer_Cards { Name_Card = "The Sua Test", Type_Card = 2, Total_Money_Card = 100000 });
                db.SaveChanges();
                db.Customer_Buy_Cards.Add(new Customer_Buy_Cards { Id_Customer = customerId, Id_Card = card.Id, Type_Card = 2, Exp_Date = new DateTime(2031, 1, 1) });
                db.SaveChanges();
            }
            // Id_Customer is set before WindowLoaded runs; the next line expects
            // List_Cus_Customer_Buy_Cards to hold exactly this customer's one bought card.
            var vm = new ViewModels.CustomerChildViewModels.DetailCustomerViewModels { Id_Customer = customerId };
            vm.WindowLoaded.Execute(null);
            vm.Selected_Cus_Customer_Buy_Card_Item = vm.List_Cus_Customer_Buy_Cards.Single();
            vm.Exp_Date = new DateTime(2032, 2, 2);
            // The selection and the new date are set first, and a single Execute is expected to
            // write 2032-02-02 to the database.
            vm.Edit_Customer_Cards.Execute(null);

            Assert.Equal(new DateTime(2032, 2, 2), new BilliardsDatabaseEntities().Customer_Buy_Cards.Single(b => b.Id_Customer == customerId).Exp_Date);
        }

        [Fact]
        public void Bought_money_card_is_not_switched_to_a_training_card()
        {
            int customerId = NewCustomer("Khach Doi The", "0901000005");
            int buyId, trainingId;
            using (var db = new BilliardsDatabaseEntities())
            {
                var card = db.Customer_Cards.Add(new Customer_Cards { Name_Card = "The Tien Test", Type_Card = 2, Total_Money_Card = 300000 });
                // Both cards are saved before the bought row is added, so the training card's Id
                // exists for the edit request.
                var training = db.Training_Cards.Add(new Training_Cards { Name_Card = "The Tap Test", Training_Minutes = 600, Created_Date = DateTime.Now, Updated_Date = DateTime.Now });
                db.SaveChanges();
                var bought = db.Customer_Buy_Cards.Add(new Customer_Buy_Cards { Id_Customer = customerId, Id_Card = card.Id, Type_Card = 2, Total_Card_Money = 300000, Current_Money_Card = 300000, Exp_Date = new DateTime(2031, 1, 1) });
                db.SaveChanges();
                buyId = bought.Id;
                trainingId = training.Id;
            }

            CustomerService.Execute("customer_card_edit", J(new CustomerRequest { Id = buyId, Training_Card_Id = trainingId, Exp_Date = "2031-01-01" }), Director);

            // The 300,000 left on the card is money; as a training card it would be read as minutes.
            var row = new BilliardsDatabaseEntities().Customer_Buy_Cards.Single(b => b.Id == buyId);
            Assert.Equal((2, 300000), (row.Type_Card.Value, row.Current_Money_Card.Value));
        }

        [Fact]
        public void Campaign_vouchers_are_created_with_unique_prefixed_codes()
        {
            // The caller's account name is passed alongside the role, and the reply's Data carries
            // the new Campaign_Id.
            var saved = CampaignService.Execute("campaign_save", J(new CampaignRequest { Campaign_Name = "Tet Test", Campaign_Note = "Giam gia Tet" }), "admin", Director);
            Assert.True(saved.Status);
            int campaignId = (int)Data(saved)["Campaign_Id"];

            var created = CampaignService.Execute("voucher_create", J(new CampaignRequest
            {
                Campaign_Id = campaignId, Prefix_Key = "tet", Voucher_Type = 1, Voucher_Class = 1,
                Discount_Game = 20, Quantity = 5, Expired = DateTime.Now.AddDays(10).ToString("yyyy-MM-dd")
            }), "admin", Director);
            Assert.True(created.Status);

            var vouchers = new BilliardsDatabaseEntities().Vouchers.Where(v => v.Campaign_Id == campaignId).ToList();
            Assert.Equal(5, vouchers.Count);
            // Each code is expected to be the prefix in upper case followed by eight capital
            // letters or digits, so "tet" becomes TET plus 8 characters.
            Assert.All(vouchers, v => Assert.Matches("^TET[A-Z0-9]{8}$", v.Voucher_Code));
            // A distinct count of 5 means no two generated codes collide.
            Assert.Equal(5, vouchers.Select(v => v.Voucher_Code).Distinct().Count());
            // Remain_Discount_Game is expected to start at the full Discount_Game of 20.
            Assert.All(vouchers, v => Assert.Equal(20, v.Remain_Discount_Game));

            // A search by one exact code is expected to report a Total of 1.
            var list = CampaignService.Execute("voucher_list", J(new CampaignRequest { Campaign_Id = campaignId, Key = vouchers[0].Voucher_Code }), "admin", Director);
            Assert.Equal(1, (int)Data(list)["Total"]);
            // The campaign now has five vouchers, and the delete is expected to fail.
            Assert.False(CampaignService.Execute("campaign_delete", J(new CampaignRequest { Id = campaignId }), "admin", Director).Status);
        }

        [Fact]
        public void Voucher_create_refuses_bad_prefix_and_past_expiry()
        {
            // The program starts its clock in App.OnStartup (offline: machine time); the expiry is checked against it.
            TestClock.Start();
            int campaignId = (int)Data(CampaignService.Execute("campaign_save", J(new CampaignRequest { Campaign_Name = "Loi Test", Campaign_Note = "x" }), "admin", Director))["Campaign_Id"];
            // The prefix contains a letter outside A-Z, so the request is expected to be refused
            // even though the expiry is tomorrow.
            var bad = new CampaignRequest { Campaign_Id = campaignId, Prefix_Key = "TẾT", Voucher_Type = 2, Voucher_Class = 2, Discount_Hours = 60, Quantity = 1, Expired = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") };
            Assert.False(CampaignService.Execute("voucher_create", J(bad), "admin", Director).Status);
            // The same request with a plain prefix but an expiry two days back tests the date
            // check on its own.
            bad.Prefix_Key = "OK"; bad.Expired = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
            Assert.False(CampaignService.Execute("voucher_create", J(bad), "admin", Director).Status);
            Assert.False(new BilliardsDatabaseEntities().Vouchers.Any(v => v.Campaign_Id == campaignId));
        }

        [Fact]
        public void Staff_account_is_added_with_its_role_and_default_password_by_the_director_only()
        {
            int roleId;
            using (var db = new BilliardsDatabaseEntities())
            {
                // Seeds a role with the same name as Director next to the role the new account
                // will get.
                db.UserRoles.Add(new UserRole { Role_Name = "Giám Đốc", Module_Access = "0,1,2,3,4,5,6,7" });
                db.SaveChanges();
                var role = new UserRole { Role_Name = "Kế Toán", Module_Access = "3" };
                db.UserRoles.Add(role);
                db.SaveChanges();
                roleId = role.Id;
            }
            var req = new UserAccountRequest
            {
                Account = "nv_test", Real_Name = "Nhan Vien Test", Number_Phone = "0902000001", Address = "HCM",
                Date_Of_Birth = "1995-01-02", Role_Id = roleId, Type_Salary = 2, Salary = 30000, Start_Time = "08:00", End_Time = "17:30"
            };
            // An account named "kt" with the other role is expected to be refused.
            Assert.False(UserAccountService.Execute("useracct_add", J(req), "kt", "Kế Toán").Status);

            UserAccountService.Execute("useracct_add", J(req), "admin", Director);
            var user = new BilliardsDatabaseEntities().Users.Single(u => u.Account == "nv_test");
            // Role is a byte? column, so the role Id is compared as one.
            Assert.Equal((byte?)roleId, user.Role);
            Assert.Equal(UserAccountService.DefaultPassword, user.Password);
            Assert.Equal(2, user.Type_Salary);
            // The "17:30" string is expected to become the time of day of End_Time.
            Assert.Equal(new TimeSpan(17, 30, 0), user.End_Time.Value.TimeOfDay);

            // useracct_init returns roles with lower-case keys, and permission is expected to hold
            // the role's name.
            var roles = Data(UserAccountService.Execute("useracct_init", "{}", "admin", Director))["roles"];
            Assert.Equal("Kế Toán", (string)roles.Single(r => (int)r["id"] == roleId)["permission"]);

            // Rollback takes the user's Id and is expected to remove the row.
            UserAccountService.Execute("useracct_rollback", J(new UserAccountRequest { Id = user.Id }), "admin", Director);
            Assert.False(new BilliardsDatabaseEntities().Users.Any(u => u.Account == "nv_test"));
        }

        [Fact]
        public void Error_bonus_records_are_filtered_by_day_and_deleted()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Two records for the same staff name: Type 1 on 5 March and Type 2 on 7 March,
                // both at 09:00.
                db.User_Check_Errors.Add(new User_Check_Errors { Staff_Name = "NV Loc", Error_Name = "Di tre", Error_Price = 50000, Type = 1, Created_Date = new DateTime(2031, 3, 5, 9, 0, 0) });
                db.User_Check_Errors.Add(new User_Check_Errors { Staff_Name = "NV Loc", Error_Name = "Thuong", Error_Price = 100000, Type = 2, Created_Date = new DateTime(2031, 3, 7, 9, 0, 0) });
                db.SaveChanges();
            }
            // The start is 18:00 and the end is midnight of 5 March, yet the 09:00 record is
            // expected to match, so the filter compares whole days; the 7 March record falls
            // outside.
            var vm = new AddErrorBonusViewModels { Start_Filter_Error_Date = new DateTime(2031, 3, 5, 18, 0, 0), End_Filter_Error_Date = new DateTime(2031, 3, 5) };
            vm.Filter_Error_Command.Execute(null);
            var record = Assert.Single(vm.List_Users_Check_Errors);
            Assert.Equal("Di tre", record.Error_Name);

            // Delete acts on Selected_Item and is expected to remove the record from the list as
            // well as from the table.
            vm.Selected_Item = record;
            vm.Delete_Error_User_Command.Execute(null);
            Assert.Empty(vm.List_Users_Check_Errors);
            Assert.False(new BilliardsDatabaseEntities().User_Check_Errors.Any(e => e.Error_Name == "Di tre" && e.Staff_Name == "NV Loc"));
        }

        [Fact]
        public void Fingerprint_enrolment_reports_that_no_reader_is_there()
        {
            // .Result blocks on each task; with no reader attached, every call is expected to
            // report failure rather than throw.
            Assert.False(ZKFingerManager.Instance.InitializeAsync().Result);
            Assert.False(ZKFingerManager.Instance.IsReady);
            var enrol = ZKFingerManager.Instance.EnrollFingerprintAsync(1).Result;
            Assert.False(enrol.Success);
            Assert.False(ZKFingerManager.Instance.IdentifyFingerprintAsync().Result.Success);
        }
    }
}
