/*
 * Exercises receipt printing end to end against the embedded server, which sends slips to the test
 * printer whose received texts `Printer.Texts()` returns. Each server test records how many slips
 * exist before acting. `NewSlips` then waits for exactly the expected number past that mark. The
 * slip headings are checked to show which slips each action prints and in what order. Other tests
 * cover the printer settings API, port parsing and the settings window. The LAN-scan test binds a
 * fake printer inside a dedicated network namespace.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RestaurantOrderClient;
using RestaurantOrderServer.Services;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class PrintingTests
{
    /// <summary>
    /// Waits until at least `count` slips have arrived past the `before` mark. The 200 ms pause
    /// lets any extra, unexpected slip land too, so the exact-count assert can catch an over-print
    /// rather than passing on the first `count`.
    /// </summary>
    private static async Task<List<string>> NewSlips(int before, int count)
    {
        await Until(() => Printer.Texts().Count >= before + count, $"{count} slips");
        await Task.Delay(200);
        var slips = Printer.Texts().Skip(before).ToList();
        Assert.Equal(count, slips.Count);
        return slips;
    }

    [Fact]
    public async Task Placing_appending_and_paying_an_order_print_their_slips()
    {
        await StartAsync();
        var before = Printer.Texts().Count;
        // One line of dish 1 at quantity 1 and 38 yuan; the test expects three slips in this
        // order: the table slip, the front-desk copy, then the kitchen slip.
        await Order(1, HttpStatusCode.Created, (1, 1, 38m));
        var slips = await NewSlips(before, 3);
        Assert.Contains("【压桌单】", slips[0]);
        Assert.Contains("【前台留存】", slips[1]);
        Assert.Contains("【后厨单】", slips[2]);
        Assert.Contains("示例餐厅", slips[0]);
        Assert.Contains("宫保鸡丁 ×1  ￥38.00  ￥38.00", slips[0]);
        Assert.Contains("合计：￥38.00", slips[0]);
        Assert.Contains("宫保鸡丁 ×1", slips[2]);
        // The kitchen slip carries dish names and quantities but no prices.
        Assert.DoesNotContain("￥", slips[2]);

        // Appending to the same table returns OK instead of Created, and the append slips list
        // only the new line: 2 × 2 = 4, with no earlier dish.
        await Order(1, HttpStatusCode.OK, (3, 2, 2m));
        slips = await NewSlips(before + 3, 3);
        Assert.Contains("【压桌单·追加】", slips[0]);
        Assert.Contains("【前台留存·追加】", slips[1]);
        Assert.Contains("【后厨追加单】", slips[2]);
        Assert.All(slips, s => Assert.DoesNotContain("宫保鸡丁", s));
        Assert.Contains("合计：￥4.00", slips[0]);

        var id = (await Get("api/orders")).EnumerateArray().Single().GetProperty("id").GetInt32();
        // Moving the order to status 2 and then 3 prints one checkout bill whose total covers both
        // rounds: 38 + 4 = 42.
        await SetStatus(id, 2);
        await SetStatus(id, 3);
        var bill = (await NewSlips(before + 6, 1))[0];
        Assert.Contains("【结账单】", bill);
        Assert.Contains("合计：￥42.00", bill);
    }

    [Fact]
    public async Task Auto_print_on_order_and_checkout_can_be_off_and_reprint_reports_a_missing_printer()
    {
        // With both auto-print switches off, neither placing nor paying prints anything. The
        // manual reprint below is therefore the only new slip, which the single-slip `NewSlips`
        // call proves.
        await StartAsync(c => { c["Printer"]["AutoPrintOnOrder"] = false; c["Printer"]["AutoPrintOnCheckout"] = false; });
        var before = Printer.Texts().Count;
        var id = await Order(1, HttpStatusCode.Created, (1, 1, 38m));
        var paid = await Order(2, HttpStatusCode.Created, (3, 1, 2m));
        await SetStatus(paid, 2);
        await SetStatus(paid, 3);
        await Send(HttpMethod.Post, $"api/orders/{id}/print", null, HttpStatusCode.OK);
        var slip = (await NewSlips(before, 1))[0];
        Assert.Contains("（补打）", slip);
        Assert.Contains("补打时间：", slip);

        // Blanking the IP in the config file on disk makes the next reprint fail with a 500. The
        // server reads printer settings at print time, so the edit needs no restart.
        var cfg = Config();
        cfg["Printer"]["Ip"] = "";
        File.WriteAllText(ConfigPath, cfg.ToString());
        var error = await Send(HttpMethod.Post, $"api/orders/{id}/print", null, HttpStatusCode.InternalServerError);
        Assert.Equal("未设置网络打印机 IP", error.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Printer_settings_api_validates_keeps_other_sections_and_test_prints()
    {
        // The file starts with no Printer section, which the getter's defaults allow; saving writes one.
        await StartAsync(c => c.Remove("Printer"));
        var current = await Get("api/settings/printer");
        Assert.Equal("Windows", current.GetProperty("type").GetString());
        Assert.Equal(9100, current.GetProperty("port").GetInt32());
        // An unknown type and a whitespace-only network IP are both rejected with 400 before
        // anything is saved.
        await Send(HttpMethod.Put, "api/settings/printer", new { type = "Serial" }, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Put, "api/settings/printer", new { type = "Network", ip = " " }, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Put, "api/settings/printer", new { type = "Network", ip = "127.0.0.1", port = Printer.Port, autoPrintOnOrder = false }, HttpStatusCode.OK);
        // Saving the Printer section sets only the switch that was sent. The other switch is
        // written as true, and unrelated sections such as `Urls` and `Vps` survive the rewrite.
        var cfg = Config();
        Assert.False((bool)cfg["Printer"]["AutoPrintOnOrder"]!);
        Assert.True((bool)cfg["Printer"]["AutoPrintOnCheckout"]!);
        Assert.Equal("http://0.0.0.0:5000", (string?)cfg["Urls"]);
        Assert.NotNull(cfg["Vps"]?["PollIntervalSeconds"]);
        // Polled rather than read once, because the getter may lag briefly behind the saved file.
        await Until(() => Get("api/settings/printer").Result.GetProperty("port").GetInt32() == Printer.Port, "saved settings read back");

        // The Windows printer list is empty on the test host, so the test print goes to the
        // network printer just saved.
        Assert.Equal(0, (await Get("api/settings/printers/windows")).GetArrayLength());
        var before = Printer.Texts().Count;
        await Send(HttpMethod.Post, "api/settings/printer/test", null, HttpStatusCode.OK);
        Assert.Contains("【测试单】", (await NewSlips(before, 1))[0]);
    }

    [Fact]
    public void Port_outside_1_to_65535_falls_back_to_9100()
    {
        // `ParsePort` trims surrounding spaces. It falls back to 9100 for null or for any value
        // outside 1–65535; for example, 0 and 65536 both give 9100.
        Assert.Equal(9101, NetworkPrinterHelper.ParsePort(" 9101 "));
        Assert.Equal(9100, NetworkPrinterHelper.ParsePort("0"));
        Assert.Equal(9100, NetworkPrinterHelper.ParsePort("65536"));
        Assert.Equal(9100, NetworkPrinterHelper.ParsePort(null));
    }

    [AvaloniaFact]
    public async Task Printer_window_opens_with_saved_settings_refuses_empty_ip_saves_and_test_prints()
    {
        // Config is reset to type Windows with auto-print on order off, so the window should open
        // on the first type entry with the first checkbox unchecked.
        await ResetAsync(c => { c["Printer"]["Type"] = "Windows"; c["Printer"]["AutoPrintOnOrder"] = false; });
        var w = new SettingsWindow();
        w.Show();
        var type = w.GetLogicalDescendants().OfType<ComboBox>().First();
        Assert.Equal(0, type.SelectedIndex);
        Assert.False(w.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked);
        Assert.True(Shows(w, "未检测到本地打印机"));

        // Index 1 selects the network type. Saving with an empty IP shows a prompt and must leave
        // the config file byte-for-byte unchanged.
        type.SelectedIndex = 1;
        Box(w, "例如 192.168.1.100").Text = "";
        var saved = File.ReadAllText(ConfigPath);
        Click(w, "保存");
        Assert.True(Shows(w, "请填写网络打印机 IP"));
        Assert.Equal(saved, File.ReadAllText(ConfigPath));

        Box(w, "例如 192.168.1.100").Text = "127.0.0.1";
        Box(w, "端口").Text = Printer.Port.ToString();
        Click(w, "保存");
        // A valid IP and port are written to the config as type Network with the listener's port,
        // so the test print below reaches the test printer.
        var printer = Config()["Printer"]!;
        Assert.Equal("Network", (string?)printer["Type"]);
        Assert.Equal(Printer.Port, (int)printer["Port"]!);

        var before = Printer.Texts().Count;
        Click(w, "测试打印");
        Assert.Contains("打印测试", (await NewSlips(before, 1))[0]);
        Assert.True(Shows(w, "发送测试"));
        w.Close();
    }

    /// <summary>
    /// Probes a whole /24: runs only inside the README's test network namespace (10.77.0.1/24 and
    /// 10.77.0.9/24), and fails at once anywhere else.
    /// </summary>
    [AvaloniaFact]
    public async Task Lan_scan_finds_the_printer_in_the_test_namespace()
    {
        // Collects every unicast address on the host; the namespace check needs both addresses
        // present.
        var local = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address.ToString()).ToList();
        if (!local.Contains("10.77.0.1") || !local.Contains("10.77.0.9"))
            Assert.Fail("The LAN scan runs only inside the test network namespace (see README).");
        // A plain TCP listener on port 9100 at the second namespace address stands in for a
        // printer. The `finally` block stops it even when an assert fails.
        var device = new TcpListener(IPAddress.Parse("10.77.0.9"), 9100);
        device.Start();
        try
        {
            await StartAsync();
            var scan = await Get("api/settings/printers/scan?port=9100");
            // The scan must report exactly this one address and not the host's own address.
            Assert.Equal(new[] { "10.77.0.9" }, scan.GetProperty("ips").EnumerateArray().Select(i => i.GetString()));

            var w = new SettingsWindow();
            w.Show();
            w.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
            Box(w, "端口").Text = "9100";
            Click(w, "搜索局域网打印机");
            var list = w.GetLogicalDescendants().OfType<ListBox>().First();
            await Until(() => list.ItemCount > 0, "scan results");
            // Picking a scan result copies it into the IP box.
            list.SelectedItem = "10.77.0.9";
            Assert.Equal("10.77.0.9", Box(w, "例如 192.168.1.100").Text);
            w.Close();
        }
        finally
        {
            device.Stop();
        }
    }
}
