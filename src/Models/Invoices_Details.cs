namespace Lorrovan.Models
{
    /// <summary>
    /// Line of an invoice.
    /// </summary>
    public class Invoices_Details
    {
        public int Id { get; set; }
        public int? Id_Invoice { get; set; }
        public decimal? Amount { get; set; }
    }
}
