namespace RestaurantOrderServer.Models;

/// <summary>A dining table; its Name is the table number shown on orders and slips.</summary>
public class Table
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Seats { get; set; }
    public TableStatus Status { get; set; }
}
