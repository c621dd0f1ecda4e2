/*
 * Holds the connection and behaviour settings for an invoice service, built from the application's
 * stored configuration. LoadFromAppConfig copies values from ConfigManager.LoadConfig, turning
 * null strings into empty ones, and returns a default instance if loading throws. Validate
 * enforces required fields only once the integration is enabled, and ToString prints the settings
 * with the password masked.
 */
using Lorrovan.Models;
using System;
using System.Diagnostics;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Easy Invoice Configuration Model
    /// </summary>
    public class EasyInvoiceConfig
    {
        public string ApiUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string TaxCode { get; set; }
        public string Pattern { get; set; }
        public string Serial { get; set; }
        public bool IsEnabled { get; set; }
        public bool AutoIssueOnPayment { get; set; }
        public bool SendEmailToCustomer { get; set; }
        public string PdfSavePath { get; set; }

        public EasyInvoiceConfig()
        {
            // The defaults leave the integration disabled, so a fresh instance passes Validate
            // even with every credential null.
            IsEnabled = false;
            AutoIssueOnPayment = false;
            SendEmailToCustomer = false;
            PdfSavePath = "Invoices";
            Pattern = ""; // Default Pattern
            Serial = ""; // Default Serial
        }

        /// <summary>
        /// Load from AppConfig
        /// </summary>
        public static EasyInvoiceConfig LoadFromAppConfig()
        {
            try
            {
                // Any exception from here on, including one thrown by the config loader, is caught
                // below and yields a default instance instead of propagating.
                var appConfig = ConfigManager.LoadConfig();

                // Null strings become empty and a null PDF path becomes Invoices.
                // AutoIssueOnPayment and SendEmailToCustomer are fixed at false and true rather
                // than read from the stored config, so SendEmailToCustomer differs from the
                // constructor default.
                return new EasyInvoiceConfig
                {
                    ApiUrl = appConfig.EasyInvoice_ApiUrl ?? "",
                    Username = appConfig.EasyInvoice_Username ?? "",
                    Password = appConfig.EasyInvoice_Password ?? "",
                    TaxCode = appConfig.EasyInvoice_TaxCode ?? "",
                    Pattern = appConfig.EasyInvoice_Pattern ?? "",
                    Serial = appConfig.EasyInvoice_Serial ?? "",
                    IsEnabled = appConfig.EasyInvoice_IsEnabled,
                    AutoIssueOnPayment = false,
                    SendEmailToCustomer = true,
                    PdfSavePath = appConfig.EasyInvoice_PdfPath ?? "Invoices"
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EasyInvoiceConfig] LoadFromAppConfig error: {ex.Message}");
                return new EasyInvoiceConfig();
            }
        }

        /// <summary>
        /// Validate Config
        /// </summary>
        public bool Validate()
        {
            // A disabled config is valid whatever its content, and Pattern and Serial are never
            // checked.
            if (!IsEnabled) return true;

            if (string.IsNullOrWhiteSpace(ApiUrl)) return false;
            if (string.IsNullOrWhiteSpace(Username)) return false;
            if (string.IsNullOrWhiteSpace(Password)) return false;
            if (string.IsNullOrWhiteSpace(TaxCode)) return false;

            return true;
        }

        public override string ToString()
        {
            // The password prints as one asterisk per character, so "abc" shows "***", and a null
            // password prints nothing; PdfSavePath is left out.
            return "EasyInvoice Config:\n" +
                   $"  ApiUrl: {ApiUrl}\n" +
                   $"  Username: {Username}\n" +
                   $"  Password: {new string('*', Password?.Length ?? 0)}\n" +
                   $"  TaxCode: {TaxCode}\n" +
                   $"  Pattern: {Pattern}\n" +
                   $"  Serial: {Serial}\n" +
                   $"  IsEnabled: {IsEnabled}\n" +
                   $"  AutoIssue: {AutoIssueOnPayment}\n" +
                   $"  SendEmail: {SendEmailToCustomer}";
        }
    }
}
