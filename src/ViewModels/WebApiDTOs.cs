/*
 * Defines the plain data shapes the web API exchanges for combos and their detail lines, training
 * cards and their discounted time slots, and the electronic invoice settings. Response types carry
 * display-ready values such as dates as strings, joined names and counts. Request types carry what
 * a client sends back and leave out those derived values.
 */
using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    // =================== Combo & thẻ tập luyện ===================

    /// <summary>Combo khuyến mãi (Events) kèm số dòng chi tiết.</summary>
    public class ComboDto
    {
        public int Id { get; set; }
        public string Event_Name { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int Discount_Game { get; set; }
        public int Minutes_Free { get; set; }
        /// <summary>
        /// Number of Events_Detail lines belonging to this combo, so a list can show it without
        /// loading the details.
        /// </summary>
        public int Detail_Count { get; set; }
    }

    /// <summary>Chi tiết combo (Events_Detail), tách CSV danh mục thành dãy số.</summary>
    public class ComboDetailDto
    {
        public int Id { get; set; }
        public int Id_Event { get; set; }
        public int Quantity_Free { get; set; }
        /// <summary>
        /// Holds the category ids as numbers; a client sends the same list back in
        /// ComboDetailRequest.
        /// </summary>
        public List<int> Category_Ids { get; set; }
        public int? Id_Product { get; set; }
        public string Product_Name { get; set; }
    }

    /// <summary>Thẻ tập luyện (Training_Card), tách CSV danh mục thành dãy số.</summary>
    public class TrainingCardDto
    {
        public int Id { get; set; }
        public string Name_Card { get; set; }
        public int Price_Card { get; set; }
        public int Training_Minutes { get; set; }
        public int Free_Product { get; set; }
        public int Discount_Product { get; set; }
        public int Max_Card { get; set; }
        public List<int> Category_Ids { get; set; }
        public int? Id_Product { get; set; }
        public string Product_Name { get; set; }
        public string Emp_Name { get; set; }
        public string Created_Date { get; set; }
        public string Updated_Date { get; set; }
        public int Time_Count { get; set; }
    }

    /// <summary>Khung giờ giảm giờ của thẻ tập luyện (TrainingCard_Time).</summary>
    public class TrainingTimeDto
    {
        public int Id { get; set; }
        public int Card_Id { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        public int Discount_Game { get; set; }
        /// <summary>
        /// Kept as a single string in the response, while TrainingTimeRequest sends the days as a
        /// list of numbers in Days.
        /// </summary>
        public string Apply_Days { get; set; }
    }

    // =================== Cấu hình hoá đơn điện tử ===================

    /// <summary>Cấu hình Viettel S-Invoice (bảng Tax_Invoice). Không trả về mật khẩu.</summary>
    public class TaxInvoiceDto
    {
        public string Api_Url { get; set; }
        public string Tax_Code { get; set; }
        public string Account { get; set; }
        /// <summary>Chỉ báo là đã lưu mật khẩu; không gửi mật khẩu ra ngoài.</summary>
        public bool Has_Password { get; set; }
        public string Pattern { get; set; }
        public string Serial { get; set; }
        public string Invoice_Year { get; set; }
        public int Invoice_Type { get; set; }
        public string Tax_Authority_Code { get; set; }
        public bool Is_Enabled { get; set; }
        public bool Is_Sign_And_Public { get; set; }
        public bool Is_Draft_And_No_Sign { get; set; }
    }

    // =================== Request ===================

    public class ComboRequest
    {
        /// <summary>
        /// Nullable here unlike in ComboDto, as are the two numeric settings below. When a client
        /// leaves these out of the JSON, they deserialize as null rather than 0.
        /// </summary>
        public int? Id { get; set; }
        public string Event_Name { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Discount_Game { get; set; }
        public int? Minutes_Free { get; set; }
    }

    /// <summary>
    /// Mirrors ComboDetailDto without the product name, which the client does not send. Id_Event is
    /// not nullable, so an absent value deserializes as 0.
    /// </summary>
    public class ComboDetailRequest
    {
        public int? Id { get; set; }
        public int Id_Event { get; set; }
        public int Quantity_Free { get; set; }
        public List<int> Category_Ids { get; set; }
        public int? Id_Product { get; set; }
    }

    /// <summary>
    /// Same fields as TrainingCardDto minus the derived ones: product and employee names, dates and
    /// the time count. A client does not set those.
    /// </summary>
    public class TrainingCardRequest
    {
        public int? Id { get; set; }
        public string Name_Card { get; set; }
        public int Price_Card { get; set; }
        public int Training_Minutes { get; set; }
        public int Free_Product { get; set; }
        public int Discount_Product { get; set; }
        public int Max_Card { get; set; }
        public List<int> Category_Ids { get; set; }
        public int? Id_Product { get; set; }
    }

    /// <summary>
    /// Carries the id of the card the slot belongs to. Days arrive as a list instead of the string
    /// used in TrainingTimeDto.
    /// </summary>
    public class TrainingTimeRequest
    {
        public int? Id { get; set; }
        public int Card_Id { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        public int Discount_Game { get; set; }
        /// <summary>Danh sách ngày 1..7 (CN..T7).</summary>
        public List<int> Days { get; set; }
    }

    /// <summary>
    /// Matches TaxInvoiceDto field for field, except that it carries Password in place of
    /// Has_Password. The password therefore travels only inward, never back out in a response.
    /// </summary>
    public class TaxInvoiceRequest
    {
        public string Api_Url { get; set; }
        public string Tax_Code { get; set; }
        public string Account { get; set; }
        /// <summary>Rỗng: giữ nguyên mật khẩu đã lưu. Có giá trị: ghi đè.</summary>
        public string Password { get; set; }
        public string Pattern { get; set; }
        public string Serial { get; set; }
        public string Invoice_Year { get; set; }
        /// <summary>
        /// A plain int, so a value missing from the JSON deserializes as 0, and the boolean flags
        /// below default to false the same way.
        /// </summary>
        public int Invoice_Type { get; set; }
        public string Tax_Authority_Code { get; set; }
        public bool Is_Enabled { get; set; }
        public bool Is_Sign_And_Public { get; set; }
        public bool Is_Draft_And_No_Sign { get; set; }
    }
}
