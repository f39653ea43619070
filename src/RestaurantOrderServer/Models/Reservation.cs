using System;
using System.Collections.Generic;

namespace RestaurantOrderServer.Models;

/// <summary>
/// A reservation made in the store ("local") or pulled from the cloud ("cloud", with the cloud's
/// id in VpsId). Date and time are kept as the yyyy-MM-dd and HH:mm strings they arrive as.
/// </summary>
public class Reservation
{
    public int Id { get; set; }
    public int? VpsId { get; set; }
    public string Source { get; set; } = "local";
    public int TableId { get; set; }
    public Table? Table { get; set; }
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public int PartySize { get; set; }
    public string ReservationDate { get; set; } = "";
    public string ReservationTime { get; set; } = "";
    public string? Remark { get; set; }
    public ReservationStatus Status { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<ReservationItem> Items { get; set; } = new();
}

/// <summary>A dish ordered with a reservation; DishId is 0 for a cloud dish unknown here.</summary>
public class ReservationItem
{
    public int Id { get; set; }
    public int ReservationId { get; set; }
    public int DishId { get; set; }
    public string DishName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Subtotal { get; set; }
}
