/*
 * Groups three request shapes: TableTypeRequest with only the two names, TableRequest for a table,
 * and PriceBandRequest for a band; each has a nullable Id.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Request tạo/sửa loại bàn
    /// </summary>
    public class TableTypeRequest
    {
        public int? Id { get; set; }
        public string Vn_Table_Name { get; set; }
        public string Kr_Table_Name { get; set; }
    }

    /// <summary>
    /// Request tạo/sửa bàn bi-a
    /// </summary>
    public class TableRequest
    {
        public int? Id { get; set; }
        public string Vn_Table_Name { get; set; }
        public string Kr_Table_Name { get; set; }
        /// <summary>
        /// Nullable, so a table may be sent without a type.
        /// </summary>
        public int? Id_Table_Type { get; set; }
        public int Table_Price { get; set; }
        public string Table_Mac { get; set; }
        public string Mobile_Mac { get; set; }
        /// <summary>
        /// A bool, unlike the int Active in TableDto.
        /// </summary>
        public bool Active { get; set; }
        public string Background_Color { get; set; }
    }

    /// <summary>
    /// Request tạo/sửa khung giờ giá bàn
    /// </summary>
    public class PriceBandRequest
    {
        public int? Id { get; set; }
        /// <summary>
        /// Id_Table is a plain int, and unlike PriceBandDto no Table_Type_Name is carried.
        /// </summary>
        public int Id_Table { get; set; }
        public string Start_Time { get; set; }
        public string End_Time { get; set; }
        public int Price { get; set; }
        public string Apply_Days { get; set; }
    }
}
