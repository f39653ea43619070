/*
 * Names three table states; Free is the zero value and so the default.
 */
namespace RestaurantOrderServer.Models;

public enum TableStatus
{
    Free,
    Occupied,
    Reserved
}
