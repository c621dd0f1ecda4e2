namespace Lorrovan.Helper
{
    /// <summary>
    /// Report helpers imported with `using static` by NewOrderViewModels.ProductDiscount.cs; the code calls none of
    /// its members, so it holds none.
    /// </summary>
    public static class ReportHelper
    {
    }
}
