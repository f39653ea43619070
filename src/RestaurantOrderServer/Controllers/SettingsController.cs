/*
 * Lets a remote client read and change printer and store settings, and exercise the printer.
 * Printer settings are read from IConfiguration but saved by rewriting appsettings.json in the run
 * directory, replacing only its Printer section. Store settings go through StoreSettingsService
 * for both reads and writes. Ports that are read, saved or scanned all pass through
 * NetworkPrinterHelper.ParsePort, so they share one normalisation. Listing installed printers,
 * scanning the local network and printing a test receipt wrap helper calls and map exceptions or
 * failures to 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using RestaurantOrderServer.DTOs;
using RestaurantOrderServer.Services;

namespace RestaurantOrderServer.Controllers;

/// <summary>
/// 打印机设置接口 —— 供 Android 管理端远程配置/测试当前店铺打印机
/// </summary>
[ApiController]
[Route("api/settings")]
public class SettingsController : ControllerBase
{
    private readonly IConfiguration _config;
    private readonly PrinterService _printer;
    private readonly StoreSettingsService _store;

    public SettingsController(IConfiguration config, PrinterService printer, StoreSettingsService store)
    {
        _config = config;
        _printer = printer;
        _store = store;
    }

    // GET api/settings/printer
    [HttpGet("printer")]
    public IActionResult GetPrinter()
    {
        // Missing keys fall back to defaults here (Windows, GBK, auto-print on), so a config
        // without a Printer section still yields a complete object.
        return Ok(new
        {
            type = (_config["Printer:Type"] ?? "Windows").Trim(),
            name = _config["Printer:Name"] ?? "",
            ip = _config["Printer:Ip"] ?? "",
            port = NetworkPrinterHelper.ParsePort(_config["Printer:Port"]),
            encoding = _config["Printer:Encoding"] ?? "GBK",
            autoPrintOnOrder = ParseBool(_config["Printer:AutoPrintOnOrder"], true),
            autoPrintOnCheckout = ParseBool(_config["Printer:AutoPrintOnCheckout"], true),
        });
    }

    // PUT api/settings/printer
    [HttpPut("printer")]
    public IActionResult SavePrinter([FromBody] PrinterSettingsDto dto)
    {
        if (dto == null) return BadRequest(new { error = "缺少配置内容" });
        // A null type counts as Windows; the check is ordinal and case-sensitive, so "network" is
        // rejected with 400.
        var type = (dto.Type ?? "Windows").Trim();
        if (type != "Windows" && type != "Network")
            return BadRequest(new { error = "Type 只能为 Windows 或 Network" });

        var name = (dto.Name ?? "").Trim();
        var ip = (dto.Ip ?? "").Trim();

        // Only the field the chosen type needs is required; a Network printer may keep an empty
        // name and a Windows printer an empty IP.
        if (type == "Windows" && string.IsNullOrEmpty(name))
            return BadRequest(new { error = "本地打印机需要填写 Windows 打印机名称" });
        if (type == "Network" && string.IsNullOrEmpty(ip))
            return BadRequest(new { error = "网络打印机需要填写 IP 地址" });

        // The int port is turned back into a string so it goes through the same ParsePort used
        // when reading config.
        var port = NetworkPrinterHelper.ParsePort(dto.Port.ToString());
        var encoding = string.IsNullOrWhiteSpace(dto.Encoding) ? "GBK" : dto.Encoding.Trim();

        // 把配置写回当前店铺目录下的 appsettings.json（运行目录）
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!System.IO.File.Exists(path))
                return StatusCode(500, new { error = "未找到 appsettings.json，无法保存" });

            // 尚无 Printer 节时先补一个空节，由下面统一写入
            var root = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject();
            // Adding an empty Printer node guarantees the copy loop below meets a Printer property
            // and writes the new values, even for a file that never had one.
            if (!root.ContainsKey("Printer")) root["Printer"] = new System.Text.Json.Nodes.JsonObject();
            using var doc = System.Text.Json.JsonDocument.Parse(root.ToJsonString());
            // 通过 Writer 选择性重写根节点，保留其它字段
            using var ms = new MemoryStream();
            using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                // Top-level properties keep their original order; the Printer object is rebuilt
                // from scratch, so any other keys it held are dropped.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Name == "Printer")
                    {
                        writer.WritePropertyName("Printer");
                        writer.WriteStartObject();
                        writer.WriteString("Type", type);
                        writer.WriteString("Name", name);
                        writer.WriteString("Ip", ip);
                        writer.WriteNumber("Port", port);
                        writer.WriteString("Encoding", encoding);
                        writer.WriteBoolean("AutoPrintOnOrder", dto.AutoPrintOnOrder);
                        writer.WriteBoolean("AutoPrintOnCheckout", dto.AutoPrintOnCheckout);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
                writer.Flush();
            }
            // The file is overwritten in one call only after the writer has finished into memory,
            // so a failure while building the JSON leaves the file untouched.
            System.IO.File.WriteAllBytes(path, ms.ToArray());

            return Ok(new
            {
                message = "打印机设置已保存",
                type,
                name,
                ip,
                port,
                encoding,
                autoPrintOnOrder = dto.AutoPrintOnOrder,
                autoPrintOnCheckout = dto.AutoPrintOnCheckout,
            });
        }
        catch (Exception ex)
        {
            // Malformed JSON, a root that is not an object, and I/O errors all end here as a 500
            // carrying the exception message.
            return StatusCode(500, new { error = "保存失败：" + ex.Message });
        }
    }

    // GET api/settings/printers/windows —— 列出本机已安装打印机
    [HttpGet("printers/windows")]
    public IActionResult WindowsPrinters()
    {
        try
        {
            var list = RawPrinterHelper.GetInstalledPrinters();
            return Ok(list);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    // GET api/settings/printers/scan?port=9100 —— 扫描本机所在 /24 网段开放打印端口的 IP
    [HttpGet("printers/scan")]
    public async Task<IActionResult> Scan(int port = 9100)
    {
        // The query port goes through the same ParsePort normalisation as configured ports before
        // scanning.
        port = NetworkPrinterHelper.ParsePort(port.ToString());
        try
        {
            var list = await NetworkPrinterHelper.ScanLanAsync(port, 800);
            return Ok(new { port, ips = list, count = list.Count });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    // POST api/settings/printer/test —— 用当前已落盘的打印机打印一张测试单
    [HttpPost("printer/test")]
    public IActionResult TestPrint()
    {
        // A fixed sample receipt whose lines agree with the total: 38 × 1 + 2 × 2 = 42.
        var dto = new ReceiptDto
        {
            RestaurantName = _store.Get().StoreName,
            TableNumber = "测试桌",
            OrderId = 0,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            StatusText = "测试",
            Items = new List<ReceiptItemDto>
            {
                new ReceiptItemDto { DishName = "宫保鸡丁", UnitPrice = 38m, Quantity = 1, Subtotal = 38m },
                new ReceiptItemDto { DishName = "米饭", UnitPrice = 2m, Quantity = 2, Subtotal = 4m },
            },
            TotalAmount = 42m,
            Remark = "这是一张测试小票",
        };
        var (ok, msg) = _printer.PrintReceipt(dto, "【测试单】", false, false);
        // A failed print returns 500 with the printer service's own message as the error.
        if (!ok) return StatusCode(500, new { error = msg });
        return Ok(new { message = msg });
    }

    // GET api/settings/store
    [HttpGet("store")]
    public IActionResult GetStore()
    {
        return Ok(_store.Get());
    }

    // GET api/settings/logo —— 返回小票要打印的 logo 图片（读本机 LogoFile）
    [HttpGet("logo")]
    public IActionResult GetLogo()
    {
        // A null LogoFile falls back to storelogo.png, resolved relative to the run directory.
        var file = (_store.Get().LogoFile ?? "storelogo.png").Trim();
        var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        var path = Path.GetFullPath(Path.Combine(baseDir, file));
        // GetFullPath resolves segments such as "..", so a LogoFile like "../x.png" lands outside
        // baseDir and gets 404 just like a missing file.
        if (!IsInsideDirectory(path, baseDir) || !System.IO.File.Exists(path))
            return NotFound(new { error = "Logo 文件不存在：" + file });
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var mime = ext == ".png" ? "image/png"
                 : (ext == ".jpg" || ext == ".jpeg") ? "image/jpeg"
                 : ext == ".bmp" ? "image/bmp"
                 : "application/octet-stream";
        return PhysicalFile(path, mime);
    }

    // PUT api/settings/store —— 保存店铺设置到当前店铺 store.json
    [HttpPut("store")]
    public IActionResult SaveStore([FromBody] StoreSettings dto)
    {
        if (dto == null) return BadRequest(new { error = "缺少配置内容" });
        // The response re-reads the settings, so the client sees what Get returns after the save.
        _store.Save(dto);
        return Ok(new { message = "店铺设置已保存", store = _store.Get() });
    }

    /// <summary>
    /// Null or unparseable text yields the fallback; bool.TryParse accepts "true" and "false" in
    /// any letter case.
    /// </summary>
    private static bool ParseBool(string? raw, bool fallback)
        => bool.TryParse(raw, out var v) ? v : fallback;

    private static bool IsInsideDirectory(string fullPath, string baseDir)
    {
        // Appending a trailing separator stops a sibling such as /app2/x from matching a base of
        // /app by plain prefix; the ordinal comparison is also case-sensitive.
        var root = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.Ordinal);
    }
}
