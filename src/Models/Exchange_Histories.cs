namespace Lorrovan.Models
{
    /// <summary>
    /// Exchange made at a checkout, by its checkout string.
    /// </summary>
    public class Exchange_Histories
    {
        public int Id { get; set; }
        public string Checkout_String { get; set; }
    }
}
