namespace Lorrovan.Models
{
    /// <summary>
    /// Shift hand-over.
    /// </summary>
    public class Transform_Shifts
    {
        public int Id { get; set; }
    }
}
