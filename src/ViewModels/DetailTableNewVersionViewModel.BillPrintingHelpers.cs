using Lorrovan.Models;
using Lorrovan.Services;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        private enum DiscountSource { None, Event, Customer, Staff, Voucher }
        private delegate void UpdateUiTextDelegate(Game_And_Product_Orders s);
    }
    public static class BillPrintingHelpers
    {
        // Cắt giây khỏi giờ (TimeSpan)
        public static TimeSpan TrimSeconds(TimeSpan ts)
        {
            // The Days component is dropped along with seconds, so 1.02:30:45 becomes 02:30:00.
            return new TimeSpan(ts.Hours, ts.Minutes, 0);
        }

        // Cắt giây khỏi DateTime
        public static DateTime TrimSecondsDateTime(DateTime dt)
        {
            // Kind is kept; milliseconds are dropped with the seconds.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);
        }

        // Format số tiền "k"
        public static string FormatToK(int amount)
        {
            if (amount == 0) return "0";
            // Integer division truncates, so 1,500 prints as "1K" and 999 as "0K"; separators
            // follow the current culture.
            int k = amount / 1000;
            return $"{k:n0}K";
        }

        // Tạo dòng gạch ngang
        public static Run CreateBreakLine(int totalWidth)
        {
            // A monospaced font keeps the dashes the same width as the fixed-column text.
            return new Run(new string('-', totalWidth))
            {
                FontSize = 10,
                FontFamily = new FontFamily("Courier New")
            };
        }

        // Hàm tạo 1 dòng 2 cột cố định (hữu ích cho in Xprinter)
        public static Inline CreateFixedColumnLine(string left, string right, int totalWidth = 40, int rightStartIndex = 25)
        {
            // Nếu left quá dài, ta cắt bớt cho vừa
            if (left.Length > rightStartIndex - 1)
            {
                // One column is kept free so at least one space separates left from right.
                left = left.Substring(0, rightStartIndex - 1);
            }
            string spaces = new string(' ', rightStartIndex - left.Length);
            string result = left + spaces + right;

            // Đảm bảo độ dài tổng = totalWidth
            if (result.Length > totalWidth)
            {
                // Only an overlong line is cut; a shorter one is not padded up to totalWidth.
                result = result.Substring(0, totalWidth);
            }

            return new Run(result);
        }

        // Hàm tính toán khung giờ, giảm phức tạp cyclomatic bằng cách tách ra thành hàm riêng.
        public static List<PriceSegment> CalculatePriceSegments(
            DateTime startTime,
            DateTime endTime,
            List<Table_Detail_Prices> priceRanges)
        {
            List<PriceSegment> results = new List<PriceSegment>();

            // Bắt đầu từ startTime
            DateTime cursorTime = startTime;
            int iterationCount = 0;
            int maxIterations = 100; // tránh lặp vô hạn

            // The 100-pass cap bounds the segment count, so a session crossing more than 100 band
            // edges is billed only up to the last segment built.
            while (cursorTime < endTime && iterationCount < maxIterations)
            {
                iterationCount++;

                Table_Detail_Prices foundRange = null;
                // Tìm khung giờ hiện tại
                foreach (Table_Detail_Prices rangeItem in priceRanges)
                {
                    TimeSpan rangeStart = rangeItem.Start_Time.TimeOfDay;
                    TimeSpan rangeEnd = rangeItem.End_Time.TimeOfDay;
                    TimeSpan cursorTs = cursorTime.TimeOfDay;

                    if (rangeStart < rangeEnd)
                    {
                        // Khung giờ trong cùng ngày
                        if (cursorTs >= rangeStart && cursorTs < rangeEnd)
                        {
                            foundRange = rangeItem;
                            break;
                        }
                    }
                    else
                    {
                        // Khung vắt qua nửa đêm
                        if (cursorTs >= rangeStart || cursorTs < rangeEnd)
                        {
                            foundRange = rangeItem;
                            break;
                        }
                    }
                }

                // With no band covering the cursor the loop stops and time from here to endTime is
                // left unbilled; an empty priceRanges gives an empty list.
                if (foundRange == null)
                {
                    // Không tìm thấy => break để tránh kẹt
                    break;
                }

                // Tính endCandidate dựa vào foundRange
                TimeSpan foundStart = foundRange.Start_Time.TimeOfDay;
                TimeSpan foundEnd = foundRange.End_Time.TimeOfDay;
                DateTime endCandidate;

                if (foundStart < foundEnd)
                {
                    // Khoảng trong cùng ngày
                    endCandidate = cursorTime.Date + foundEnd;
                }
                else
                {
                    // Vắt qua nửa đêm
                    if (cursorTime.TimeOfDay >= foundStart)
                        endCandidate = cursorTime.Date.AddDays(1) + foundEnd;
                    else
                        endCandidate = cursorTime.Date + foundEnd;
                }

                // Không vượt quá endTime
                if (endCandidate > endTime)
                    endCandidate = endTime;

                // Tránh lặp vô hạn nếu endCandidate <= cursorTime
                if (endCandidate <= cursorTime)
                {
                    cursorTime = cursorTime.AddMinutes(1);
                    continue;
                }

                // Seconds are truncated, and a segment under a minute is billed as one minute.
                int segmentMinutes = (int)(endCandidate - cursorTime).TotalMinutes;
                if (segmentMinutes <= 0) segmentMinutes = 1;

                // Price is per minute, so 500 per minute shows as 30,000 per hour; 90 minutes at
                // 500 gives 45,000, rounded up to the thousand.
                int unitPricePerHour = foundRange.Price * 60;
                int segmentTotal = DetailTableNewVersionViewModel.RoundUpToThousand(segmentMinutes * foundRange.Price);

                results.Add(new PriceSegment
                {
                    StartTime = cursorTime,
                    EndTime = endCandidate,
                    Minutes = segmentMinutes,
                    PricePerHour = unitPricePerHour,
                    TotalPrice = segmentTotal
                });

                // Dịch cursorTime đến endCandidate
                cursorTime = endCandidate;
            }

            return results;
        }
    }

    // Class mô tả 1 đoạn thời gian + giá
    public class PriceSegment
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int Minutes { get; set; }
        public int PricePerHour { get; set; }
        public int TotalPrice { get; set; }
    }
}
