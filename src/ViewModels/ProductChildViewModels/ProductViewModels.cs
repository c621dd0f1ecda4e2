/*
 * Declares three plain data holders with public auto-properties and no behaviour: a result record
 * with row counts and two message lists, an id-and-name pair, and a product record whose two ids
 * are nullable.
 */
using Microsoft.Win32;
using OfficeOpenXml;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.ConstrainedExecution;
using System.Windows;

namespace Lorrovan.ViewModels.ProductChildViewModels
{
    class ImportResult
    {
        public int TotalRows { get; set; }
        public int SuccessCount { get; set; }
        public int SkippedCount { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can add messages straight away
        /// without creating the list first.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    class Inventory
    {
        public int Id_Inventory { get; set; }
        public string Name_Inventory { get; set; }
    }

    class Suggestion_Product
    {
        public int? Id_Product { get; set; }      // có hàng này
        public string Name_Product { get; set; }    // tên sản phẩm
        public int? Id_Ingredient { get; set; }   // sản phẩm đã là nguyên liệu chưa
    }
}
