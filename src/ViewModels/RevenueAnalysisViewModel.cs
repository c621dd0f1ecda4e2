/*
 * Defines the data shapes exchanged for a revenue analysis: a request with the current and
 * previous date ranges, and a response with summary totals, top lists and revenue broken down by
 * day, hour, table type, product category and product. The classes only hold data. The casing of
 * their property names differs from class to class, which matters if they are serialized with
 * default System.Text.Json settings, because those settings use property names exactly as written
 * as the JSON keys.
 */
using System.Collections.Generic;
using Lorrovan.Models;
using System.Windows;
using Microsoft.AspNet.SignalR.Client;
using System.Text.Json;

namespace Lorrovan.ViewModels
{
    public class RevenueByDayDto
    {
        public string date { get; set; }
        public int totalRevenue { get; set; }
        public int gameRevenue { get; set; }
        public int productRevenue { get; set; }
    }

    public class RevenueByHourDto
    {
        public int hour { get; set; }
        public int totalRevenue { get; set; }
        public int gameRevenue { get; set; }
        public int productRevenue { get; set; }
    }

    public class RevenueByTableTypeDto
    {
        public string tableTypeName { get; set; }
        public int revenue { get; set; }
        public double percentage { get; set; }
    }

    public class RevenueByProductCategoryDto
    {
        public string categoryName { get; set; }
        public int revenue { get; set; }
        public double percentage { get; set; }
    }

    /// <summary>
    /// The totals are long values, while the per-day and per-hour figures in the other classes are
    /// int.
    /// </summary>
    public class RevenueSummaryDto
    {
        public int TotalInvoices { get; set; }
        public long TotalReceived { get; set; }
        public long TotalGameMoney { get; set; }
        public long TotalProductMoney { get; set; }
        public long TotalDiscountGames { get; set; }
        public long TotalDiscountProducts { get; set; }
        public long TotalInputMoney { get; set; }
    }

    /// <summary>
    /// The dates are carried as strings, so their format is set by whatever produces and parses
    /// them. The Prev_ pair gives a second period, and the response returns its totals in
    /// Previous_Summary beside Summary.
    /// </summary>
    public class RevenueAnalysisRequest
    {
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public bool Use_Club_Time { get; set; }
        public string Prev_Start_Date { get; set; }
        public string Prev_End_Date { get; set; }
    }

    /// <summary>
    /// Both the envelope fields (names, room, status, error text) and the result sections are
    /// settable. A section may be null if the response is built without it.
    /// </summary>
    public class RevenueAnalysisResponse
    {
        public string NickName { get; set; }
        public string My_NickName { get; set; }
        public string Room { get; set; }
        public string Prop { get; set; }
        public bool Status { get; set; }
        public string Err_Content { get; set; }
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public string Day_Start_Time { get; set; }
        public RevenueSummaryDto Summary { get; set; }
        public RevenueSummaryDto Previous_Summary { get; set; }
        public List<EventUseDto> Top_Events { get; set; }
        public List<EventUseDto> Top_Discount_Events { get; set; }
        public List<TopCustomerDto> Top_Customers { get; set; }
        public ZeroInvoicesDto Zero_Invoices { get; set; }
        public List<RevenueByDayDto> RevenueByDay { get; set; }
        public List<RevenueByHourDto> RevenueByHour { get; set; }
        public List<RevenueByTableTypeDto> RevenueByTableType { get; set; }
        public List<RevenueByProductCategoryDto> RevenueByProductCategory { get; set; }
        public List<TopSellingProductDto> TopSellingProducts { get; set; }

        public int TotalRevenue { get; set; }
        public int TotalGameRevenue { get; set; }
        public int TotalProductRevenue { get; set; }
    }

    public class TopSellingProductDto
    {
        public string productName { get; set; }
        public int quantity { get; set; }
        public double revenue { get; set; }
    }
}
