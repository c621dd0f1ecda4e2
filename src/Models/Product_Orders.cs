namespace Lorrovan.Models
{
    /// <summary>
    /// Product sold, by product and quantity.
    /// </summary>
    public class Product_Orders
    {
        public int Id { get; set; }
        public int Product_Id { get; set; }
        public int? People__Quantity { get; set; }
        public string TypeProduct { get; set; }
    }
}
