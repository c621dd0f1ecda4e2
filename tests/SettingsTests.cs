/*
 * Exercises the settings handlers that the phone side calls. Each handler takes an action name, a
 * JSON payload and a role string, and returns a StockResult with Status, Err_Content and Data.
 * Most tests write with one action and read the outcome back through a list or get action, using
 * the Data helper to turn the result into a JToken; one test drives AddCardViewModels directly.
 * Names carry a random Guid suffix so rows left in the shared database by earlier runs do not
 * collide. Refusals are checked by Status false and, where the message is fixed, by its exact
 * text.
 */
using Lorrovan.Models;
using Lorrovan.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace Lorrovan.Tests
{
    /// <summary>
    /// Settings jobs 58-67 through the handlers the phone side calls (TableSettingService,
    /// ComboTrainingTaxService, ClubInfoService, PrinterBankService, LightComService). Writes are
    /// read back through the list/get actions, because a successful write then refreshes the WPF
    /// cache, which does not exist under Mono.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The role strings passed to the handlers: in these tests, Director's writes are accepted
        /// and Accountant's writes are refused.
        /// </summary>
        private const string Director = "Giám Đốc";
        private const string Accountant = "Kế Toán";

        /// <summary>
        /// Converts the handler's untyped Data object into a JToken, so tests can index fields by
        /// name.
        /// </summary>
        private static JToken Data(StockResult r) => JToken.FromObject(r.Data);
        private static string Json(object o) => JsonConvert.SerializeObject(o);

        [Fact]
        public void TableType_Add_IsListed_AndExactPairIsRefused()
        {
            // Six hex characters from a Guid keep the type name unique across runs.
            string name = "Loai " + Guid.NewGuid().ToString("N").Substring(0, 6);
            TableSettingService.Execute("tabletype_add", Json(new { Vn_Table_Name = name }), Director);
            var list = Data(TableSettingService.Execute("tabletype_list", "", Director))["Table_Types"];
            // The missing Korean name takes the Vietnamese one.
            Assert.Contains(list, t => (string)t["Vn_Table_Name"] == name && (string)t["Kr_Table_Name"] == name);

            // After the first add, the stored row holds the name in both languages, so this exact
            // pair already exists and must be refused with the fixed message.
            var again = TableSettingService.Execute("tabletype_add", Json(new { Vn_Table_Name = name, Kr_Table_Name = name }), Director);
            Assert.False(again.Status);
            Assert.Equal("Loại bàn này đã tồn tại.", again.Err_Content);
        }

        [Fact]
        public void Table_Add_IsDirectorOnly_AndListedForDirector()
        {
            string name = "Ban " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The same payload from Accountant must be refused, before any type exists for it.
            var refused = TableSettingService.Execute("table_add", Json(new { Vn_Table_Name = name, Table_Price = 1000 }), Accountant);
            Assert.False(refused.Status);

            TableSettingService.Execute("tabletype_add", Json(new { Vn_Table_Name = name }), Director);
            // Single throws unless exactly one type carries this unique name, and its Id is the
            // type given to the new table.
            int type = (int)Data(TableSettingService.Execute("tabletype_list", "", Director))["Table_Types"].Single(t => (string)t["Vn_Table_Name"] == name)["Id"];
            // Its Status is not read: after the save the handler refreshes the WPF cache, which cannot load under Mono.
            TableSettingService.Execute("table_add", Json(new { Vn_Table_Name = name, Id_Table_Type = type, Table_Price = 1000, Active = true }), Director);
            var tables = Data(TableSettingService.Execute("table_list", "", Director))["Tables"];
            Assert.Contains(tables, t => (string)t["Vn_Table_Name"] == name);
        }

        [Fact]
        public void PriceBand_Add_ForAllTypes_AndBadTimeIsRefused()
        {
            // A random price between 100000 and 999998 identifies this band in the band list.
            // Id_Table 0 makes the band apply to all table types.
            int price = new Random().Next(100000, 999999);
            TableSettingService.Execute("priceband_add",
                Json(new { Id_Table = 0, Start_Time = "08:00", End_Time = "12:00", Price = price, Apply_Days = "2,3" }), Director);
            var bands = Data(TableSettingService.Execute("priceband_init", "", Director))["Bands"];
            Assert.Contains(bands, b => (int)b["Price"] == price);

            // "8h" is not in HH:mm form, so the add is refused with the fixed message checked
            // below.
            var bad = TableSettingService.Execute("priceband_add",
                Json(new { Id_Table = 0, Start_Time = "8h", End_Time = "12:00", Price = 1, Apply_Days = "2" }), Director);
            Assert.False(bad.Status);
            Assert.Equal("Giờ bắt đầu / kết thúc không hợp lệ (định dạng HH:mm).", bad.Err_Content);
        }

        [Fact]
        public void Event_Init_ListsEvents_AndAccountantCannotAdd()
        {
            // Accountant may read the event list but must be refused when adding an event.
            Assert.True(TableSettingService.Execute("event_init", "", Accountant).Status);
            var refused = TableSettingService.Execute("event_add", Json(new { Event_Name = "KM", Event_Type = 1 }), Accountant);
            Assert.False(refused.Status);
        }

        [Fact]
        public void Card_Add_IsListed()
        {
            string name = "The " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A card with discounts, a total value of 1000000 and a real price of 900000, found
            // again in the list by its unique name.
            TableSettingService.Execute("card_add",
                Json(new { Name_Card = name, Type_Card = 1, Discount_Game = 10, Discount_Product = 5, Total_Money_Card = 1000000, Class_Money_Card = 1, Real_Price_Card = 900000 }), Director);
            var cards = Data(TableSettingService.Execute("card_list", "", Director))["Cards"];
            Assert.Contains(cards, c => (string)c["Name_Card"] == name);
        }

        [Fact]
        public void Card_Selection_LoadsItsRealPrice_ForEdit()
        {
            string name = "The " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = new BilliardsDatabaseEntities())
            {
                db.Customer_Cards.Add(new Customer_Cards { Name_Card = name, Type_Card = 1, Total_Money_Card = 1000000, Real_Price_Card = 900000 });
                db.SaveChanges();
            }
            var vm = new Lorrovan.ViewModels.SettingChildViewModels.AddCardViewModels();
            // WindowLoaded fills List_Card_Customer_Cards, so it must run before a card can be
            // selected from it.
            vm.WindowLoaded.Execute(null);
            // Setting the selection loads the card's fields into the form.
            vm.Selected_Customer_Card_Item = vm.List_Customer_Cards.Single(c => c.Name_Card == name);
            // Edit writes the form's Real_Price_Card back to the card.
            Assert.Equal(900000, vm.Real_Price_Card);
        }

        [Fact]
        public void Settings_RefuseUnknownRole()
        {
            // A role that is not one of the known ones is refused, and an empty role is refused by
            // ClubInfoService.
            Assert.False(TableSettingService.Execute("tabletype_list", "", "Nhân Viên").Status);
            Assert.False(ClubInfoService.Execute("clubinfo_get", "", "").Status);
        }

        [Fact]
        public void ClubInfo_SavedAndReadBack_ThroughDbAndConfigFile()
        {
            string name = "CLB " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Opening times are sent as HH:mm strings; the fees, taxes and the discount switch are
            // sent as numbers and a boolean.
            ClubInfoService.Execute("clubinfo_save", Json(new
            {
                Club_Name = name, Club_Hotline = "0900", Club_Address = "HN", Start_Time = "09:00", End_Time = "23:30",
                Paper_Type = 0, Tax_Game = 8, Tax_Product = 10, Service_Fee_Game = 5, Is_Enabled_Discount = true
            }), Director);

            // Club name, times and taxes come back through the get action. The service fee and the
            // discount switch are then read from the config file, so both stores are checked.
            var dto = Data(ClubInfoService.Execute("clubinfo_get", "", Director))["Data"];
            Assert.Equal(name, (string)dto["Club_Name"]);
            Assert.Equal("23:30", (string)dto["End_Time"]);
            Assert.Equal(8.0, (double)dto["Tax_Game"]);
            Assert.Equal(5, ConfigManager.LoadConfig().serviceFeeGame);
            Assert.True(ConfigManager.LoadConfig().isEnabledDiscount);
        }

        [Fact]
        public void VatSettings_SavedInConfig_PasswordKept_AndExclusiveModesRefused()
        {
            // A first save with password pw, then a second with a new tax code and no Password
            // field.
            ComboTrainingTaxService.Execute("taxinv_save", Json(new { Api_Url = "http://127.0.0.1:1/", Tax_Code = "0101", Password = "pw", Invoice_Year = "26" }), "", Director);
            ComboTrainingTaxService.Execute("taxinv_save", Json(new { Api_Url = "http://127.0.0.1:1/", Tax_Code = "0202", Invoice_Year = "26" }), "", Director);
            var cfg = ConfigManager.LoadConfig();
            // The second save changed the tax code but kept the stored password pw, because it
            // sent no password.
            Assert.Equal("0202", cfg.EasyInvoice_TaxCode);
            Assert.Equal("pw", cfg.EasyInvoice_Password);
            // The read-back exposes only whether a password exists, and Accountant is allowed to
            // read it.
            Assert.True((bool)Data(ComboTrainingTaxService.Execute("taxinv_get", "", "", Accountant))["Config"]["Has_Password"]);

            // Turning on both invoice modes at once is refused.
            var both = ComboTrainingTaxService.Execute("taxinv_save", Json(new { Is_Sign_And_Public = true, Is_Draft_And_No_Sign = true }), "", Director);
            Assert.False(both.Status);
        }

        [Fact]
        public void PrinterRouting_ListsAreaOfStoredRow_AndRefusesPrinterNotInstalled()
        {
            string printer = "P-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = new BilliardsDatabaseEntities())
            {
                // A stored routing row whose Reason_Name is the printer name and whose Copy_Number
                // is 2. Its printer is not installed on this machine.
                db.Fixed_Cost.Add(new Fixed_Cost { Reason_Name = printer, Reason_Price = 1, Copy_Number = 2, Created_Date = DateTime.Now });
                db.SaveChanges();
            }
            var configs = Data(PrinterBankService.Execute("printerconfig_init", "", Accountant))["configs"];
            // The stored row must appear in the list, with the area name Bếp and Installed false.
            var row = configs.Single(c => (string)c["Printer_Name"] == printer);
            Assert.Equal("Bếp", (string)row["Area_Name"]);
            Assert.False((bool)row["Installed"]);

            // Adding a routing row for a printer name that is not installed is refused, with the
            // fixed message start checked below.
            var add = PrinterBankService.Execute("printerconfig_add", Json(new { Printer_Name = printer + "x", Area_Id = 0, Copy_Number = 1 }), Director);
            Assert.False(add.Status);
            Assert.StartsWith("Máy in này không có", add.Err_Content);
        }

        [Fact]
        public void LightCom_Init_GivesWiredAndWireless_AndUnknownPortIsRefused()
        {
            using (var db = new BilliardsDatabaseEntities())
            {
                // Removes every stored port row and keeps one wired row on a path that does not
                // exist.
                db.Setting_Coms.RemoveRange(db.Setting_Coms.ToList());
                db.Setting_Coms.Add(new Setting_Coms { Setting_Com = "/dev/nonexistent", Type_Com = 1 });
                db.SaveChanges();
            }
            var data = Data(LightComService.Execute("lightcom_init", "", Accountant));
            var devices = data["Devices"];
            // The list holds type 1 and then type 2, even though only type 1 is stored.
            Assert.Equal(new[] { 1, 2 }, devices.Select(d => (int)d["Type_Com"]).ToArray());
            Assert.Equal("/dev/nonexistent", (string)devices[0]["Port"]);
            // The stored path is echoed back, with Port_Present false because no such port exists.
            Assert.False((bool)devices[0]["Port_Present"]);

            // Saving an unknown port is refused for Director, with a message that names the port.
            var save = LightComService.Execute("lightcom_save", Json(new { Type_Com = 2, Port = "NOPORT9" }), Director);
            Assert.False(save.Status);
            Assert.StartsWith("Cổng NOPORT9 không có", save.Err_Content);
            // The same save from Accountant is also refused.
            Assert.False(LightComService.Execute("lightcom_save", Json(new { Type_Com = 2, Port = "NOPORT9" }), Accountant).Status);
        }
    }
}
