/*
 * Checks the reservation API: slot conflicts, dish validation, table availability, status changes
 * and their effect on table status, monthly and daily listings, QR links, and conversion to an
 * order. Every booking goes to the same future date with four guests and two of one dish. Table
 * and reservation states are read straight from the database through `Db()` to confirm each side
 * effect.
 */
using System.Net;
using RestaurantOrderServer.Models;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class ReservationsTests
{
    /// <summary>
    /// The date is fixed far ahead so bookings never fall in the past. Two of dish 1 at 38 gives
    /// the 76 total asserted below.
    /// </summary>
    private static object Booking(int tableId, string time, int dishId = 1) => new
    {
        customerName = "张三", phone = "13800000000", partySize = 4, reservationDate = "2030-05-01",
        reservationTime = time, tableId, items = new[] { new { dishId, quantity = 2 } }
    };

    private static Task<System.Text.Json.JsonElement> Create(int tableId, string time, HttpStatusCode expected, int dishId = 1)
        => Send(HttpMethod.Post, "api/reservations", Booking(tableId, time, dishId), expected);

    [Fact]
    public async Task Reservation_is_refused_for_an_overlapping_slot_or_an_unknown_dish()
    {
        await StartAsync();
        // The public booking menu lists four dishes.
        var menu = await Get("api/reservations/menu");
        Assert.Equal(4, menu.GetProperty("dishes").GetArrayLength());
        var created = await Create(1, "18:00", HttpStatusCode.Created);
        Assert.Equal(76m, created.GetProperty("totalAmount").GetDecimal());
        // With an 18:00 booking on table 1, 19:30 conflicts but 20:00 is accepted. The hold after
        // a booking therefore lasts more than 90 and at most 120 minutes.
        await Create(1, "19:30", HttpStatusCode.Conflict);
        await Create(1, "20:00", HttpStatusCode.Created);
        // Dish 99 is unknown, so the booking is refused with 400 and table 2 stays without a
        // booking.
        await Create(2, "18:00", HttpStatusCode.BadRequest, dishId: 99);

        // At 19:00 table 1 is held by its 18:00 booking, while table 2 is free because its only
        // attempt was refused.
        var free = await Get("api/reservations/availability?date=2030-05-01&time=19:00");
        var ids = free.GetProperty("availableTables").EnumerateArray().Select(t => t.GetProperty("id").GetInt32()).ToList();
        Assert.DoesNotContain(1, ids);
        Assert.Contains(2, ids);
    }

    [Fact]
    public async Task Reservation_status_moves_its_table_and_converts_to_an_order()
    {
        await StartAsync();
        var id = (await Create(2, "12:00", HttpStatusCode.Created)).GetProperty("id").GetInt32();
        // A booking that is not yet confirmed cannot be converted to an order. Confirming it with
        // status 1 marks its table Reserved.
        await Send(HttpMethod.Post, $"api/reservations/{id}/convert", null, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Put, $"api/reservations/{id}/status", new { status = 1 }, HttpStatusCode.OK);
        using (var db = Db()) Assert.Equal(TableStatus.Reserved, db.Tables.Find(2)!.Status);

        var month = await Get("api/reservations/by-month?year=2030&month=5");
        Assert.Equal("2030-05-01", month.GetProperty("days")[0].GetProperty("date").GetString());
        // Month 13 is rejected with 400.
        await Send(HttpMethod.Get, "api/reservations/by-month?year=2030&month=13", null, HttpStatusCode.BadRequest);
        Assert.Equal(1, (await Get("api/reservations?date=2030-05-01")).GetArrayLength());
        var detail = await Get($"api/reservations/{id}");
        // Both the detail and the per-table QR endpoint link to the booking page for table 2.
        Assert.EndsWith("/reserve.html?tableId=2", detail.GetProperty("qrUrl").GetString());
        Assert.EndsWith("/reserve.html?tableId=2", (await Get("api/reservations/qr/2")).GetProperty("qrUrl").GetString());

        // Conversion creates an order holding the booked dishes, totalling 76. It also moves the
        // table to Occupied and the booking to Arrived.
        var converted = await Send(HttpMethod.Post, $"api/reservations/{id}/convert", null, HttpStatusCode.OK);
        var order = await Get($"api/orders/{converted.GetProperty("orderId").GetInt32()}");
        Assert.Equal(76m, order.GetProperty("totalAmount").GetDecimal());
        using (var db = Db())
        {
            Assert.Equal(TableStatus.Occupied, db.Tables.Find(2)!.Status);
            Assert.Equal(ReservationStatus.Arrived, db.Reservations.Find(id)!.Status);
        }
        // A converted or completed booking makes no second order.
        await Send(HttpMethod.Post, $"api/reservations/{id}/convert", null, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Put, $"api/reservations/{id}/status", new { status = 4 }, HttpStatusCode.OK);
        await Send(HttpMethod.Post, $"api/reservations/{id}/convert", null, HttpStatusCode.BadRequest);
        // After the refused second conversions, only the one order exists.
        Assert.Equal(1, (await Get("api/orders")).GetArrayLength());

        // Cancelling a booking leaves its table to the walk-in guests using it, or to another
        // confirmed booking.
        var cancelled = (await Create(4, "12:00", HttpStatusCode.Created)).GetProperty("id").GetInt32();
        // A walk-in order on table 4 means cancelling that table's booking (status 3) must keep it
        // Occupied.
        await Order(4, HttpStatusCode.Created, (3, 1, 2m));
        await Send(HttpMethod.Put, $"api/reservations/{cancelled}/status", new { status = 3 }, HttpStatusCode.OK);
        using (var db = Db()) Assert.Equal(TableStatus.Occupied, db.Tables.Find(4)!.Status);
        // Two bookings on table 3 are both confirmed. Cancelling the 18:00 one keeps the table
        // Reserved for the 12:00 one, and deleting that one frees the table.
        var later = (await Create(3, "18:00", HttpStatusCode.Created)).GetProperty("id").GetInt32();
        var other = (await Create(3, "12:00", HttpStatusCode.Created)).GetProperty("id").GetInt32();
        await Send(HttpMethod.Put, $"api/reservations/{other}/status", new { status = 1 }, HttpStatusCode.OK);
        await Send(HttpMethod.Put, $"api/reservations/{later}/status", new { status = 1 }, HttpStatusCode.OK);
        await Send(HttpMethod.Put, $"api/reservations/{later}/status", new { status = 3 }, HttpStatusCode.OK);
        using (var db = Db()) Assert.Equal(TableStatus.Reserved, db.Tables.Find(3)!.Status);
        await Send(HttpMethod.Delete, $"api/reservations/{other}", null, HttpStatusCode.OK);
        await Send(HttpMethod.Get, $"api/reservations/{other}", null, HttpStatusCode.NotFound);
        using (var db = Db()) Assert.Equal(TableStatus.Free, db.Tables.Find(3)!.Status);
    }
}
