/*
 * Defines the request and response bodies of the orders API: creating or appending an order,
 * listing orders with their lines, changing status and returning portions. Status travels as the
 * OrderStatus number in the responses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using RestaurantOrderServer.Models;

namespace RestaurantOrderServer.DTOs;

/// <summary>A new order, or dishes appended to the table's open order.</summary>
public class CreateOrderDto
{
    public int TableId { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Starts as an empty list, so a body without OrderItems binds to no lines rather than null.
    /// </summary>
    public List<CreateOrderItemDto> OrderItems { get; set; } = new();
}

/// <summary>UnitPrice is the price the client showed; the order line takes the stored dish price.</summary>
public class CreateOrderItemDto
{
    public int DishId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public class OrderSummaryDto
{
    public int Id { get; set; }
    public string TableNumber { get; set; } = "";
    public int Status { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null while the order has no completion time; the daily report selects paid orders by this
    /// value.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public List<OrderItemSummaryDto> Items { get; set; } = new();
}

public class OrderItemSummaryDto
{
    public int Id { get; set; }
    public int DishId { get; set; }
    public string DishName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Shown alongside Subtotal so a reader can net out voided portions, as the daily report does
    /// with (Quantity − ReturnedQty).
    /// </summary>
    public int ReturnedQty { get; set; }
    public decimal Subtotal { get; set; }
}

public class OrderResponseDto
{
    public int Id { get; set; }
    /// <summary>
    /// A string, so the time arrives already formatted rather than as a DateTime like
    /// OrderSummaryDto.CreatedAt.
    /// </summary>
    public string CreateTime { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public int Status { get; set; }
}

public class UpdateOrderStatusDto
{
    /// <summary>
    /// Nullable together with [Required], so a body without status fails validation instead of
    /// silently binding 0, the first OrderStatus value.
    /// </summary>
    [Required]
    public OrderStatus? Status { get; set; }
}

/// <summary>The portions to return, per order line.</summary>
public class VoidOrderDto
{
    public List<VoidOrderItemDto> Items { get; set; } = new();
}

public class VoidOrderItemDto
{
    public int OrderItemId { get; set; }
    /// <summary>
    /// The number of portions to return from the order line given by OrderItemId.
    /// </summary>
    public int Quantity { get; set; }
}
