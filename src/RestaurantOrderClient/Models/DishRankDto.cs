namespace RestaurantOrderClient.Models;

/// <summary>One dish of the daily ranking; quantity and revenue are net of returned portions.</summary>
public class DishRankDto
{
    public string DishName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Revenue { get; set; }
}
