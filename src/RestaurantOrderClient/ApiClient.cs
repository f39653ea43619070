/*
 * Sends each request through one shared HttpClient bound to the local server, and each method
 * catches every exception and maps it to a plain result, so callers only check the return value. A
 * request that runs past the 5-second timeout also ends in that fallback.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestaurantOrderClient.Models;

namespace RestaurantOrderClient
{
    /// <summary>
    /// The windows' calls to the embedded server at http://127.0.0.1:5000. A failed call gives
    /// false, an empty list or null instead of throwing.
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:5000/"), Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>True once the server answers HTTP requests.</summary>
        public static async Task<bool> PingAsync()
        {
            // The store-settings endpoint serves only as a probe: any non-success status also
            // counts as not ready.
            try { return (await Http.GetAsync("api/settings/store")).IsSuccessStatusCode; }
            catch { return false; }
        }

        public static async Task<List<OrderDto>> GetOrdersAsync()
        {
            // A body of JSON null deserializes to null and is turned into an empty list as well.
            try { return JsonConvert.DeserializeObject<List<OrderDto>>(await Http.GetStringAsync("api/orders")) ?? new(); }
            catch { return new(); }
        }

        public static async Task<bool> UpdateStatusAsync(int id, int status)
        {
            try
            {
                // Serializes to {"status":n}, the shape UpdateOrderStatusDto binds.
                var body = new StringContent(JsonConvert.SerializeObject(new { status }), Encoding.UTF8, "application/json");
                return (await Http.PutAsync($"api/orders/{id}/status", body)).IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<DailyReportDto?> GetDailyReportAsync()
        {
            // A JSON null body also yields null here.
            try { return JsonConvert.DeserializeObject<DailyReportDto>(await Http.GetStringAsync("api/reports/daily")); }
            catch { return null; }
        }
    }
}
