// Stand-in for the store's cloud server (the "VPS") and its update server, for runs and tests on
// this machine. It keeps everything in memory: the menu and tables that the store pushes, the
// guests' reservations, and serves the update feed and package. Not the real cloud service.
using System.Collections.Concurrent;
using System.Text.Json;

namespace StoreStubs;

public record StubTable(int Id, string Name, int Seats);
public record StubDish(int Id, string Name, decimal Price, string Unit, int CategoryId);
public record StubItem(string DishName, int Quantity);
public record SyncPayload(List<StubTable> Tables, List<JsonElement> Categories, List<StubDish> Dishes);
public record GuestBooking(int TableId, string CustomerName, string Phone, string ReservationDate,
    string ReservationTime, int PartySize, string? Remark, List<StubItem> Items);
public record StatusBody(int? Status);

public class StubReservation
{
    public int Id { get; set; }
    public int TableId { get; set; }
    public string TableName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string ReservationDate { get; set; } = "";
    public string ReservationTime { get; set; } = "";
    public int PartySize { get; set; }
    public int Status { get; set; }
    public string StatusText => Status switch { 0 => "待确认", 1 => "已确认", 2 => "已到店", 3 => "已取消", _ => "未知" };
    public string? Remark { get; set; }
    public string Source { get; set; } = "qr";
    public DateTime CreatedAt { get; set; }
    public List<StubItem> Items { get; set; } = new();
}

public class CloudStub
{
    public string StoreKey { get; }
    /// <summary>The version that the update feed announces; the package is PackageSize bytes.</summary>
    public string UpdateVersion { get; set; }
    public int PackageSize { get; set; } = 256 * 1024;
    public SyncPayload? Menu { get; private set; }
    public ConcurrentDictionary<int, StubReservation> Reservations { get; } = new();
    /// <summary>Every internal call that came with the right key.</summary>
    public int InternalCalls;
    private int _nextId = 100;

    public CloudStub(string storeKey, string updateVersion)
    {
        StoreKey = storeKey;
        UpdateVersion = updateVersion;
    }

    /// <summary>Builds the web server on 127.0.0.1 at the given port; the caller starts it.</summary>
    public WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var internalApi = app.MapGroup("/api/internal").AddEndpointFilter(async (ctx, next) =>
        {
            if (ctx.HttpContext.Request.Headers["X-Store-Key"] != StoreKey) return Results.Unauthorized();
            Interlocked.Increment(ref InternalCalls);
            return await next(ctx);
        });
        internalApi.MapPost("/sync", (SyncPayload payload) =>
        {
            Menu = payload;
            return Results.Ok(new { tables = payload.Tables.Count, dishes = payload.Dishes.Count });
        });
        internalApi.MapGet("/reservations", () => Reservations.Values.OrderBy(r => r.Id));
        internalApi.MapPost("/reservations/{id:int}/status", (int id, StatusBody body) =>
        {
            if (body.Status == null) return Results.BadRequest(new { error = "status required" });
            if (!Reservations.TryGetValue(id, out var r)) return Results.NotFound();
            r.Status = body.Status.Value;
            return Results.Ok(r);
        });

        // The call a guest's booking page makes: a reservation against the pushed menu.
        app.MapPost("/api/reservations", (GuestBooking b) =>
        {
            var table = Menu?.Tables.FirstOrDefault(t => t.Id == b.TableId);
            if (table == null) return Results.BadRequest(new { error = "unknown table" });
            var unknown = b.Items.FirstOrDefault(i => Menu!.Dishes.All(d => d.Name != i.DishName));
            if (unknown != null) return Results.BadRequest(new { error = "unknown dish: " + unknown.DishName });
            var r = new StubReservation
            {
                Id = Interlocked.Increment(ref _nextId), TableId = table.Id, TableName = table.Name,
                CustomerName = b.CustomerName, Phone = b.Phone, ReservationDate = b.ReservationDate,
                ReservationTime = b.ReservationTime, PartySize = b.PartySize, Remark = b.Remark,
                CreatedAt = DateTime.Now, Items = b.Items
            };
            Reservations[r.Id] = r;
            return Results.Created($"/api/reservations/{r.Id}", r);
        });

        app.MapGet("/update/feed.json", () => new { version = UpdateVersion, url = "/update/package.exe" });
        app.MapGet("/update/package.exe", () =>
            Results.File(Enumerable.Range(0, PackageSize).Select(i => (byte)i).ToArray(), "application/octet-stream"));
        return app;
    }
}
