/*
 * A settings object for printing, discounts, QR display, service fees, rounding and invoice
 * issuing, plus a list of dated staff events. Every property has an initializer, so a new instance
 * already holds defaults. Code that fills only some properties leaves the others at these values.
 */
using System.Collections.Generic;

namespace Lorrovan.Models
{
    public class AppConfig
    {
        public int printCategory { get; set; } = 0;
        public bool isEnabledDiscount { get; set; } = false;
        public bool isEnableQRWindow { get; set; } = false;
        public bool isEnableQRPrint { get; set; } = false;
        public bool isPrintBeforePayment { get; set; } = false;
        public string LogoPath { get; set; } = "images/logo.png";
        public bool useFingerPrinter { get; set; } = false;
        public bool allowDiscountGame { get; set; } = true;
        public bool allowDiscountProduct { get; set; } = true;
        public bool allowMinusProduct { get; set; } = false;
        public int serviceFeeGame { get; set; } = 0;
        public int serviceFeeProduct { get; set; } = 0;
        public bool roudUpOver1Cents { get; set; } = true;
        public bool isUseCleaning { get; set; } = false;
        public bool isDisplayNote { get; set; } = false;
        public bool isDisplayNoPrint { get; set; } = false;
        /// <summary>
        /// The EasyInvoice text settings default to empty strings, not null, while
        /// EasyInvoice_IsEnabled defaults to true, so a default instance is enabled but holds no
        /// address or credentials.
        /// </summary>
        public string EasyInvoice_ApiUrl { get; set; } = "";
        public string EasyInvoice_Username { get; set; } = "";
        public string EasyInvoice_Password { get; set; } = "";
        public string EasyInvoice_TaxCode { get; set; } = "";
        public string EasyInvoice_Pattern { get; set; } = "";
        public string EasyInvoice_Serial { get; set; } = "";
        public bool EasyInvoice_IsEnabled { get; set; } = true;
        public bool EasyInvoice_AutoIssue { get; set; } = false;
        public bool EasyInvoice_SendEmail { get; set; } = true;
        public string EasyInvoice_PdfPath { get; set; } = "invoices/";
        public bool isSignAndPublic { get; set; } = false;
        public bool isDrafAndNoSign { get; set; } = false;
        public bool isTotalMoneyNotRound { get; set; } = false;
        public bool isAllowInputCustomer { get; set; } = true;
        /// <summary>
        /// invoiceType starts at 2 and the print and fee integers at 0; nothing here limits the
        /// range of these numbers.
        /// </summary>
        public int invoiceType { get; set; } = 2;
        public string invoiceYear { get; set; } = "";
        public string taxAuthorityCode { get; set; } = "";
        public bool isReturnProduct { get; set; } = true;
        public bool isMinusInputMoney { get; set; } = true;
        public bool isDisplayQR2 { get; set; } = false;
        public bool isPOSVAT { get; set; } = false;
        public string QR2Url { get; set; } = "";
        /// <summary>
        /// eventForEmp starts as an empty list, not null, so it can be enumerated or added to on a
        /// fresh instance.
        /// </summary>
        public List<EventForEmp> eventForEmp { get; set; } = new List<EventForEmp>();
    }

    /// <summary>
    /// Holds one dated event: a name, percentages for products and games, a list of category ids
    /// and three dates.
    /// </summary>
    public class EventForEmp
    {
        public string eventName { get; set; } = "";
        /// <summary>
        /// The DateTime properties have no initializer, so they stay DateTime.MinValue until set;
        /// nothing here checks that the start comes before the end.
        /// </summary>
        public System.DateTime eventStartDate { get; set; }
        public System.DateTime eventEndDate { get; set; }
        public int eventProductPercent { get; set; } = 0;
        public int eventGamePercent { get; set; } = 0;
        public List<int> eventCategory { get; set; } = new List<int>();
        public System.DateTime eventCreatedDate { get; set; }
    }
}
