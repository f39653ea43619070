namespace RestaurantOrderServer.Models;

/// <summary>
/// A dish on the menu. Stock is null for a dish whose stock is not tracked; the inventory service
/// subtracts from it when an order is placed and adds back what is returned.
/// </summary>
public class Dish
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int CategoryId { get; set; }
    public decimal Price { get; set; }
    public string Unit { get; set; } = "份";
    public string? Description { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsAvailable { get; set; } = true;
    public int? Stock { get; set; }
}
