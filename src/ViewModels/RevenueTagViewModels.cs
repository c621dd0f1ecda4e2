/*
 * Plain data shapes for revenue tag reports: usage per event, top customers, and zero-value
 * invoices. Zero-value invoices are wrapped in a count plus an item list.
 */
using System.Collections.Generic;

namespace Lorrovan.ViewModels
{
    public class EventUseDto
    {
        public int Id_Event { get; set; }
        public string Event_Name { get; set; }
        public int Count { get; set; }
        public long Total_Discount { get; set; }
        public long Total_Money { get; set; }
    }

    public class TopCustomerDto
    {
        public int Id_Customer { get; set; }
        public string Customer_Name { get; set; }
        public string Customer_Phone { get; set; }
        public int Count { get; set; }
        public long Total_Money { get; set; }
    }

    /// <summary>
    /// Created_Date is carried as text rather than a DateTime, and Gross and Discount are whole
    /// amounts held as long.
    /// </summary>
    public class ZeroInvoiceDto
    {
        public int Id_No { get; set; }
        public string Created_Date { get; set; }
        public string Table_Name { get; set; }
        public string Staff_Name { get; set; }
        public string Event_Name { get; set; }
        public long Gross { get; set; }
        public long Discount { get; set; }
        public bool By_Discount { get; set; }
    }

    /// <summary>
    /// Nothing here keeps Count in step with Items; whoever fills the object sets both.
    /// </summary>
    public class ZeroInvoicesDto
    {
        public int Count { get; set; }
        public List<ZeroInvoiceDto> Items { get; set; }
    }
}
