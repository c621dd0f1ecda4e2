using System;

namespace Lorrovan.Models
{
    public partial class GamePriceCalculatorWithTransferHistory
    {
        /// <summary>
        /// Số phút giữa hai mốc, làm tròn nửa phút lên (như HomePageMVVM2025.CalculateTotalMinutes)
        /// </summary>
        private static int CalculateTotalMinutes(DateTime start, DateTime end)
        {
            return (int)Math.Round((end - start).TotalMinutes, MidpointRounding.AwayFromZero);
        }
    }
}
