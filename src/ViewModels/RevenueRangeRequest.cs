namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Request for revenue_summary / revenue_orders / revenue_shift_list.
    /// </summary>
    public class RevenueRangeRequest
    {
        /// <summary>
        /// Both must parse with DateTime.TryParse, otherwise the call fails.
        /// </summary>
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        /// <summary>
        /// Passed to CalculateDateRange together with the two counts.
        /// </summary>
        public int Is_Month { get; set; }
        public int Count_Days { get; set; }
        public int Count_Month { get; set; }
        /// <summary>revenue_orders only: skip this many rows (pagination).</summary>
        public int Offset { get; set; }
        /// <summary>revenue_orders only: page size (default 50, capped server-side; 0 = defaults).</summary>
        public int Limit { get; set; }
    }
}
