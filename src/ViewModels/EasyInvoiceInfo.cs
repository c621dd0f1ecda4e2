/*
 * Describes one invoice record read from or written to JSON with Newtonsoft.Json. Each property is
 * bound through JsonProperty to a key with the same text, so renaming a C# property keeps its JSON
 * key unchanged. Nothing here parses or checks the values.
 */
using Newtonsoft.Json;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Easy Invoice Information Model
    /// </summary>
    public class EasyInvoiceInfo
    {
        /// <summary>
        /// Invoice Status
        /// </summary>
        [JsonProperty("InvoiceStatus")]
        public int InvoiceStatus { get; set; }

        /// <summary>
        /// Buyer name
        /// </summary>
        [JsonProperty("Buyer")]
        public string Buyer { get; set; }

        /// <summary>
        /// Decimal amounts such as TaxAmount, Total and Amount stay 0 when their key is absent. A
        /// JSON null for them fails deserialization, because decimal is not nullable.
        /// </summary>
        [JsonProperty("TaxAmount")]
        public decimal TaxAmount { get; set; }

        [JsonProperty("PublishedBy")]
        public string PublishedBy { get; set; }

        [JsonProperty("Type")]
        public string Type { get; set; }

        [JsonProperty("Pattern")]
        public string Pattern { get; set; }

        [JsonProperty("Serial")]
        public string Serial { get; set; }

        [JsonProperty("No")]
        public string No { get; set; }

        [JsonProperty("LookupCode")]
        public string LookupCode { get; set; }

        [JsonProperty("Ikey")]
        public string Ikey { get; set; }

        /// <summary>
        /// ArisingDate, IssueDate and ModifiedDate stay raw strings, so any date format in the JSON
        /// is accepted and callers must parse it themselves.
        /// </summary>
        [JsonProperty("ArisingDate")]
        public string ArisingDate { get; set; }

        [JsonProperty("IssueDate")]
        public string IssueDate { get; set; }

        [JsonProperty("CustomerName")]
        public string CustomerName { get; set; }

        [JsonProperty("CustomerCode")]
        public string CustomerCode { get; set; }

        [JsonProperty("CustomerTaxCode")]
        public string CustomerTaxCode { get; set; }

        [JsonProperty("Total")]
        public decimal Total { get; set; }

        [JsonProperty("Amount")]
        public decimal Amount { get; set; }

        [JsonProperty("LinkView")]
        public string LinkView { get; set; }

        [JsonProperty("ModifiedDate")]
        public string ModifiedDate { get; set; }

        [JsonProperty("TCTCheckStatus")]
        public string TCTCheckStatus { get; set; }

        [JsonProperty("TCTErrorMessage")]
        public string TCTErrorMessage { get; set; }

        [JsonProperty("TaxAuthorityCode")]
        public string TaxAuthorityCode { get; set; }
    }
}
