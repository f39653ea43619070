/*
 * Serves the restaurant's order API. It can list and fetch order summaries, place orders, move an
 * order through its statuses, void dishes and print receipts. Each write path loads an order with
 * its items, changes the tracked entities, saves them, then sends "ReceiveOrderUpdate" to every
 * SignalR client with the order's id, table, status, total and creation time. Placing an order
 * either appends to the table's newest unfinished order or opens a new one and marks the table
 * Occupied. The table goes back to Free only when no other unfinished order remains on it.
 * Auto-printing runs after the save and after the broadcast, and its failures are swallowed, so
 * printing never fails the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.DTOs;
using RestaurantOrderServer.Hubs;
using RestaurantOrderServer.Models;
using RestaurantOrderServer.Services;

namespace RestaurantOrderServer.Controllers
{
    /// <summary>
    /// With [ApiController], invalid request bodies are normally rejected with 400 before an action
    /// runs, and the route resolves to api/orders.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class OrdersController : ControllerBase
    {
        /// <summary>
        /// Entity changes made in the actions below reach the database only through
        /// SaveChangesAsync on this context.
        /// </summary>
        private readonly AppDbContext _db;
        private readonly IHubContext<OrderHub> _hub;
        private readonly IInventoryService _inventory;
        private readonly PrinterService _printer;
        /// <summary>
        /// Read at print time for the Printer:AutoPrintOnOrder and Printer:AutoPrintOnCheckout
        /// switches.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger<OrdersController> _logger;

        public OrdersController(AppDbContext db, IHubContext<OrderHub> hub,
            IInventoryService inventory, PrinterService printer, IConfiguration config, ILogger<OrdersController> logger)
        {
            _db = db;
            _hub = hub;
            _inventory = inventory;
            _printer = printer;
            _config = config;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> GetOrders([FromQuery] OrderStatus? status)
        {
            var q = _db.Orders.AsQueryable();
            // With no status in the query string every order is returned; otherwise only orders in
            // that status.
            if (status.HasValue) q = q.Where(o => o.Status == status.Value);
            // The projection runs in the query itself, so items come back without an Include;
            // results are newest first and the status is sent as its int value.
            var list = await q.OrderByDescending(o => o.CreatedAt).Select(o => new OrderSummaryDto
            {
                Id = o.Id,
                TableNumber = o.TableNumber,
                Status = (int)o.Status,
                TotalAmount = o.TotalAmount,
                CreatedAt = o.CreatedAt,
                CompletedAt = o.CompletedAt,
                Items = o.Items.Select(i => new OrderItemSummaryDto
                {
                    Id = i.Id,
                    DishId = i.DishId,
                    DishName = i.DishName,
                    UnitPrice = i.UnitPrice,
                    Quantity = i.Quantity,
                    ReturnedQty = i.ReturnedQty,
                    Subtotal = i.Subtotal
                }).ToList()
            }).ToListAsync();
            return Ok(list);
        }

        [HttpGet("{id:int}")]
        public async Task<IActionResult> GetOrder(int id)
        {
            // FirstOrDefaultAsync yields null when no order has this id, which becomes a 404 with
            // a message.
            var order = await _db.Orders.Include(o => o.Items).Where(o => o.Id == id).Select(o => new OrderSummaryDto
            {
                Id = o.Id,
                TableNumber = o.TableNumber,
                Status = (int)o.Status,
                TotalAmount = o.TotalAmount,
                CreatedAt = o.CreatedAt,
                CompletedAt = o.CompletedAt,
                Items = o.Items.Select(i => new OrderItemSummaryDto
                {
                    Id = i.Id,
                    DishId = i.DishId,
                    DishName = i.DishName,
                    UnitPrice = i.UnitPrice,
                    Quantity = i.Quantity,
                    ReturnedQty = i.ReturnedQty,
                    Subtotal = i.Subtotal
                }).ToList()
            }).FirstOrDefaultAsync();
            if (order == null) return NotFound(new { message = "订单不存在" });
            return Ok(order);
        }

        [HttpPost]
        public async Task<IActionResult> CreateOrder([FromBody] CreateOrderDto dto)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // FindAsync looks up the table by primary key, checking entities already tracked by
            // the context before querying.
            var table = await _db.Tables.FindAsync(dto.TableId);
            if (table == null) return BadRequest(new { message = "餐台不存在" });

            // 查找桌台已有的未结账、未出餐完成的订单（压桌追加场景）；已完成的订单已释放餐台，新客另开单
            var existingOrder = await _db.Orders
                .Include(o => o.Items)
                .Where(o => o.TableId == table.Id && o.Status != OrderStatus.Paid && o.Status != OrderStatus.Completed)
                .OrderByDescending(o => o.CreatedAt)
                .FirstOrDefaultAsync();

            // When an unfinished order exists, the new dishes join it and the response is 200
            // instead of 201; if several are unfinished, the newest one is used.
            var isAppend = existingOrder != null;
            var newItems = new List<OrderItem>();

            if (isAppend)
            {
                // 追加到已有订单
                var order = existingOrder!;
                // A missing dish ends the request before SaveChangesAsync, so no order or item
                // changes from this request are saved.
                foreach (var item in dto.OrderItems)
                {
                    var dish = await _db.Dishes.FindAsync(item.DishId);
                    if (dish == null) return BadRequest(new { message = $"菜品不存在: {item.DishId}" });
                    // Stock is reserved for each dish as its line is built, before anything is
                    // saved.
                    await _inventory.ReserveAsync(dish.Id, item.Quantity);
                    var unitPrice = dish.Price;            // 点单时冻结的价格（取菜品当前售价）
                    // Subtotal is the gross amount for the ordered quantity, e.g. 12.50 × 3 =
                    // 37.50, and is not reduced by later voids.
                    var subtotal = unitPrice * item.Quantity;
                    var orderItem = new OrderItem
                    {
                        DishId = dish.Id,
                        DishName = dish.Name,
                        UnitPrice = unitPrice,
                        Quantity = item.Quantity,
                        Subtotal = subtotal
                    };
                    // Adding to the tracked order's collection is enough for EF to insert the item
                    // on save.
                    order.Items.Add(orderItem);
                    // newItems holds only this request's lines, for the append receipt and the
                    // logged count. The total is then recomputed over all lines minus returns,
                    // e.g. an existing 2 × 10 with 1 returned plus a new 3 × 5 gives 10 + 15 = 25.
                    newItems.Add(orderItem);
                }
                // 重新计算总金额
                order.TotalAmount = order.Items.Sum(i => (i.Quantity - i.ReturnedQty) * i.UnitPrice);
            }
            else
            {
                // 创建新订单
                var order = new Order
                {
                    TableId = table.Id,
                    TableNumber = table.Name,
                    Remark = dto.Remark,
                    Status = OrderStatus.Cooking,
                    CreatedAt = DateTime.Now
                };

                foreach (var item in dto.OrderItems)
                {
                    var dish = await _db.Dishes.FindAsync(item.DishId);
                    if (dish == null) return BadRequest(new { message = $"菜品不存在: {item.DishId}" });
                    await _inventory.ReserveAsync(dish.Id, item.Quantity);
                    var unitPrice = dish.Price;            // 点单时冻结的价格（取菜品当前售价）
                    var subtotal = unitPrice * item.Quantity;
                    var orderItem = new OrderItem
                    {
                        DishId = dish.Id,
                        DishName = dish.Name,
                        UnitPrice = unitPrice,
                        Quantity = item.Quantity,
                        Subtotal = subtotal
                    };
                    order.Items.Add(orderItem);
                    newItems.Add(orderItem);
                }
                // A fresh order has no returns yet, so summing subtotals equals kept quantity ×
                // unit price.
                order.TotalAmount = order.Items.Sum(i => i.Subtotal);

                _db.Orders.Add(order);
                table.Status = TableStatus.Occupied;
                _db.Tables.Update(table);
                // Reusing existingOrder lets the code after the branch treat both cases the same
                // way.
                existingOrder = order;
            }

            // Saving commits the order, its items and the table status together, and gives a new
            // order its generated Id, which the broadcast and the Location header need.
            await _db.SaveChangesAsync();
            var orderToCheck = existingOrder!;

            await _hub.Clients.All.SendAsync("ReceiveOrderUpdate", new
            {
                id = orderToCheck.Id,
                tableNumber = orderToCheck.TableNumber,
                status = (int)orderToCheck.Status,
                totalAmount = orderToCheck.TotalAmount,
                createdAt = orderToCheck.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss")
            });

            _logger.LogInformation("下单 桌台={Table} 订单={OrderId} 追加={IsAppend} 菜品数={Count} 合计={Total}", orderToCheck.TableNumber, orderToCheck.Id, isAppend, newItems.Count, orderToCheck.TotalAmount);
            // Printing is synchronous but cannot fail the request; the response is built
            // afterwards either way.
            TryAutoPrintOnOrder(orderToCheck, newItems, isAppend);

            var response = new OrderResponseDto
            {
                Id = orderToCheck.Id,
                CreateTime = orderToCheck.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
                TotalAmount = orderToCheck.TotalAmount,
                Status = (int)orderToCheck.Status
            };
            // A new order returns 201 with Location /api/orders/{id}; an append returns 200 with
            // the same body.
            return isAppend ? Ok(response) : Created($"/api/orders/{existingOrder!.Id}", response);
        }

        // 按配置自动打印：下单/压桌追加单桌后触发（含后厨）。失败静默，不影响下单
        private void TryAutoPrintOnOrder(Order order, List<OrderItem> newItems, bool isAppend)
        {
            try
            {
                // A missing key counts as "true"; any other value after trimming, such as "False "
                // → "false" still enabled, but "0" or "no", turns auto-printing off.
                var enabled = (_config["Printer:AutoPrintOnOrder"] ?? "true").Trim();
                if (!enabled.Equals("true", StringComparison.OrdinalIgnoreCase)) return;
                // An append prints only this request's new lines, in three copies; the third
                // argument is true only for the kitchen copy.
                if (isAppend)
                {
                    var appendDto = ReceiptMapper.ToReceiptDto(order, newItems);
                    _printer.PrintReceipt(appendDto, "【压桌单·追加】", false, false);
                    _printer.PrintReceipt(appendDto, "【前台留存·追加】", false, false);
                    _printer.PrintReceipt(appendDto, "【后厨追加单】", true, false);
                }
                else
                {
                    // Passing null instead of an item list gives a receipt for the whole order.
                    var dto = ReceiptMapper.ToReceiptDto(order, null);
                    _printer.PrintReceipt(dto, "【压桌单】", false, false);
                    _printer.PrintReceipt(dto, "【前台留存】", false, false);
                    _printer.PrintReceipt(dto, "【后厨单】", true, false);
                }
            }
            catch { }
        }

        [HttpPut("{id:int}/status")]
        public async Task<IActionResult> UpdateStatus(int id, [FromBody] UpdateOrderStatusDto dto)
        {
            // Items are loaded so the checkout receipt can list them.
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == id);
            if (order == null) return NotFound();

            var from = order.Status;
            // Only Cooking → Completed and Completed → Paid pass; anything else, including the
            // same status again, returns 400 with the current status.
            if (!CanTransition(from, dto.Status!.Value))
                return BadRequest(new { message = $"不允许的状态流转: {(int)from} -> {(int)dto.Status}", orderStatus = (int)from });

            order.Status = dto.Status.Value;
            // CompletedAt is written on both steps, so an order completed at 12:00 and paid at
            // 12:30 ends with 12:30.
            if (dto.Status == OrderStatus.Completed || dto.Status == OrderStatus.Paid)
                order.CompletedAt = DateTime.Now;

            if (dto.Status == OrderStatus.Completed || dto.Status == OrderStatus.Paid)
            {
                var table = await _db.Tables.FindAsync(order.TableId);
                // 餐台上还有新客进行中的订单时不释放
                var inUse = await _db.Orders.AnyAsync(o => o.TableId == order.TableId && o.Id != order.Id
                    && o.Status != OrderStatus.Completed && o.Status != OrderStatus.Paid);
                // A table that no longer exists is skipped, and the status change still saves.
                if (table != null && !inUse) { table.Status = TableStatus.Free; _db.Tables.Update(table); }
            }

            await _db.SaveChangesAsync();
            _logger.LogWarning("订单状态变更 订单={OrderId} 桌台={Table} -> {ToStatus}", order.Id, order.TableNumber, (int)dto.Status.Value);

            await _hub.Clients.All.SendAsync("ReceiveOrderUpdate", new
            {
                id = order.Id,
                tableNumber = order.TableNumber,
                status = (int)order.Status,
                totalAmount = order.TotalAmount,
                createdAt = order.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss")
            });
            // The checkout receipt prints only on the Paid step, after the save and the broadcast.
            if (order.Status == OrderStatus.Paid) TryAutoPrintOnCheckout(order);

            var response = new OrderResponseDto
            {
                Id = order.Id,
                CreateTime = order.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
                TotalAmount = order.TotalAmount,
                Status = (int)order.Status
            };
            return Ok(response);
        }

        // 按配置自动打印结账单：确认收款（清台）后触发。失败静默，不影响结账
        private void TryAutoPrintOnCheckout(Order order)
        {
            try
            {
                var enabled = (_config["Printer:AutoPrintOnCheckout"] ?? "true").Trim();
                if (!enabled.Equals("true", StringComparison.OrdinalIgnoreCase)) return;
                // The checkout receipt always covers the full order, including lines that were
                // partly returned.
                _printer.PrintReceipt(ReceiptMapper.ToReceiptDto(order, null), "【结账单】", false, false);
            }
            catch { }
        }

        [HttpGet("{id:int}/receipt")]
        public async Task<IActionResult> GetReceipt(int id)
        {
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == id);
            if (order == null) return NotFound(new { message = "订单不存在" });
            // Builds the full receipt data without printing it.
            var dto = ReceiptMapper.ToReceiptDto(order, null);
            return Ok(dto);
        }

        [HttpPost("{id:int}/print")]
        public async Task<IActionResult> PrintReceipt(int id)
        {
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == id);
            if (order == null) return NotFound(new { message = "订单不存在" });

            // Unlike auto-printing, a manual reprint reports failure: the printer's message is
            // returned with status 500. The fourth argument is true only on this path.
            var dto = ReceiptMapper.ToReceiptDto(order, null);
            (bool success, string message) = _printer.PrintReceipt(dto, "（补打）", false, true);

            if (!success)
            {
                _logger.LogError("打印小票失败 订单={OrderId} 桌台={Table} 原因={Reason}", id, order.TableNumber, message);
                return StatusCode(500, new { message });
            }

            _logger.LogInformation("打印小票 订单={OrderId} 桌台={Table} 结果={Msg}", id, order.TableNumber, message);
            return Ok(new { message });
        }

        [HttpPost("{id:int}/void")]
        public async Task<IActionResult> VoidOrder(int id, [FromBody] VoidOrderDto dto)
        {
            // A null body or an empty item list is rejected before the order is loaded.
            if (dto?.Items == null || !dto.Items.Any())
                return BadRequest(new { message = "未指定要退的菜品" });
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == id);
            if (order == null) return NotFound(new { message = "订单不存在" });
            // Paid orders get their own message; any other status outside Cooking and Completed
            // gets the general one.
            if (order.Status != OrderStatus.Cooking && order.Status != OrderStatus.Completed)
                return BadRequest(new { message = order.Status == OrderStatus.Paid ? "该订单已清台结账，无法退菜" : "仅「已接单/已完成」状态下可退菜", orderStatus = (int)order.Status });

            // The returned amount is used only for the log; the saved total is recomputed below.
            decimal returnedAmount = 0;
            foreach (var vi in dto.Items)
            {
                // Non-positive quantities are skipped rather than rejected.
                if (vi.Quantity <= 0) continue;
                var it = order.Items.FirstOrDefault(x => x.Id == vi.OrderItemId);
                // Ids that don't belong to this order are ignored silently.
                if (it == null) continue;
                // Ordered 3 with 1 already returned gives a limit of 2, so a request for 3 returns
                // 400 and nothing is saved.
                var maxReturn = it.Quantity - it.ReturnedQty;
                if (vi.Quantity > maxReturn)
                    return BadRequest(new { message = $"菜品「{it.DishName}」最多可退 {maxReturn} 份，不能退 {vi.Quantity} 份", dishName = it.DishName });
                // ReturnedQty changes before the next entry is checked, so two entries of 2
                // against an item of 3 leave a limit of 1 for the second entry, which then fails.
                it.ReturnedQty += vi.Quantity;
                returnedAmount += it.UnitPrice * vi.Quantity;
                // Each returned portion is released back to stock for that dish; the order's
                // status does not change.
                await _inventory.ReleaseAsync(it.DishId, vi.Quantity);
            }

            // 重算订单总额：保留份数 × 冻结的单价
            order.TotalAmount = order.Items.Sum(i => (i.Quantity - i.ReturnedQty) * i.UnitPrice);

            await _db.SaveChangesAsync();
            _logger.LogWarning("退菜 订单={OrderId} 桌台={Table} 冲减金额={Amount} 剩余合计={Total}", id, order.TableNumber, returnedAmount, order.TotalAmount);

            await _hub.Clients.All.SendAsync("ReceiveOrderUpdate", new
            {
                id = order.Id,
                tableNumber = order.TableNumber,
                status = (int)order.Status,
                totalAmount = order.TotalAmount,
                createdAt = order.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss")
            });

            var response = new OrderResponseDto
            {
                Id = order.Id,
                CreateTime = order.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
                TotalAmount = order.TotalAmount,
                Status = (int)order.Status
            };
            return Ok(response);
        }

        /// <summary>
        /// Status rules: Cooking may only become Completed, Completed may only become Paid, and
        /// Paid or any other status allows no move.
        /// </summary>
        private static bool CanTransition(OrderStatus from, OrderStatus to)
        {
            return from switch
            {
                OrderStatus.Cooking => to == OrderStatus.Completed,
                OrderStatus.Completed => to == OrderStatus.Paid,                       // 已出餐可确认收款
                _ => false
            };
        }
    }
}
