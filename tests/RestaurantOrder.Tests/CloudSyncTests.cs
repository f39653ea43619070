using System.Net;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RestaurantOrderClient;
using RestaurantOrderClient.Services;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.Models;
using StoreStubs;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class CloudSyncTests
{
    private static async Task<(CloudStub cloud, Microsoft.AspNetCore.Builder.WebApplication app, string url)> StartCloud(string key)
    {
        var cloud = new CloudStub(key, "1.0.0");
        var port = FreePort();
        var app = cloud.Build(port);
        await app.StartAsync();
        return (cloud, app, $"http://127.0.0.1:{port}");
    }

    private static Action<JObject> Vps(bool enabled, string url, string key)
        => c => c["Vps"] = JObject.FromObject(new { Enabled = enabled, BaseUrl = url, StoreKey = key, PollIntervalSeconds = 30 });

    private static async Task Restart()
    {
        await EmbeddedServer.StopAsync();
        await EmbeddedServer.StartAsync();
    }

    [Fact]
    public async Task Cloud_reservations_are_pulled_stored_and_their_status_pushed_back()
    {
        var (cloud, app, url) = await StartCloud("KEY-1");
        await using var _ = app;
        await StartAsync(Vps(true, url + "/", "KEY-1"));
        await Until(() => cloud.Menu != null, "menu push");
        Assert.Equal(4, cloud.Menu!.Tables.Count);
        Assert.Contains(cloud.Menu.Dishes, d => d.Name == "宫保鸡丁" && d.Price == 38m);

        var booking = new
        {
            tableId = 2, customerName = "李四", phone = "13900000000", reservationDate = "2030-06-01", reservationTime = "18:30",
            partySize = 3, items = new[] { new { dishName = "宫保鸡丁", quantity = 2 }, new { dishName = "米饭", quantity = 3 } }
        };
        var created = await Http.PostAsJsonAsync(url + "/api/reservations", booking);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var vpsId = cloud.Reservations.Keys.Single();

        // The local dish is renamed, so the cloud's 米饭 is unknown here and priced 0.
        await EmbeddedServer.StopAsync();
        using (var db = Db()) { db.Dishes.Find(3)!.Name = "白米饭"; db.SaveChanges(); }
        await EmbeddedServer.StartAsync();
        await Until(() => { using var db = Db(); return db.Reservations.Any(); }, "stored cloud reservation");
        var listed = await Get("api/sync/reservations");
        Assert.True(listed.GetProperty("available").GetBoolean());
        Assert.Equal("李四", listed.GetProperty("data")[0].GetProperty("customerName").GetString());
        int localId;
        using (var db = Db())
        {
            var r = db.Reservations.Select(r => new { r.Id, r.Source, r.VpsId, r.TotalAmount, Items = r.Items.ToList() }).Single();
            Assert.Equal(("cloud", vpsId, 76m), (r.Source, r.VpsId, r.TotalAmount));
            Assert.Equal(0m, r.Items.Single(i => i.DishName == "米饭").UnitPrice);
            localId = r.Id;
        }

        await Send(HttpMethod.Post, $"api/sync/reservations/{vpsId}/status", new { }, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Post, $"api/sync/reservations/{vpsId}/status", new { status = 1 }, HttpStatusCode.OK);
        Assert.Equal(1, cloud.Reservations[vpsId].Status);
        await Send(HttpMethod.Put, $"api/reservations/{localId}/status", new { status = 2 }, HttpStatusCode.OK);
        await Until(() => cloud.Reservations[vpsId].Status == 2, "local status pushed to the cloud");

        // A later pull keeps the local Arrived.
        cloud.Reservations[vpsId].Status = 3;
        await Restart();
        await Until(() => Get("api/sync/reservations").Result.GetProperty("data").EnumerateArray()
            .Any(r => r.GetProperty("status").GetInt32() == 3), "second pull");
        using (var db = Db()) Assert.Equal(ReservationStatus.Arrived, db.Reservations.Find(localId)!.Status);

        // Pulls that overlap store each new booking once.
        await EmbeddedServer.StopAsync();
        var more = new { tableId = 1, customerName = "王五", phone = "1", reservationDate = "2030-06-02", reservationTime = "12:00", partySize = 2, items = new[] { new { dishName = "宫保鸡丁", quantity = 1 } } };
        for (var i = 0; i < 20; i++) Assert.Equal(HttpStatusCode.Created, (await Http.PostAsJsonAsync(url + "/api/reservations", more)).StatusCode);
        var services = new ServiceCollection().AddDbContext<AppDbContext>(o => o.UseSqlite("Data Source=" + Path.Combine(Dir, "restaurant.db"))).BuildServiceProvider();
        var sync = new ReservationSyncService(new ConfigurationBuilder().AddJsonFile(ConfigPath).Build(),
            services.GetRequiredService<IServiceScopeFactory>(), NullLogger<ReservationSyncService>.Instance);
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => sync.PullAsync()));
        using (var db = Db()) Assert.Equal(21, db.Reservations.Count());
        await EmbeddedServer.StartAsync();

        await app.StopAsync();
        await Send(HttpMethod.Post, $"api/sync/reservations/{vpsId}/status", new { status = 1 }, HttpStatusCode.BadGateway);
    }

    [Fact]
    public async Task Sync_disabled_or_incomplete_sends_nothing_and_a_wrong_key_fails()
    {
        var (cloud, app, url) = await StartCloud("KEY-2");
        await using var _ = app;
        await StartAsync(Vps(false, url, "KEY-2"));
        Assert.False((await Get("api/sync/reservations")).GetProperty("available").GetBoolean());
        await Send(HttpMethod.Post, "api/sync/push-menu", null, HttpStatusCode.BadGateway);
        await StartAsync(Vps(true, url, ""));
        Assert.False((await Get("api/sync/reservations")).GetProperty("available").GetBoolean());
        await Task.Delay(500);
        Assert.Equal(0, cloud.InternalCalls);

        await StartAsync(Vps(true, url, "WRONG"));
        await Send(HttpMethod.Post, "api/sync/push-menu", null, HttpStatusCode.BadGateway);
        await Send(HttpMethod.Post, "api/sync/reservations/1/status", new { status = 1 }, HttpStatusCode.BadGateway);
        Assert.Null(cloud.Menu);
    }

    private static string ReadQr(byte[] png)
    {
        using var bmp = SkiaSharp.SKBitmap.Decode(png);
        var gray = new byte[bmp.Width * bmp.Height];
        for (var y = 0; y < bmp.Height; y++)
            for (var x = 0; x < bmp.Width; x++)
                gray[y * bmp.Width + x] = bmp.GetPixel(x, y).Red;
        var source = new RGBLuminanceSource(gray, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source))).Text;
    }

    [Fact]
    public async Task Qr_codes_read_the_booking_page_url()
    {
        await StartAsync(Vps(false, "http://127.0.0.1:5999/", "K"));
        Assert.Equal("http://127.0.0.1:5999/reserve.html", (await Get("api/sync/qr-url")).GetProperty("url").GetString());
        Assert.Equal("http://127.0.0.1:5999/reserve.html", ReadQr(await Http.GetByteArrayAsync("api/sync/qr")));
        Assert.Equal("http://127.0.0.1:5999/reserve.html?tableId=3", ReadQr(await Http.GetByteArrayAsync("api/sync/qr/3")));

        await StartAsync(Vps(false, "", "K"));
        Assert.False((await Get("api/sync/qr-url")).GetProperty("available").GetBoolean());
        await Send(HttpMethod.Get, "api/sync/qr/3", null, HttpStatusCode.BadRequest);
    }

    [AvaloniaFact]
    public async Task Cloud_settings_window_tests_the_key_pushes_the_menu_and_saves()
    {
        var (cloud, app, url) = await StartCloud("KEY-3");
        await using var _ = app;
        await ResetAsync(Vps(true, url, "KEY-3"));
        var w = new ReservationSettingsWindow();
        w.Show();
        var key = Box(w, "例如 YOUR-STORE-KEY");
        Click(w, "测试连接");
        await Until(() => Shows(w, "连接成功"), "connection success");
        key.Text = "WRONG";
        Click(w, "测试连接");
        await Until(() => Shows(w, "VPS 返回 401"), "401 line");
        key.Text = "";
        Click(w, "测试连接");
        Assert.True(Shows(w, "请先填写预订域名和门店 KEY。"));

        Click(w, "立即同步菜单");
        await Until(() => Shows(w, "本地服务端未运行"), "server-down warning");
        await EmbeddedServer.StartAsync();
        Click(w, "立即同步菜单");
        await Until(() => Shows(w, "已推送菜单到云端"), "push success");

        key.Text = "KEY-9";
        Box(w, "30").Text = "abc";
        Click(w, "保存");
        var cfg = Config();
        Assert.Equal("KEY-9", (string?)cfg["Vps"]["StoreKey"]);
        Assert.Equal(url, (string?)cfg["Vps"]["BaseUrl"]);
        Assert.Equal(30, (int)cfg["Vps"]["PollIntervalSeconds"]!);
        Assert.Equal(Printer.Port, (int)cfg["Printer"]["Port"]!);
        w.Close();
    }
}
