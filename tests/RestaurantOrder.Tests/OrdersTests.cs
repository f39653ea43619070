using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RestaurantOrderServer.Models;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class OrdersTests
{
    [Fact]
    public async Task Order_for_a_free_table_is_placed_and_a_second_one_appended()
    {
        await StartAsync();
        var hub = new HubConnectionBuilder().WithUrl("http://127.0.0.1:5000/hubs/order").Build();
        var pushes = 0;
        hub.On<JsonElement>("ReceiveOrderUpdate", _ => Interlocked.Increment(ref pushes));
        await hub.StartAsync();

        // The price sent is not taken: 宫保鸡丁 costs 38.
        var id = await Order(1, HttpStatusCode.Created, (1, 2, 1m), (4, 3, 8m));
        using (var db = Db())
        {
            Assert.Equal(TableStatus.Occupied, db.Tables.Find(1)!.Status);
            Assert.Equal(47, db.Dishes.Find(4)!.Stock);
        }
        Assert.Equal(id, await Order(1, HttpStatusCode.OK, (3, 1, 2m)));

        var order = await Get($"api/orders/{id}");
        Assert.Equal(102m, order.GetProperty("totalAmount").GetDecimal());
        Assert.Equal(3, order.GetProperty("items").GetArrayLength());
        Assert.Equal(1, (await Get("api/orders?status=1")).GetArrayLength());
        Assert.Equal(0, (await Get("api/orders?status=3")).GetArrayLength());
        await Until(() => pushes == 2, "two hub pushes");
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task Status_goes_cooking_completed_paid_only_and_frees_the_table()
    {
        await StartAsync();
        var id = await Order(2, HttpStatusCode.Created, (1, 1, 38m));
        await SetStatus(id, 3, HttpStatusCode.BadRequest);
        await SetStatus(id, 2);
        await SetStatus(id, 1, HttpStatusCode.BadRequest);
        using (var db = Db()) Assert.Equal(TableStatus.Free, db.Tables.Find(2)!.Status);
        // New guests at the table that the completed order freed get an order of their own, and
        // paying the old order leaves them the table.
        var next = await Order(2, HttpStatusCode.Created, (3, 1, 2m));
        Assert.NotEqual(id, next);
        await SetStatus(id, 3);
        using (var db = Db()) Assert.Equal(TableStatus.Occupied, db.Tables.Find(2)!.Status);
        await SetStatus(next, 2);
        using (var db = Db()) Assert.Equal(TableStatus.Free, db.Tables.Find(2)!.Status);

        var receipt = await Get($"api/orders/{id}/receipt");
        Assert.Equal("已支付", receipt.GetProperty("statusText").GetString());
        Assert.Equal("宫保鸡丁", receipt.GetProperty("items")[0].GetProperty("dishName").GetString());
        await Send(HttpMethod.Post, $"api/orders/{id}/void", new { items = new[] { new { orderItemId = 1, quantity = 1 } } }, HttpStatusCode.BadRequest);
        // A paid table takes a new order rather than an append.
        Assert.DoesNotContain(await Order(2, HttpStatusCode.Created, (3, 1, 2m)), new[] { id, next });
    }

    [Fact]
    public async Task Void_returns_no_more_than_remains_and_releases_stock()
    {
        await StartAsync();
        var id = await Order(3, HttpStatusCode.Created, (4, 5, 8m), (1, 1, 38m));
        var line = (await Get($"api/orders/{id}")).GetProperty("items").EnumerateArray()
            .First(i => i.GetProperty("dishId").GetInt32() == 4).GetProperty("id").GetInt32();
        object Void(int qty) => new { items = new[] { new { orderItemId = line, quantity = qty } } };

        await Send(HttpMethod.Post, $"api/orders/{id}/void", Void(6), HttpStatusCode.BadRequest);
        var r = await Send(HttpMethod.Post, $"api/orders/{id}/void", Void(2), HttpStatusCode.OK);
        Assert.Equal(62m, r.GetProperty("totalAmount").GetDecimal());
        await Send(HttpMethod.Post, $"api/orders/{id}/void", Void(4), HttpStatusCode.BadRequest);
        using (var db = Db()) Assert.Equal(47, db.Dishes.Find(4)!.Stock);
        var item = (await Get($"api/orders/{id}/receipt")).GetProperty("items")[0];
        Assert.Equal(3, item.GetProperty("quantity").GetInt32());
        Assert.Equal(24m, item.GetProperty("subtotal").GetDecimal());
    }
}
