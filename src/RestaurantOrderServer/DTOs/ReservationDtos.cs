/*
 * Defines the reservation API bodies: the create request, a list summary, and a full response that
 * adds remark, QR link and dish lines. Date and time stay as text in their fixed formats, and
 * status is sent both as a number and as its text.
 */
using System;
using System.Collections.Generic;

namespace RestaurantOrderServer.DTOs;

/// <summary>A reservation made in the store; dates are yyyy-MM-dd, times HH:mm.</summary>
public class CreateReservationDto
{
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public int PartySize { get; set; }
    public string ReservationDate { get; set; } = "";
    public string ReservationTime { get; set; } = "";
    /// <summary>
    /// The table is chosen by id here; responses also carry its name in TableName.
    /// </summary>
    public int TableId { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Lines carry only DishId and Quantity, with no price field, unlike CreateOrderItemDto.
    /// </summary>
    public List<CreateReservationItemDto> Items { get; set; } = new();
}

public class CreateReservationItemDto
{
    public int DishId { get; set; }
    public int Quantity { get; set; }
}

public class ReservationSummaryDto
{
    public int Id { get; set; }
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public int PartySize { get; set; }
    public string ReservationDate { get; set; } = "";
    public string ReservationTime { get; set; } = "";
    public int TableId { get; set; }
    public string TableName { get; set; } = "";
    public int Status { get; set; }
    /// <summary>
    /// Status is the ReservationStatus number; StatusText is its display text for clients that do
    /// not map numbers.
    /// </summary>
    public string StatusText { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Extends the summary with the fields only a single reservation's view needs.
/// </summary>
public class ReservationResponseDto : ReservationSummaryDto
{
    public string? Remark { get; set; }
    public string? QrUrl { get; set; }
    public List<ReservationItemView> Items { get; set; } = new();
}

public class ReservationItemView
{
    /// <summary>
    /// ReservationItem uses 0 here for a cloud dish with no local match.
    /// </summary>
    public int DishId { get; set; }
    public string DishName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Subtotal { get; set; }
}

public class UpdateReservationStatusDto
{
    /// <summary>
    /// Unlike UpdateOrderStatusDto there is no [Required], so a body without status binds as null
    /// and is not rejected by validation.
    /// </summary>
    public int? Status { get; set; }
}
