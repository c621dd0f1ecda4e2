/*
 * Holds one table's names, type, price, Table_Mac and Mobile_Mac values, colour and status;
 * BackgroundDto pairs a colour name with its code.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Bàn bi-a — table
    /// </summary>
    public class TableDto
    {
        public int Id { get; set; }
        public string Vn_Table_Name { get; set; }
        public string Kr_Table_Name { get; set; }
        /// <summary>
        /// Nullable, so a table may have no type.
        /// </summary>
        public int? Id_Table_Type { get; set; }
        public string Table_Type_Name { get; set; }
        public int Table_Price { get; set; }
        public string Table_Mac { get; set; }
        public string Mobile_Mac { get; set; }
        /// <summary>
        /// An int here, while TableRequest takes Active as a bool.
        /// </summary>
        public int Active { get; set; }
        public string Background_Color { get; set; }
        public bool Has_Open_Orders { get; set; }
    }

    /// <summary>
    /// Màu nền combobox
    /// </summary>
    public class BackgroundDto
    {
        public string Background_Name { get; set; }
        public string Background_Code { get; set; }
    }
}
