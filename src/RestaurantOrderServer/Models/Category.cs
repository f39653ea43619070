namespace RestaurantOrderServer.Models;

/// <summary>A menu category; SortOrder sets the order in which categories are listed.</summary>
public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}
