using System;
using System.Collections.Generic;

namespace RestaurantOrderServer.Models;

/// <summary>
/// An order for one table. TableNumber keeps the table's name at the time of ordering; an order
/// that is neither completed nor paid takes the table's appended dishes.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public int TableId { get; set; }
    public string TableNumber { get; set; } = "";
    public string? Remark { get; set; }
    public OrderStatus Status { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public List<OrderItem> Items { get; set; } = new();
}

/// <summary>
/// One line of an order, priced when it was ordered. ReturnedQty counts the portions voided since;
/// Subtotal stays the ordered quantity times the price.
/// </summary>
public class OrderItem
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public int DishId { get; set; }
    public string DishName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public int ReturnedQty { get; set; }
    public decimal Subtotal { get; set; }
}
