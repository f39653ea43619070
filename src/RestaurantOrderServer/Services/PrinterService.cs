using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;
using RestaurantOrderServer.DTOs;

namespace RestaurantOrderServer.Services;

/// <summary>
/// Prints ESC/POS receipt slips on the printer set in the Printer section of appsettings.json. The
/// section is read from the file at every call, so a setting saved by the windows or the API takes
/// effect at once.
/// </summary>
public class PrinterService
{
    /// <summary>
    /// Builds and sends one slip; never throws. A kitchen slip shows dishes and quantities without
    /// prices; a reprint carries the time it was reprinted.
    /// </summary>
    public (bool success, string message) PrintReceipt(ReceiptDto receipt, string title, bool kitchen, bool reprint)
    {
        try
        {
            var cfg = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .Build()
                .GetSection("Printer");
            var bytes = BuildSlip(receipt, title, kitchen, reprint, cfg["Encoding"]);
            if ((cfg["Type"] ?? "Windows").Trim().Equals("Network", StringComparison.OrdinalIgnoreCase))
            {
                var ip = (cfg["Ip"] ?? "").Trim();
                if (ip.Length == 0) return (false, "未设置网络打印机 IP");
                var port = NetworkPrinterHelper.ParsePort(cfg["Port"]);
                NetworkPrinterHelper.SendBytesToPrinter(ip, port, bytes);
                return (true, $"已发送到网络打印机 {ip}:{port}");
            }
            var name = (cfg["Name"] ?? "").Trim();
            if (name.Length == 0) return (false, "未设置本机打印机");
            RawPrinterHelper.SendBytesToPrinter(name, bytes);
            return (true, $"已发送到本机打印机「{name}」");
        }
        catch (Exception ex)
        {
            return (false, "打印失败：" + ex.Message);
        }
    }

    private static byte[] BuildSlip(ReceiptDto r, string title, bool kitchen, bool reprint, string? encoding)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var enc = Encoding.GetEncoding(string.IsNullOrWhiteSpace(encoding) ? "GBK" : encoding.Trim());
        using var ms = new MemoryStream();
        void W(params byte[] b) => ms.Write(b, 0, b.Length);
        void T(string s) { var b = enc.GetBytes(s); ms.Write(b, 0, b.Length); }
        const string rule = "--------------------------------\n";

        W(27, 64);                 // 初始化
        W(27, 97, 1);              // 居中
        W(29, 33, 0x11);           // 大号
        T(r.RestaurantName + "\n");
        W(29, 33, 0x00);           // 正常
        T(title + "\n");
        T(rule);
        W(27, 97, 0);              // 左对齐
        T($"桌号：{r.TableNumber}\n");
        T($"单号：{r.OrderId}\n");
        T($"时间：{r.CreatedAt}\n");
        if (reprint) T($"补打时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
        T(rule);
        if (kitchen) W(29, 33, 0x01);  // 后厨单倍高
        foreach (var i in r.Items)
            T(kitchen ? $"{i.DishName} ×{i.Quantity}\n" : $"{i.DishName} ×{i.Quantity}  ¥{i.UnitPrice:F2}  ¥{i.Subtotal:F2}\n");
        W(29, 33, 0x00);
        T(rule);
        if (!kitchen) T($"合计：¥{r.TotalAmount:F2}\n");
        if (!string.IsNullOrWhiteSpace(r.Remark)) T($"备注：{r.Remark}\n");
        W(10, 10, 10, 10);         // 进纸
        W(29, 86, 0x01);           // 切纸
        return ms.ToArray();
    }
}
