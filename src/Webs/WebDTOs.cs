/*
 * Plain data shapes exchanged with the customer ordering page. There are five response types sent
 * back by the API and two request types read from the posted order body. They hold no logic, and
 * every member is an auto-property with no default.
 */
using System;
using System.Collections.Generic;

namespace Lorrovan.Webs
{
    // Các DTO trả về / nhận vào của OrderController (trang order.html của khách quét QR).

    public class TableGameStatusResponse
    {
        public int TableId { get; set; }
        public string TableName { get; set; }
        public bool HasGame { get; set; }
        public bool IsGameActive { get; set; }
        public bool IsGameEnded { get; set; }
        public int GameId { get; set; }
        /// <summary>
        /// Only these two times are nullable, so a response can carry them as null. Every other
        /// value type always has a value.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Status { get; set; }
        public string StatusIcon { get; set; }
    }

    public class ClubInfoResponse
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Hotline { get; set; }
        public int TableId { get; set; }
        public string TableName { get; set; }
        public string Logo { get; set; }
    }

    public class CategoryResponse
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NameOther { get; set; }
        public string Image { get; set; }
    }

    public class ProductResponse
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NameOther { get; set; }
        /// <summary>
        /// Prices and quantities here are whole numbers, so amounts carry no fractional part.
        /// </summary>
        public int Price { get; set; }
        public string Image { get; set; }
        public int Quantity { get; set; }
        public int CategoryId { get; set; }
        public int Active { get; set; }
    }

    public class OrderHistoryResponse
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string ProductNameOther { get; set; }
        public int Quantity { get; set; }
        public int PriceUnit { get; set; }
        /// <summary>
        /// Nothing ties TotalPrice to Quantity * PriceUnit inside this type. It holds whatever the
        /// sender sets.
        /// </summary>
        public int TotalPrice { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Note { get; set; }
        public bool IsPaid { get; set; }
    }

    /// <summary>POST /order: {tableId, items:[{productId, quantity, note}], note}.</summary>
    public class OrderRequest
    {
        public int tableId { get; set; }
        /// <summary>
        /// Has no default, so it stays null if the posted body leaves out items.
        /// </summary>
        public List<OrderItemRequest> items { get; set; }
        public string note { get; set; }
    }

    public class OrderItemRequest
    {
        public int productId { get; set; }
        /// <summary>
        /// An int with no range check here, so zero or negative quantities pass through as given.
        /// </summary>
        public int quantity { get; set; }
        public string note { get; set; }
    }
}
