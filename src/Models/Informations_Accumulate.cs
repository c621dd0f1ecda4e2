namespace Lorrovan.Models
{
    /// <summary>
    /// Accumulate row of an order.
    /// </summary>
    public class Informations_Accumulate
    {
        public int Id { get; set; }
        public int? Event_Id { get; set; }
        public Information_Order This_Order { get; set; }
    }
}
