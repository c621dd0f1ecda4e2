namespace Lorrovan.Models
{
    /// <summary>
    /// Product sold to a table and whether it is paid.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }
        public string Table_Name { get; set; }
        public int? Payment { get; set; }
        public int? Money { get; set; }
    }
}
