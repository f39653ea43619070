using System.Collections.Generic;
using System.Linq;
using RestaurantOrderClient;
using RestaurantOrderServer.DTOs;
using RestaurantOrderServer.Models;

namespace RestaurantOrderServer.Services;

/// <summary>Turns an order into the receipt that PrinterService prints.</summary>
public static class ReceiptMapper
{
    /// <summary>
    /// The whole order when items is null, else only those lines (the appended ones), with their
    /// own total. Quantities and amounts are net of returned portions.
    /// </summary>
    public static ReceiptDto ToReceiptDto(Order order, IEnumerable<OrderItem>? items)
    {
        var lines = (items ?? order.Items).Select(i =>
        {
            var qty = i.Quantity - i.ReturnedQty;
            return new ReceiptItemDto { DishName = i.DishName, UnitPrice = i.UnitPrice, Quantity = qty, Subtotal = qty * i.UnitPrice };
        }).ToList();
        return new ReceiptDto
        {
            RestaurantName = new StoreSettingsService().Get().StoreName,
            TableNumber = order.TableNumber,
            OrderId = order.Id,
            CreatedAt = order.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            StatusText = AppConfig.StatusText((int)order.Status),
            Items = lines,
            TotalAmount = items == null ? order.TotalAmount : lines.Sum(l => l.Subtotal),
            Remark = order.Remark
        };
    }
}
