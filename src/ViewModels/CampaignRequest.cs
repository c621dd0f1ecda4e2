/*
 * A plain request shape with only settable properties and no logic. Every numeric member is a
 * nullable int and every other member is a string, so any field absent from the input stays null
 * rather than zero.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System.Data.Entity;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using QRCoder;
using Point = System.Drawing.Point;

namespace Lorrovan.ViewModels
{
    public class CampaignRequest
    {
        public int? Id { get; set; }
        public string Campaign_Name { get; set; }
        public string Campaign_Note { get; set; }
        public int? Campaign_Id { get; set; }
        public string Key { get; set; }
        public int? Page { get; set; }
        public int? Page_Size { get; set; }
        public string Prefix_Key { get; set; }
        public int? Voucher_Type { get; set; }
        public int? Voucher_Class { get; set; }
        public int? Discount_Game { get; set; }
        public int? Discount_Product { get; set; }
        public int? Discount_Hours { get; set; }
        public int? Quantity { get; set; }
        /// <summary>
        /// Expired is held as raw text, and nothing in this class parses or checks its format.
        /// </summary>
        public string Expired { get; set; }
    }
}
