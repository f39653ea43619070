using System.Collections.Generic;

namespace RestaurantOrderClient.Models;

/// <summary>An order as api/orders lists it; Status is the server's OrderStatus number.</summary>
public class OrderDto
{
    public int Id { get; set; }
    public string TableNumber { get; set; } = "";
    public int Status { get; set; }
    public decimal TotalAmount { get; set; }
    public List<OrderItemDto> Items { get; set; } = new();
}

public class OrderItemDto
{
    public string DishName { get; set; } = "";
    public int Quantity { get; set; }
}
