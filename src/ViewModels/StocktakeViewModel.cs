using System;
using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    public class StocktakeLineInput
    {
        public int Id { get; set; }          // Id_StocktakeSheet_Line
        public double? Actual { get; set; }  // Tồn thực tế
        public string Note { get; set; }     // Ghi chú riêng (chỉ gửi khi muốn sửa)
    }

    public class StocktakeRequest
    {
        public int? Id { get; set; }               // Id biên bản (null = Draft)
        public int? Id_Line { get; set; }          // Id thành phần sửa lẻ
        /// <summary>
        /// This is a string, so its format is not checked by the type.
        /// </summary>
        public string Start_Date { get; set; }     // "yyyy-MM-dd" — kỳ kiểm kho
        public string Note { get; set; }
        public bool Confirm { get; set; }
        public bool Auto_Adjust { get; set; }
        public List<StocktakeLineInput> Lines { get; set; }
    }

    public class StocktakeSheetDto
    {
        public int Id { get; set; }
        public string Sheet_Code { get; set; }
        public int Status { get; set; }              // -1 Draft / 0 Hủy / 1 Đã kiểm kho
        public string Status_Text { get; set; }
        /// <summary>
        /// This is a display format; parsing it as the "yyyy-MM-dd" request format would fail.
        /// </summary>
        public string Period_Start { get; set; }     // "dd/MM/yyyy"
        public string Period_End { get; set; }
        public string Staff_Name { get; set; }
        public string Created_Date { get; set; }     // "dd/MM/yyyy HH:mm"
        public string Applied_Date { get; set; }
        public string Applied_Staff_Name { get; set; }
        public string Note { get; set; }
        public int Total_Items { get; set; }
        public int Total_Short { get; set; }
        public int Total_Over { get; set; }
    }

    /// <summary>Loại dòng kiểm kho (Stocktake_Details.Item_Type).</summary>
    public static class StockItemType
    {
        /// <summary>
        /// These constants are byte while StocktakeLineDto.Item_Type is int; comparisons between
        /// them still work because byte widens to int implicitly.
        /// </summary>
        public const byte Product = 1;
        public const byte Ingredient = 2;
    }

    public class StocktakeLineDto
    {
        public int Id { get; set; }
        public int Item_Type { get; set; }            // 1 = Hàng bán, 2 = Nguyên liệu (StockItemType)
        public int? Id_Product { get; set; }
        public int? Id_Ingredient { get; set; }
        public string Item_Name { get; set; }
        public string Unit { get; set; }              // Đơn vị sở hữu
        public int? Warehouse_Type { get; set; }

        public double Beginning { get; set; }
        public double Bought { get; set; }
        /// <summary>Đã bán/sử dụng — GỘP thêm hao hụt chế biến (shelf-produced): Hàng bán ăn
        /// trong Turnover của SP tạo kệ, Nguyên liệu ăn trong chênh lệch Nhập−Sử dụng của SP
        /// tạo kệ. Chỉ thế mới khớp tuyệt đối với Tồn kho hiện hành (xem backend Notes).</summary>
        public double Sold { get; set; }
        /// <summary>
        /// Other is added to System, so a negative value lowers it. Example: Beginning 20, Bought
        /// 5, Sold 12 and Other -1 give System 12.
        /// </summary>
        public double Other { get; set; }
        /// <summary>Lý thuyết = Beginning + Bought − (Sold + hao hụt chế biến) + Other.</summary>
        public double System { get; set; }
        /// <summary>
        /// Example: with System 10 and Actual 8, Adjust is -2, a shortage of 2; with Actual 13 it
        /// is +3, an overage.
        /// </summary>
        public double? Actual { get; set; }
        /// <summary>Actual − System: + là thừa, - là thiếu.</summary>
        public double? Adjust { get; set; }
        public string Note { get; set; }

        /// <summary>Số xuất chuyển kho phát sinh trong kỳ (0 nếu là hàng bán).</summary>
        public double Moved { get; set; }
        /// <summary>True nếu có xuất chuyển kho phát sinh.</summary>
        public bool Has_Moved { get; set; }

        /// <summary>True = số Adjust đã được ghi vào phiếu Hàng mua/Sử dụng sau khi bấm Kiểm kho.</summary>
        public bool Auto_Adjusted { get; set; }
        /// <summary>Số thực tự điều chỉnh. &gt;0 là thừa, &lt;0 là thiếu.</summary>
        public double Auto_Delta { get; set; }

        /// <summary>Nguyên liệu Hàng mua chưa xác nhận đến ngày đang kiểm kho.</summary>
        public double Pending_Bought { get; set; }
        /// <summary>Hàng bán Order chưa thanh toán đến ngày đang kiểm kho.</summary>
        public double Pending_Sold { get; set; }
    }

    public class StocktakeSheetDetailDto
    {
        public StocktakeSheetDto Sheet { get; set; }
        public List<StocktakeLineDto> Lines { get; set; }
        /// <summary>Tổng số xuất chuyển kho trong kỳ (đã cộng vào System).</summary>
        public int Moved_Count { get; set; }
        /// <summary>Số dòng đã tự bù bằng Hàng mua/Sử dụng khi duyệt.</summary>
        public int Auto_Adjusted_Count { get; set; }
        /// <summary>Số dòng còn phiếu/Order trong tương lai cần xác nhận trước khi kiểm kho.</summary>
        public int Pending_Count { get; set; }
    }

    public class StocktakeListDto
    {
        public List<StocktakeSheetDto> Items { get; set; }
        public int? Draft_Id { get; set; }                 // Id biên bản nháp đang mở
        public string Last_Applied_End { get; set; }       // Hạn cũ đã kiểm; ngày mới phải lớn hơn hạn này
        /// <summary>
        /// This uses the same "yyyy-MM-dd" format as StocktakeRequest.Start_Date, unlike the
        /// "dd/MM/yyyy" display dates on StocktakeSheetDto.
        /// </summary>
        public string Suggest_Start { get; set; }          // Ngày kiểm gợi ý ("yyyy-MM-dd")
    }

    public class StocktakeApplyDto
    {
        public bool Applied { get; set; }
        public bool Need_Confirm { get; set; }
        public string Confirm_Message { get; set; }
        public int Changed_Lines { get; set; }
        public StocktakeSheetDto Sheet { get; set; }
    }

    /// <summary>Dòng Hàng mua của một dòng biên bản (app → xem chi tiết).</summary>
    public class StocktakeBuyRowDto
    {
        public int Id { get; set; }
        public string Created_Date { get; set; }
        public string Supplier { get; set; }
        public double Quantity { get; set; }
        public string Unit { get; set; }
        /// <summary>Số lượng đã quy về đơn vị khai báo của NL (null nếu hết bảng quy đổi).</summary>
        public double? Converted { get; set; }
        public int Price_Unit { get; set; }
        public int Price_Order { get; set; }
        public string Staff_Name { get; set; }
    }

    /// <summary>Dòng hàng ăn/uống của một dòng biên bản (app → xem chi tiết).</summary>
    public class StocktakeSaleRowDto
    {
        public int Id { get; set; }
        public string Created_Date { get; set; }
        public string Table_Name { get; set; }    // "Bán thẳng" cho bán mang về / bán thẳng
        public string Product_Name { get; set; }
        public double Quantity { get; set; }      // Số lượng bán (luôn theo đơn vị gốc)
        public double? Consumption { get; set; }  // mức tính của NL trong món (theo đơn vị của NL)
        public string Staff_Name { get; set; }
        public bool Paid { get; set; }
        /// <summary>
        /// Read-only and computed from Paid on every read, so it always matches Paid and cannot be
        /// set on its own.
        /// </summary>
        public string Paid_Text
        {
            get { return Paid ? "Đã thanh toán" : "Chưa thanh toán"; }
        }
    }

    public class StocktakeRowsDto<T>
    {
        public string Item_Name { get; set; }
        public string Unit { get; set; }
        public string Period_Start { get; set; }
        public string Period_End { get; set; }
        public int Total_Count { get; set; }
        public double Total_Quantity { get; set; }
        public List<T> Rows { get; set; }
    }

    /// <summary>
    /// Only a message constructor exists, so no inner exception can be attached to this type.
    /// </summary>
    public class StocktakeException : Exception
    {
        public StocktakeException(string message) : base(message) { }
    }
}
