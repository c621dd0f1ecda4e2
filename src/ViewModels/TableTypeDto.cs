/*
 * Describes one table type with its two names plus Table_Count and Band_Count as plain ints.
 */
namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Loại bàn — table_type
    /// </summary>
    public class TableTypeDto
    {
        public int Id { get; set; }
        public string Vn_Table_Name { get; set; }
        public string Kr_Table_Name { get; set; }
        public int Table_Count { get; set; }
        public int Band_Count { get; set; }
    }
}
