namespace Lorrovan.Models
{
    /// <summary>
    /// Product row of an order, or of a game of it.
    /// </summary>
    public class Informations_Products
    {
        public int Id { get; set; }
        public Information_Order This_Order { get; set; }
        public virtual Informations_Games Informations_Games { get; set; }
    }
}
