namespace Lorrovan.Models
{
    /// <summary>
    /// Discount given at a checkout, by its checkout string.
    /// </summary>
    public class Discount_Historys
    {
        public int Id { get; set; }
        public string Checkout_String { get; set; }
    }
}
