/*
 * Plain row of order data for display: numbering, dates, table, customer, item, quantity, prices,
 * total and staff name, with nullable fields for values that may be absent.
 */
using Lorrovan.Models;
using System;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Button;


namespace Lorrovan.ViewModels
{
    class Display_Oder
    {

        public int Stt { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? PaidDate { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string? TableName { get; set; }
        public string? CustomerName { get; set; }
        public string? OrderName { get; set; }
        public int? Quantity { get; set; }
        public int? PricePerUnit { get; set; }
        /// <summary>
        /// Stored as given; nothing here derives it from Quantity and PricePerUnit.
        /// </summary>
        public int? Total_Money { get; set; }
        public string? StaffName { get; set; }

    }
}
