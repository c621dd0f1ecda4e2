namespace Lorrovan.Models
{
    /// <summary>
    /// Price band by time of day.
    /// </summary>
    public class Price_Management
    {
        public int Id { get; set; }
    }
}
