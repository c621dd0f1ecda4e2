namespace Lorrovan.Models
{
    /// <summary>
    /// Game row of an order.
    /// </summary>
    public class Informations_Games
    {
        public int Id { get; set; }
        public Information_Order This_Order { get; set; }
    }
}
