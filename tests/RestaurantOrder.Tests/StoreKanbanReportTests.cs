/*
 * Drives the store-settings, kitchen-board and daily-report windows headlessly against the
 * embedded server. Each test checks both what the window shows and what the API or files on disk
 * hold afterwards. The kitchen-board test uses timing to tell a hub push apart from a poll. The
 * report test stops the server to reach the window's failure path.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RestaurantOrderClient;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class StoreKanbanReportTests
{
    [AvaloniaFact]
    public async Task Store_window_saves_the_name_for_the_api_and_the_next_main_window()
    {
        await StartAsync();
        var w = new StoreSettingsWindow();
        w.Show();
        // A blank name is refused before anything is written, so `store.json` must not exist yet.
        var name = Box(w, "例如 示例餐厅");
        name.Text = " ";
        Click(w, "保存");
        Assert.True(Shows(w, "请填写店铺名称"));
        Assert.False(File.Exists(Path.Combine(Dir, "store.json")));

        name.Text = "川味小馆";
        Click(w, "保存");
        Assert.True(File.Exists(Path.Combine(Dir, "store.json")));
        Assert.Equal("川味小馆", (await Get("api/settings/store")).GetProperty("storeName").GetString());
        // A fresh main window picks up the saved name at construction, so its title starts with
        // it.
        Assert.StartsWith("川味小馆", new MainWindow().Title);

        await Send(HttpMethod.Put, "api/settings/store", new { storeName = "湘味", logoFile = "logo.png" }, HttpStatusCode.OK);
        Assert.Equal("湘味", (await Get("api/settings/store")).GetProperty("storeName").GetString());
        // The logo endpoint answers 404 while the configured logo file is absent. Once the file
        // exists it is served with an image/png content type; the file is removed afterwards.
        await Send(HttpMethod.Get, "api/settings/logo", null, HttpStatusCode.NotFound);
        File.WriteAllBytes(Path.Combine(Dir, "logo.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var logo = await Http.GetAsync("api/settings/logo");
        Assert.Equal("image/png", logo.Content.Headers.ContentType?.MediaType);
        File.Delete(Path.Combine(Dir, "logo.png"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Kitchen_board_lists_orders_moves_them_on_and_takes_hub_pushes()
    {
        await StartAsync();
        var id = await Order(1, HttpStatusCode.Created, (1, 2, 38m));
        var w = new KanbanWindow();
        w.Show();
        // Waits for both the order line and the live-connection label, so the hub is connected
        // before any push is relied on.
        await Until(() => Shows(w, "宫保鸡丁 ×2") && Shows(w, "实时已连接"), "listed order and hub");
        // Clicking complete, then collect payment, moves the order to status 3.
        Click(w, "完成");
        await Until(() => Shows(w, "状态：已完成"), "completed");
        Click(w, "收款");
        await Until(() => Shows(w, "状态：已支付"), "paid");
        Assert.Equal(3, (await Get($"api/orders/{id}")).GetProperty("status").GetInt32());

        // Right after a poll, the next one is 3 s away: a new order must come by the hub's push.
        var row = w.GetLogicalDescendants().OfType<Border>().First();
        // Waiting for the first row to be replaced marks the moment just after a poll. A new order
        // shown within 1500 ms, well under the 3 s poll gap, must have come by the hub.
        await Until(() => w.GetLogicalDescendants().OfType<Border>().First() != row, "a poll");
        await Order(2, HttpStatusCode.Created, (3, 1, 2m));
        await Until(() => Shows(w, "桌号 2"), "pushed order", 1500);
        w.Close();

        // A closed board polls no more: its rows are not rebuilt.
        row = w.GetLogicalDescendants().OfType<Border>().First();
        // 3.5 s spans more than one 3 s poll. The unchanged row object shows the closed window
        // stopped refreshing.
        await Task.Delay(3500);
        Assert.Same(row, w.GetLogicalDescendants().OfType<Border>().First());
    }

    [AvaloniaFact]
    public async Task Daily_report_shows_todays_paid_orders_and_a_failure_when_stopped()
    {
        await StartAsync();
        // Order a totals 2 × 38 + 2 = 78. Order b is 3 × 2 with one voided, giving 4. Order 3 is
        // never paid, so it stays out of the report.
        var a = await Order(1, HttpStatusCode.Created, (1, 2, 38m), (3, 1, 2m));
        var b = await Order(2, HttpStatusCode.Created, (3, 3, 2m));
        var line = (await Get($"api/orders/{b}")).GetProperty("items")[0].GetProperty("id").GetInt32();
        await Send(HttpMethod.Post, $"api/orders/{b}/void", new { items = new[] { new { orderItemId = line, quantity = 1 } } }, HttpStatusCode.OK);
        await Order(3, HttpStatusCode.Created, (2, 1, 32m));
        foreach (var id in new[] { a, b }) { await SetStatus(id, 2); await SetStatus(id, 3); }

        var w = new ReportWindow();
        w.Show();
        await Until(() => Shows(w, "总营收"), "report");
        Assert.True(Shows(w, "日期：" + DateTime.Today.ToString("yyyy-MM-dd")));
        // Paid revenue is 78 + 4 = 82 over two orders. Dish 3 sells 1 + 3 − 1 = 3 for 6.00, and
        // dish 1 sells 2 for 76.00, ranked by quantity.
        Assert.True(Shows(w, "总营收：¥82.00    订单数：2"));
        Assert.True(Shows(w, "1. 米饭 —— 销量 3，营收 ¥6.00"));
        Assert.True(Shows(w, "2. 宫保鸡丁 —— 销量 2，营收 ¥76.00"));

        // With the server stopped, a refresh must show the failure line instead of stale figures.
        await EmbeddedServer.StopAsync();
        Click(w, "刷新");
        await Until(() => Shows(w, "获取报表失败"), "failure line");
        w.Close();
    }
}
