/*
 * Exposes reservation sync actions by calling the injected ReservationSyncService from every
 * action and turning its results into JSON or PNG responses. Reads report an unconfigured or unset
 * state as a normal 200 with available=false. Writes map a false result from the service to 502.
 * The QR images render whatever URL the service builds, either generic or for one table.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RestaurantOrderClient.Services;

namespace RestaurantOrderServer.Controllers;

/// <summary>
/// 预约同步接口 —— 供 Android 管理端调用：
/// 拉取预约单列表 / 回传到店與否 / 同步菜单到云点单页 / 生成二维码
/// </summary>
[ApiController]
[Route("api/sync")]
public class ReservationSyncController : ControllerBase
{
    private readonly ReservationSyncService _svc;

    public ReservationSyncController(ReservationSyncService svc) => _svc = svc;

    // GET api/sync/reservations —— 拉取最近的预约单
    [HttpGet("reservations")]
    public IActionResult GetReservations()
    {
        // When the service is not configured the call still succeeds, with available=false and an
        // empty array, so the client can tell missing setup apart from a failure.
        if (!_svc.IsConfigured) return Ok(new { available = false, data = Array.Empty<object>() });
        return Ok(new { available = true, data = _svc.GetReservations() });
    }

    // POST api/sync/reservations/{id}/status —— body: { "status": 0|1|2 }，0=未确认 1=已到店 2=爽约
    [HttpPost("reservations/{id:int}/status")]
    public async Task<IActionResult> SetStatus(int id, [FromBody] StatusBody? body)
    {
        // A missing body and a body without status both give 400; Status is nullable so an omitted
        // field is not read as 0.
        if (body?.Status == null) return BadRequest(new { error = "请指定状态" });
        var ok = await _svc.PushStatusAsync(id, body.Status.Value);
        // A false result from the push is reported as 502, marking the upstream cloud call as
        // failed rather than the input as bad.
        if (!ok) return StatusCode(502, new { error = "回传云端失败，请检查 VPS 连接或 StoreKey 配置" });
        return Ok(new { success = true });
    }

    // POST api/sync/push-menu —— 立即把桌号与菜单同步到 VPS 云点单页
    [HttpPost("push-menu")]
    public async Task<IActionResult> PushMenu()
    {
        var ok = await _svc.PushMenuAsync();
        if (!ok) return StatusCode(502, new { error = "同步菜单到云端失败，请检查 VPS 连接" });
        return Ok(new { success = true });
    }

    // GET api/sync/qr-url —— 获取通用云点单链接（不含桌号）
    [HttpGet("qr-url")]
    public IActionResult QrUrl()
    {
        var url = _svc.BuildQrUrl();
        if (string.IsNullOrEmpty(url)) return Ok(new { available = false, url = "" });
        return Ok(new { available = true, url });
    }

    // GET api/sync/qr —— 返回通用点餐二维码 PNG
    [HttpGet("qr")]
    public IActionResult QrAll()
    {
        var url = _svc.BuildQrUrl();
        if (string.IsNullOrEmpty(url)) return BadRequest(new { error = "VPS 地址未配置（appsettings Vps:BaseUrl）" });
        var png = QrHelper.RenderPng(url, 12);
        return File(png, "image/png");
    }

    // GET api/sync/qr/{tableId} —— 返回某桌点餐二维码 PNG
    [HttpGet("qr/{tableId:int}")]
    public IActionResult Qr(int tableId)
    {
        var url = _svc.BuildQrUrl(tableId);
        if (string.IsNullOrEmpty(url)) return BadRequest(new { error = "VPS 地址未配置（appsettings Vps:BaseUrl）" });
        var png = QrHelper.RenderPng(url, 12);
        return File(png, "image/png");
    }
}

public class StatusBody
{
    public int? Status { get; set; }
}
