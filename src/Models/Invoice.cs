using System.ComponentModel.DataAnnotations.Schema;

namespace Lorrovan.Models
{
    /// <summary>
    /// Invoice of a table; Customer is the customer of Id_Customer.
    /// </summary>
    public class Invoice
    {
        public int Id { get; set; }
        public int? Status { get; set; }
        public int? Id_Customer { get; set; }
        public decimal? Point_For_Muliple_Accounts { get; set; }
        [ForeignKey("Id_Customer")]
        public virtual Customer Customer { get; set; }
    }
}
