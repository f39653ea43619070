/*
 * Serves the reservation API over a local EF Core database: the bookable menu, free tables for a
 * time slot, creating priced reservations, and listing, showing, updating, deleting and converting
 * them into kitchen orders. Every booking holds its table for a fixed slot, and two bookings clash
 * when their slot intervals intersect; availability and creation both apply this test to same-day,
 * non-cancelled reservations. Status changes, deletion and conversion also adjust the linked
 * table's status, checking whether another Confirmed reservation still holds that table. After
 * saving, status changes on reservations with Source "cloud" and a VpsId are passed to
 * ReservationSyncService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RestaurantOrderClient.Services;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.DTOs;
using RestaurantOrderServer.Models;

namespace RestaurantOrderServer.Controllers
{
    /// <summary>预订下单：菜单 + 可用性 + 创建（保存到本地数据库）</summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ReservationsController : ControllerBase
    {
        /// <summary>
        /// The context that every action queries; each write action commits its changes with a
        /// single SaveChangesAsync.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Used only to push the new status of cloud-sourced reservations, after UpdateStatus and
        /// ConvertToOrder have saved locally.
        /// </summary>
        private readonly ReservationSyncService _sync;

        /// <summary>
        /// Length of every booking slot. A booking at 18:00 holds the table until 20:00, so a
        /// request for 19:30 clashes with it but one for 20:00 does not.
        /// </summary>
        private const int SlotMinutes = 120;

        public ReservationsController(AppDbContext db, ReservationSyncService sync)
        {
            _db = db;
            _sync = sync;
        }

        /// <summary>可预订菜单：按分类分组的在售菜品</summary>
        [HttpGet("menu")]
        public async Task<IActionResult> GetMenu()
        {
            // Categories are returned in SortOrder even when they have no available dishes. Dishes
            // are limited to IsAvailable, ordered by Id, and linked to their category only through
            // CategoryId.
            var categories = await _db.Categories.OrderBy(c => c.SortOrder).Select(c => new { c.Id, c.Name, c.SortOrder }).ToListAsync();
            var dishes = await _db.Dishes.Where(d => d.IsAvailable).OrderBy(d => d.Id)
                .Select(d => new { d.Id, d.Name, d.CategoryId, d.Price, d.Description, d.ImageUrl, d.Unit }).ToListAsync();
            return Ok(new { categories, dishes });
        }

        /// <summary>按时段查可用餐台：排除活跃中的同时段预约 + Occupied 餐台</summary>
        [HttpGet("availability")]
        public async Task<IActionResult> GetAvailability([FromQuery] string date, [FromQuery] string time)
        {
            // Date and time are joined with a space and parsed as one value; if parsing fails, a
            // 400 is returned before any query runs.
            if (!DateTime.TryParse($"{date} {time}", out var start))
                return BadRequest(new { message = "日期或时间格式不正确（应为 date=yyyy-MM-dd&time=HH:mm）" });

            // The slot end is exclusive in the overlap test below, so back-to-back slots do not
            // clash.
            var end = start.AddMinutes(SlotMinutes);

            // 当天所有非取消预约
            var activeSameDay = await _db.Reservations
                .Where(r => r.ReservationDate == date && r.Status != ReservationStatus.Cancelled)
                .Select(r => new { r.TableId, r.ReservationTime })
                .ToListAsync();

            // Occupied tables are dropped whatever the requested time; Free and Reserved tables
            // stay candidates and are filtered only by overlapping bookings.
            var tables = await _db.Tables.Where(t => t.Status != TableStatus.Occupied)
                .OrderBy(t => t.Id)
                .Select(t => new { t.Id, t.Name, t.Seats, t.Status })
                .ToListAsync();

            // Parses another booking's stored time on the requested date and tests interval
            // intersection. For a request of 18:00–20:00 against a stored 19:00 (19:00–21:00),
            // 18:00 < 21:00 and 19:00 < 20:00, so they overlap; a stored 20:00 fails the second
            // test. A stored time that cannot be parsed counts as no overlap.
            bool IsOverlap(string otherTime)
            {
                if (!DateTime.TryParse($"{date} {otherTime}", out var os)) return false;
                var oe = os.AddMinutes(SlotMinutes);
                return start < oe && os < end;
            }

            // A table is available only if none of that day's active reservations for it overlaps
            // the requested slot.
            var available = tables.Where(t => !activeSameDay.Any(r =>
                r.TableId == t.Id && IsOverlap(r.ReservationTime))).ToList();

            // Echoes the query and slot length, and sends table status as its integer value.
            return Ok(new
            {
                date,
                time,
                slotMinutes = SlotMinutes,
                availableTables = available.Select(t => new { t.Id, t.Name, t.Seats, Status = (int)t.Status }).ToList(),
                availableCount = available.Count
            });
        }

        /// <summary>创建预订（保存到本地数据库）</summary>
        [HttpPost]
        public async Task<IActionResult> CreateReservation([FromBody] CreateReservationDto dto)
        {
            // Rejects the body when DTO validation fails, before any database access.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // A missing table gives 400. An Occupied table gives 409 even when the requested time
            // is later, since the check uses the table's current status.
            var table = await _db.Tables.FindAsync(dto.TableId);
            if (table == null) return BadRequest(new { message = "餐台不存在" });
            if (table.Status == TableStatus.Occupied)
                return Conflict(new { message = $"餐台 {table.Name} 正在使用中，暂不可预订" });

            // Uses the same date-plus-time parsing as GetAvailability, so both endpoints agree on
            // which slots exist.
            if (!DateTime.TryParse($"{dto.ReservationDate} {dto.ReservationTime}", out var start))
                return BadRequest(new { message = "预订日期或时间格式不正确" });
            var end = start.AddMinutes(SlotMinutes);

            // 冲突校验（尽力而为，非强一致）：同桌同日、未取消、时段区间相交
            var otherTimes = await _db.Reservations
                .Where(r => r.TableId == dto.TableId && r.ReservationDate == dto.ReservationDate
                            && r.Status != ReservationStatus.Cancelled)
                .Select(r => r.ReservationTime)
                .ToListAsync();

            // Applies the same interval rule as GetAvailability, restricted by the query to this
            // table and date; stored times that cannot be parsed never count as a conflict.
            var conflict = otherTimes.Any(otherTime =>
            {
                if (!DateTime.TryParse($"{dto.ReservationDate} {otherTime}", out var os)) return false;
                var oe = os.AddMinutes(SlotMinutes);
                return start < oe && os < end;
            });

            if (conflict)
                return Conflict(new { message = $"餐台 {table.Name} 在 {dto.ReservationDate} {dto.ReservationTime} 已被预订，请另选时段或餐台" });

            // New reservations always start as Pending with Source "local". The table's status is
            // not touched here; it only changes when the booking is later Confirmed or Arrived.
            var reservation = new Reservation
            {
                CustomerName = dto.CustomerName,
                Phone = dto.Phone,
                PartySize = dto.PartySize,
                ReservationDate = dto.ReservationDate,
                ReservationTime = dto.ReservationTime,
                TableId = dto.TableId,
                Remark = dto.Remark,
                Source = "local",
                Status = ReservationStatus.Pending,
                CreatedAt = DateTime.Now
            };

            // Prices come from the current dish records, not from the request: 38.00 × 3 gives a
            // subtotal of 114.00. An unknown DishId returns 400 before Add and SaveChangesAsync
            // run, so nothing is stored.
            decimal total = 0;
            foreach (var it in dto.Items)
            {
                var dish = await _db.Dishes.FindAsync(it.DishId);
                if (dish == null) return BadRequest(new { message = $"菜品不存在: {it.DishId}" });

                var unitPrice = dish.Price;
                var subtotal = unitPrice * it.Quantity;
                total += subtotal;
                reservation.Items.Add(new ReservationItem
                {
                    DishId = dish.Id,
                    DishName = dish.Name,
                    UnitPrice = unitPrice,
                    Quantity = it.Quantity,
                    Subtotal = subtotal
                });
            }
            // The total is the sum of the line subtotals, so an empty item list gives 0.
            reservation.TotalAmount = total;

            _db.Reservations.Add(reservation);
            // The Id is assigned by this save, so the Location URL and the response are built only
            // after it.
            await _db.SaveChangesAsync();

            return Created($"/api/reservations/{reservation.Id}", ToResponse(reservation, table.Name));
        }

        /// <summary>生成可分享/扫码预订链接</summary>
        [HttpGet("qr/{tableId:int}")]
        public async Task<IActionResult> GetQrLink(int tableId)
        {
            // The link uses the scheme and host of the incoming request, so it points at whatever
            // address the caller used.
            var table = await _db.Tables.FindAsync(tableId);
            if (table == null) return NotFound(new { message = "餐台不存在" });

            // 指向预订页
            var url = $"{Request.Scheme}://{Request.Host}/reserve.html?tableId={tableId}";
            return Ok(new
            {
                tableId,
                tableName = table.Name,
                qrUrl = url,
                hint = "用此链接生成二维码；顾客扫码后打开 /reserve 页完成预订（页面后续开发）。"
            });
        }

        /// <summary>按日期聚合某月预约数量（稀疏，有预约的日期才有条目）</summary>
        [HttpGet("by-month")]
        public async Task<IActionResult> GetByMonth([FromQuery] int year, [FromQuery] int month)
        {
            // Years outside 2000–2100 or months outside 1–12 are rejected before querying.
            if (year < 2000 || year > 2100 || month < 1 || month > 12)
                return BadRequest(new { message = "year/month 参数不正确" });

            // D4 and D2 zero-pad the values, so month 3 becomes "03". The StartsWith match
            // therefore works only for dates stored in the yyyy-MM-dd form that the other
            // endpoints parse.
            var prefix = $"{year:D4}-{month:D2}";
            var list = await _db.Reservations
                .Where(r => r.ReservationDate.StartsWith(prefix))
                .Select(r => new { r.ReservationDate, r.Status, TableName = r.Table != null ? r.Table.Name : "" })
                .ToListAsync();

            // Grouped in memory per date. total counts every booking, active excludes Cancelled,
            // and sampleTables holds at most three distinct non-empty table names from active
            // bookings. Dates with no bookings produce no entry.
            var days = list.GroupBy(r => r.ReservationDate)
                .Select(g => new
                {
                    date = g.Key,
                    total = g.Count(),
                    active = g.Count(r => r.Status != ReservationStatus.Cancelled),
                    sampleTables = g.Where(r => r.Status != ReservationStatus.Cancelled).Select(r => r.TableName).Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(3).ToList()
                })
                .Where(d => d.total > 0)
                .OrderBy(d => d.date)
                .ToList();

            return Ok(new { year, month, days });
        }

        /// <summary>预订列表（按日期、可选按状态）</summary>
        [HttpGet]
        public async Task<IActionResult> GetReservations([FromQuery] string? date, [FromQuery] int? status)
        {
            // Both filters are optional. date must match the stored string exactly, and status is
            // compared as its integer value.
            var query = _db.Reservations.AsQueryable();
            if (!string.IsNullOrEmpty(date)) query = query.Where(r => r.ReservationDate == date);
            if (status.HasValue) query = query.Where(r => (int)r.Status == status.Value);

            // Sorting compares date and time as strings, which follows chronological order only
            // for zero-padded values such as 09:30.
            var list = await query.OrderBy(r => r.ReservationDate).ThenBy(r => r.ReservationTime)
                .Select(r => new ReservationSummaryDto
                {
                    Id = r.Id,
                    CustomerName = r.CustomerName,
                    Phone = r.Phone,
                    PartySize = r.PartySize,
                    ReservationDate = r.ReservationDate,
                    ReservationTime = r.ReservationTime,
                    TableId = r.TableId,
                    TableName = r.Table != null ? r.Table.Name : "",
                    Status = (int)r.Status,
                    StatusText = r.Status.ToString(),
                    TotalAmount = r.TotalAmount,
                    CreatedAt = r.CreatedAt
                })
                .ToListAsync();
            return Ok(list);
        }

        /// <summary>预订详情</summary>
        [HttpGet("{id:int}")]
        public async Task<IActionResult> GetReservation(int id)
        {
            // Items and Table are included so the response can list the dish lines and the table
            // name.
            var r = await _db.Reservations.Include(x => x.Items).Include(x => x.Table)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (r == null) return NotFound(new { message = "预订不存在" });

            var dtoResp = ToResponse(r, r.Table?.Name ?? "");
            // Built the same way as in GetQrLink, from the current request's scheme and host.
            dtoResp.QrUrl = $"{Request.Scheme}://{Request.Host}/reserve.html?tableId={r.TableId}";
            return Ok(dtoResp);
        }

        /// <summary>更新预订状态，并联动餐台（Confirmed→预约，Arrived→入座，Cancelled/Completed→还原空闲或预约）</summary>
        [HttpPut("{id:int}/status")]
        public async Task<IActionResult> UpdateStatus(int id, [FromBody] UpdateReservationStatusDto dto)
        {
            // Items are loaded so the returned DTO includes the dish lines.
            var r = await _db.Reservations.Include(x => x.Items).Include(x => x.Table).FirstOrDefaultAsync(x => x.Id == id);
            if (r == null) return NotFound(new { message = "预订不存在" });
            if (dto.Status == null) return BadRequest(new { message = "请指定状态" });

            // The integer is cast straight to the enum without a range check.
            var newStatus = (ReservationStatus)dto.Status;
            // Captured before the status is overwritten. It tells whether an Occupied table was
            // occupied by this booking's own guests.
            var wasSeated = r.Status == ReservationStatus.Arrived;
            r.Status = newStatus;

            // 餐台状态联动
            var table = r.Table;
            if (table != null)
            {
                switch (newStatus)
                {
                    // Confirming only moves a Free table to Reserved; Reserved or Occupied tables
                    // keep their status.
                    case ReservationStatus.Confirmed:
                        if (table.Status == TableStatus.Free) table.Status = TableStatus.Reserved;
                        break;
                    // Arrival marks the table Occupied whatever its previous status.
                    case ReservationStatus.Arrived:
                        table.Status = TableStatus.Occupied;
                        break;
                    case ReservationStatus.Cancelled:
                    case ReservationStatus.Completed:
                        // 非空闲时还原：未入座的预订不动他人正在使用的餐台；仍有其他已确认预约时保持预约，否则空闲
                        if (table.Status == TableStatus.Free || (table.Status == TableStatus.Occupied && !wasSeated)) break;
                        // For example, completing a seated booking while another Confirmed booking
                        // exists for the same table leaves the table Reserved; otherwise it
                        // becomes Free. The check counts Confirmed bookings on that table on any
                        // date.
                        table.Status = await HeldByOtherReservationAsync(r) ? TableStatus.Reserved : TableStatus.Free;
                        break;
                }
                // Runs for every new status, including Pending, which leaves the table's values
                // unchanged.
                _db.Tables.Update(table);
            }

            await _db.SaveChangesAsync();
            // The push happens only after the local save succeeds and is not awaited, so this
            // response does not wait for it.
            if (r.Source == "cloud" && r.VpsId.HasValue) _sync.PushStatusAsync(r.VpsId.Value, (int)r.Status);
            return Ok(ToResponse(r, table?.Name ?? ""));
        }

        /// <summary>删除预订（释放预约中的餐台）</summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> DeleteReservation(int id)
        {
            // Items are not loaded because the response carries only a message.
            var r = await _db.Reservations.Include(x => x.Table).FirstOrDefaultAsync(x => x.Id == id);
            if (r == null) return NotFound(new { message = "预订不存在" });

            // Only a Reserved table is freed, and only when no other Confirmed booking holds it;
            // Occupied tables are left alone.
            if (r.Table != null && r.Table.Status == TableStatus.Reserved && !await HeldByOtherReservationAsync(r))
                r.Table.Status = TableStatus.Free;

            _db.Reservations.Remove(r);
            await _db.SaveChangesAsync();
            return Ok(new { message = $"已删除预订 #{id}" });
        }

        /// <summary>预订转订单：将预订明细落订单，校验订单条件，标记已入座</summary>
        [HttpPost("{id:int}/convert")]
        public async Task<IActionResult> ConvertToOrder(int id)
        {
            var r = await _db.Reservations.Include(x => x.Items).Include(x => x.Table)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (r == null) return NotFound(new { message = "预订不存在" });
            // Only Confirmed or Arrived bookings can be converted. An Arrived booking is refused
            // when its table has any order that is not Paid, whichever booking that order came
            // from.
            if (r.Status == ReservationStatus.Pending || r.Status == ReservationStatus.Cancelled)
                return BadRequest(new { message = "请先确认或标记到店后再转订单" });
            // 已完成的预订，或已入座且餐台已有未结账订单（已转过单）的预订，不再重复生成订单
            if (r.Status == ReservationStatus.Completed || (r.Status == ReservationStatus.Arrived
                && await _db.Orders.AnyAsync(o => o.TableId == r.TableId && o.Status != OrderStatus.Paid)))
                return BadRequest(new { message = "该预订已转为订单，请勿重复转单" });

            // Falls back to loading the table by id when the navigation property is null.
            var table = r.Table ?? await _db.Tables.FindAsync(r.TableId);
            if (table == null) return BadRequest(new { message = "关联餐台不存在" });

            // 生成订单（预约点餐为厨房单，餐台立即进入用餐状态）
            var order = new Order
            {
                TableId = table.Id,
                TableNumber = table.Name,
                Status = OrderStatus.Cooking,
                CreatedAt = DateTime.Now,
                Remark = string.IsNullOrEmpty(r.Remark) ? $"预订#{r.Id}" : r.Remark
            };
            // Lines are copied with the prices stored when the booking was made, not re-priced
            // from current dishes.
            foreach (var it in r.Items)
            {
                order.Items.Add(new OrderItem
                {
                    DishId = it.DishId,
                    DishName = it.DishName,
                    UnitPrice = it.UnitPrice,
                    Quantity = it.Quantity,
                    Subtotal = it.Subtotal
                });
            }
            // The order total is recomputed from the copied subtotals and so equals the
            // reservation's total for the same items.
            order.TotalAmount = order.Items.Sum(i => i.Subtotal);

            _db.Orders.Add(order);
            // The order, the table status and the reservation status are saved together by the
            // single SaveChangesAsync below, which also assigns the order Id used in the message.
            table.Status = TableStatus.Occupied;
            r.Status = ReservationStatus.Arrived;
            _db.Tables.Update(table);

            await _db.SaveChangesAsync();
            // Same cloud push as in UpdateStatus, sending the new Arrived status.
            if (r.Source == "cloud" && r.VpsId.HasValue) _sync.PushStatusAsync(r.VpsId.Value, (int)r.Status);
            return Ok(new
            {
                orderId = order.Id,
                reservationId = r.Id,
                tableName = table.Name,
                orderTotal = order.TotalAmount,
                message = $"预订 #{r.Id} 已转为订单 #{order.Id}，餐台 {table.Name} 入座"
            });
        }

        // ---------- helpers ----------
        private Task<bool> HeldByOtherReservationAsync(Reservation r) => _db.Reservations
            .AnyAsync(x => x.Id != r.Id && x.TableId == r.TableId && x.Status == ReservationStatus.Confirmed);

        /// <summary>
        /// The table name is passed in separately because callers load Table differently. Items are
        /// mapped from whatever collection is in memory, so a reservation loaded without
        /// Include(Items) shows no lines.
        /// </summary>
        private static ReservationResponseDto ToResponse(Reservation r, string tableName) => new ReservationResponseDto
        {
            Id = r.Id,
            CustomerName = r.CustomerName,
            Phone = r.Phone,
            PartySize = r.PartySize,
            ReservationDate = r.ReservationDate,
            ReservationTime = r.ReservationTime,
            TableId = r.TableId,
            TableName = tableName,
            Status = (int)r.Status,
            StatusText = r.Status.ToString(),
            TotalAmount = r.TotalAmount,
            Remark = r.Remark,
            CreatedAt = r.CreatedAt,
            Items = r.Items.Select(i => new ReservationItemView
            {
                DishId = i.DishId, DishName = i.DishName, UnitPrice = i.UnitPrice, Quantity = i.Quantity, Subtotal = i.Subtotal
            }).ToList()
        };
    }
}
