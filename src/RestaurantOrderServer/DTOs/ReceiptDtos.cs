using System.Collections.Generic;

namespace RestaurantOrderServer.DTOs;

/// <summary>What a receipt slip shows; CreatedAt is already formatted for printing.</summary>
public class ReceiptDto
{
    public string RestaurantName { get; set; } = "";
    public string TableNumber { get; set; } = "";
    public int OrderId { get; set; }
    public string CreatedAt { get; set; } = "";
    public string StatusText { get; set; } = "";
    public List<ReceiptItemDto> Items { get; set; } = new();
    public decimal TotalAmount { get; set; }
    public string? Remark { get; set; }
}

public class ReceiptItemDto
{
    public string DishName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Subtotal { get; set; }
}

/// <summary>The Printer section of appsettings.json as the Android admin app sends it.</summary>
public class PrinterSettingsDto
{
    public string? Type { get; set; }
    public string? Name { get; set; }
    public string? Ip { get; set; }
    public int Port { get; set; } = 9100;
    public string? Encoding { get; set; }
    public bool AutoPrintOnOrder { get; set; } = true;
    public bool AutoPrintOnCheckout { get; set; } = true;
}
