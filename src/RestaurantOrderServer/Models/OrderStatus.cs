/*
 * Names four order states; Pending is the zero value and so the default.
 */
namespace RestaurantOrderServer.Models;

public enum OrderStatus
{
    Pending,
    Cooking,
    Completed,
    Paid
}
