using Microsoft.AspNetCore.SignalR;

namespace RestaurantOrderServer.Hubs;

/// <summary>
/// Mapped at /hubs/order. The controllers push "ReceiveOrderUpdate" with the changed order to
/// every client; clients send nothing.
/// </summary>
public class OrderHub : Hub
{
}
