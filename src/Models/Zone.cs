namespace Lorrovan.Models
{
    /// <summary>
    /// Zone of the club.
    /// </summary>
    public class Zone
    {
        public int Id { get; set; }
    }
}
