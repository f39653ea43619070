/*
 * Keeps a local copy of reservations held on a remote server, configured under "Vps", and pushes
 * menu data and status changes back to it. When the service is enabled and configured, StartAsync
 * runs one background push of tables, categories and dishes, then a first pull. A timer repeats
 * the pull every PollIntervalSeconds. Each pull replaces the in-memory cache, which
 * GetReservations copies out under _lock, then inserts new reservations into the local database or
 * updates their status, with _upsertGate letting one upsert run at a time. Every request carries
 * the store key in an X-Store-Key header and goes through one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.Models;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RestaurantOrderClient.Services;

public class ReservationSyncService : IHostedService
{
    /// <summary>
    /// Shared by every request; a call that runs past 15 seconds throws, and each caller's catch
    /// block logs it.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Outgoing bodies are written with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Incoming JSON is matched to VpsReservation ignoring case, so "id" and "Id" both fill Id.
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    private readonly IConfiguration _cfg;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ReservationSyncService> _logger;
    private readonly string _baseUrl;
    private readonly string _storeKey;
    /// <summary>
    /// Seconds between timer pulls; a missing, zero or negative setting becomes 30.
    /// </summary>
    private readonly int _interval;
    private readonly bool _enabled;
    private Timer? _timer;
    /// <summary>
    /// Holds the result of the last successful pull and is replaced whole under _lock; it is empty
    /// until a pull succeeds.
    /// </summary>
    private readonly List<CachedReservation> _cache = new();
    private readonly object _lock = new();
    /// <summary>Lets one pull at a time write to the local database.</summary>
    private readonly SemaphoreSlim _upsertGate = new(1, 1);

    public ReservationSyncService(IConfiguration cfg, IServiceScopeFactory scopeFactory, ILogger<ReservationSyncService> logger)
    {
        _cfg = cfg;
        _scopeFactory = scopeFactory;
        _logger = logger;
        var sec = cfg.GetSection("Vps");
        _enabled = sec.GetValue<bool>("Enabled");
        // Trailing slashes are trimmed because every path appended later starts with "/", so a
        // base ending in "/" plus "/api/internal/sync" still joins with a single slash.
        _baseUrl = (sec["BaseUrl"] ?? "").TrimEnd('/');
        _storeKey = sec["StoreKey"] ?? "";
        // GetValue<int> yields 0 when the key is absent, which the next line turns into 30.
        _interval = sec.GetValue<int>("PollIntervalSeconds");
        if (_interval <= 0) _interval = 30;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_enabled)
        {
            _logger.LogWarning("VPS 云端同步未启用（appsettings Vps:Enabled=false），跳过。");
            return Task.CompletedTask;
        }
        if (string.IsNullOrEmpty(_baseUrl) || string.IsNullOrEmpty(_storeKey))
        {
            _logger.LogWarning("VPS 云端同步配置不完整（BaseUrl/StoreKey 缺失），跳过。");
            return Task.CompletedTask;
        }
        // Not awaited, so StartAsync returns at once; the menu push finishes before the first pull
        // starts, and both methods catch and log their own errors.
        _ = Task.Run(async () =>
        {
            await PushMenuAsync();
            await PullAsync();
        });
        // The first tick comes 10 seconds after start and may overlap the startup pull; their
        // database upserts then run one after the other.
        _timer = new Timer(async _ => await PullAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(_interval));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping further ticks comes before disposal; a pull already in flight is not cancelled,
        // and any exception here is swallowed so shutdown continues.
        try { _timer?.Change(Timeout.Infinite, 0); _timer?.Dispose(); } catch { }
        return Task.CompletedTask;
    }

    public IReadOnlyList<CachedReservation> GetReservations()
    {
        // Returns a shallow copy, so callers can enumerate it while a pull replaces the cache; the
        // entries are shared objects, so status changes made by PushStatusAsync show through.
        lock (_lock) return new List<CachedReservation>(_cache);
    }

    /// <summary>
    /// Same checks as StartAsync; the push and pull methods return early when this is false.
    /// </summary>
    public bool IsConfigured => _enabled && !string.IsNullOrEmpty(_baseUrl) && !string.IsNullOrEmpty(_storeKey);

    /// <summary>Build the QR target URL pointing to the VPS reservation page.</summary>
    public string BuildQrUrl(int tableId)
    {
        // Returns an empty string when no base URL is set; for example, tableId 5 gives the base
        // followed by "/reserve.html?tableId=5".
        if (string.IsNullOrEmpty(_baseUrl)) return "";
        return $"{_baseUrl}/reserve.html?tableId={tableId}";
    }

    public string BuildQrUrl()
    {
        if (string.IsNullOrEmpty(_baseUrl)) return "";
        return _baseUrl + "/reserve.html";
    }

    /// <summary>Update a reservation's status on the VPS (by its VPS id).</summary>
    public async Task<bool> PushStatusAsync(int id, int status)
    {
        // The id is the remote one, matching CachedReservation.Id and Reservation.VpsId.
        if (!IsConfigured) return false;
        try
        {
            var resp = await PostVps($"/api/internal/reservations/{id}/status", new { status = status });
            if (resp.IsSuccessStatusCode)
            {
                // Only the cache changes here; the database row picks up the new status at the
                // next pull, and only while its local status is below Arrived.
                lock (_lock)
                {
                    var found = _cache.Find(x => x.Id == id);
                    if (found != null)
                    {
                        found.Status = status;
                        found.StatusText = StatusText(status);
                    }
                }
                return true;
            }
            _logger.LogWarning("回传预订状态失败 HTTP {StatusCode}", (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "回传预订状态异常 id={Id}", id);
        }
        // Reached for a non-success HTTP response or an exception; an unconfigured service returns
        // false earlier.
        return false;
    }

    /// <summary>Push the local menu + tables so the VPS can serve guest pages.</summary>
    public async Task<bool> PushMenuAsync()
    {
        if (!IsConfigured) return false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The three queries are awaited one after another, so the shared context never runs
            // two at once.
            var tables = await Task.Run(() => db.Tables
                .Select(t => new { id = t.Id, name = t.Name, seats = t.Seats, area = "" })
                .ToList());
            var categories = await Task.Run(() => db.Categories
                .OrderBy(c => c.SortOrder)
                .Select(c => new { id = c.Id, name = c.Name })
                .ToList());
            var dishes = await Task.Run(() => db.Dishes
                .Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    price = d.Price,
                    unit = d.Unit,
                    categoryId = d.CategoryId
                })
                .ToList());
            var payload = new { tables, categories, dishes };
            var resp = await PostVps("/api/internal/sync", payload);
            if (resp.IsSuccessStatusCode)
            {
                _logger.LogInformation("已同步菜单到云端：{Tables} 桌台 / {Cats} 分类 / {Dishes} 菜品",
                    payload.tables.Count, payload.categories.Count, payload.dishes.Count);
                return true;
            }
            _logger.LogWarning("同步菜单到云端失败 HTTP {StatusCode}", (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "同步菜单到云端异常");
        }
        return false;
    }

    public async Task PullAsync()
    {
        if (!IsConfigured) return;
        try
        {
            // The pull is a GET, so it builds its own request instead of using PostVps, which only
            // posts.
            var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/internal/reservations");
            req.Headers.Add("X-Store-Key", _storeKey);
            var resp = await Client.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("拉取云端预订失败 HTTP {StatusCode}", (int)resp.StatusCode);
                return;
            }
            var json = await resp.Content.ReadAsStringAsync();
            var list = JsonSerializer.Deserialize<List<VpsReservation>>(json, CaseInsensitive);
            // A JSON null stops here and leaves the cache as it was, while an empty array clears
            // it.
            if (list == null) return;
            // The remote sends only dish name and quantity per item, so cached prices are set to
            // 0; a null remark becomes "".
            var mapped = list.ConvertAll(v => new CachedReservation
            {
                Id = v.Id,
                TableId = v.TableId,
                TableName = v.TableName,
                CustomerName = v.CustomerName,
                Phone = v.Phone,
                ReservationDate = v.ReservationDate,
                ReservationTime = v.ReservationTime,
                PartySize = v.PartySize,
                Status = v.Status,
                StatusText = v.StatusText,
                Remark = v.Remark ?? "",
                Source = v.Source,
                CreatedAt = v.CreatedAt,
                Items = v.Items.ConvertAll(i => new CachedItem { DishName = i.DishName, Quantity = i.Quantity, UnitPrice = 0, Subtotal = 0 })
            });
            // The cache is swapped before the database upsert, so GetReservations sees new data
            // even if the upsert throws; in that case the error is logged and the debug line is
            // skipped.
            lock (_lock) { _cache.Clear(); _cache.AddRange(mapped); }
            // The gate is held for the whole upsert and released in finally, even on failure.
            await _upsertGate.WaitAsync();
            try { await UpsertLocalAsync(list); }
            finally { _upsertGate.Release(); }
            _logger.LogDebug("拉取云端预订 {Count} 条", mapped.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "拉取云端预订异常");
        }
    }

    private async Task UpsertLocalAsync(List<VpsReservation> list)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        foreach (var v in list)
        {
            // Rows are matched by VpsId, with one query per remote reservation.
            var local = await db.Reservations.FirstOrDefaultAsync(r => r.VpsId == v.Id);
            if (local == null)
            {
                // Rows pulled from the remote are marked "cloud", and their int status is cast
                // directly to ReservationStatus.
                local = new Reservation
                {
                    VpsId = v.Id,
                    Source = "cloud",
                    TableId = v.TableId,
                    CustomerName = v.CustomerName,
                    Phone = v.Phone,
                    PartySize = v.PartySize,
                    ReservationDate = v.ReservationDate,
                    ReservationTime = v.ReservationTime,
                    Remark = v.Remark,
                    CreatedAt = v.CreatedAt,
                    Status = (ReservationStatus)v.Status,
                    Items = new()
                };
                // Prices come from an exact dish-name match; for example, 2 × a dish priced 18
                // gives a subtotal of 36, while an unmatched name gives DishId 0 and a subtotal of
                // 0.
                foreach (var it in v.Items)
                {
                    // match dish by name, fall back to price 0
                    var dish = await db.Dishes.FirstOrDefaultAsync(d => d.Name == it.DishName);
                    var unitPrice = dish?.Price ?? 0;
                    local.Items.Add(new ReservationItem
                    {
                        DishId = dish?.Id ?? 0,
                        DishName = it.DishName,
                        UnitPrice = unitPrice,
                        Quantity = it.Quantity,
                        Subtotal = unitPrice * it.Quantity
                    });
                }
                // The total is the sum of subtotals, so it is 0 when no item name matched.
                local.TotalAmount = local.Items.Sum(i => i.Subtotal);
                db.Reservations.Add(local);
            }
            else
            {
                // keep local status once the guest has arrived; otherwise take the status from VPS
                if (local.Status < ReservationStatus.Arrived) local.Status = (ReservationStatus)v.Status;
            }
        }
        // All inserts and status changes from one pull are saved in a single call.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The response status is not checked here; callers test IsSuccessStatusCode, and network
    /// errors propagate to their catch blocks.
    /// </summary>
    private async Task<HttpResponseMessage> PostVps(string path, object body)
    {
        var json = JsonSerializer.Serialize(body, Camel);
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        req.Headers.Add("X-Store-Key", _storeKey);
        return await Client.SendAsync(req);
    }

    /// <summary>
    /// Shape of one element of the GET reservations response.
    /// </summary>
    private class VpsReservation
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
        public string StatusText { get; set; } = "";
        public string? Remark { get; set; }
        public string Source { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public List<VpsItem> Items { get; set; } = new();
    }

    private class VpsItem
    {
        public string DishName { get; set; } = "";
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Maps status codes 0 to 3 to display text and anything else to a fallback label;
    /// PushStatusAsync uses it to refresh cached text.
    /// </summary>
    public static string StatusText(int s) => s switch
    {
        0 => "待确认",
        1 => "已确认",
        2 => "已到店",
        3 => "已取消",
        _ => "未知"
    };
}

/// <summary>
/// Read-only view returned by GetReservations; Status and StatusText are changed in place by
/// PushStatusAsync.
/// </summary>
public class CachedReservation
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
    public string StatusText { get; set; } = "";
    public string Remark { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public List<CachedItem> Items { get; set; } = new();
}

/// <summary>
/// Filled by PullAsync with UnitPrice and Subtotal always 0.
/// </summary>
public class CachedItem
{
    public string DishName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Subtotal { get; set; }
}
