/*
 * Names five reservation states; Pending is the zero value and so the default.
 */
namespace RestaurantOrderServer.Models;

public enum ReservationStatus
{
    Pending,
    Confirmed,
    Arrived,
    Cancelled,
    Completed
}
