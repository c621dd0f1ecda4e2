namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Một dòng hàng hóa/dịch vụ của hóa đơn điện tử (thẻ Product trong XML gửi EasyInvoice).
    /// </summary>
    public class InvoiceItem
    {
        public string Code { get; set; }
        public int Feature { get; set; }
        public string ProdName { get; set; }
        public string ProdUnit { get; set; }
        public decimal ProdQuantity { get; set; }
        public decimal ProdPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Total { get; set; }
        public decimal VATRate { get; set; }
        public decimal VATAmount { get; set; }
        public decimal Amount { get; set; }
        public string Extra { get; set; }
    }
}
