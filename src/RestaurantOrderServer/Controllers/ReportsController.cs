/*
 * Builds today's report from orders that are paid and whose CompletedAt falls within the current
 * local day. It returns the order count, the sum of their totals and a per-dish ranking, and with
 * no such orders the count and total are zero and the ranking is empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.Models;

namespace RestaurantOrderServer.Controllers;

/// <summary>日报表接口 —— 控制面板的「日报表」窗口调用</summary>
[ApiController]
[Route("api/reports")]
public class ReportsController : ControllerBase
{
    private readonly AppDbContext _db;

    public ReportsController(AppDbContext db) => _db = db;

    // GET api/reports/daily —— 今日已收款订单的营收、单数与菜品销量排行（扣除退菜）
    [HttpGet("daily")]
    public async Task<IActionResult> GetDaily()
    {
        var today = DateTime.Today;
        // Items must be loaded here because the ranking is computed in memory from the loaded
        // orders.
        var orders = await _db.Orders.Include(o => o.Items)
            .Where(o => o.Status == OrderStatus.Paid && o.CompletedAt >= today && o.CompletedAt < today.AddDays(1))
            .ToListAsync();
        // Lines are grouped by DishName rather than DishId, so lines sharing a name merge; a line
        // with Quantity 3, ReturnedQty 1 and UnitPrice 38 adds 2 portions and 76 revenue, and
        // dishes are sorted by net quantity, highest first.
        var ranking = orders.SelectMany(o => o.Items)
            .GroupBy(i => i.DishName)
            .Select(g => new
            {
                dishName = g.Key,
                quantity = g.Sum(i => i.Quantity - i.ReturnedQty),
                revenue = g.Sum(i => (i.Quantity - i.ReturnedQty) * i.UnitPrice)
            })
            .OrderByDescending(d => d.quantity)
            .ToList();
        // totalRevenue sums the orders' TotalAmount, not the ranking's net revenue, so the two
        // figures can differ.
        return Ok(new
        {
            date = today.ToString("yyyy-MM-dd"),
            totalRevenue = orders.Sum(o => o.TotalAmount),
            orderCount = orders.Count,
            dishRanking = ranking
        });
    }
}
