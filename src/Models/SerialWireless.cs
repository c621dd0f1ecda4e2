namespace Lorrovan.Models
{
    /// <summary>
    /// Shared state of the wireless light board, reached by `using static` from the home page.
    /// </summary>
    public static class SerialWireless
    {
        public static string order_List { get; set; }
    }
}
