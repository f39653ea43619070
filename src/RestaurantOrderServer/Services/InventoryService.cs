using System.Threading.Tasks;
using RestaurantOrderServer.Data;

namespace RestaurantOrderServer.Services
{
    /// <summary>
    /// Changes a dish's stock through the request's AppDbContext, so the change is saved together
    /// with the order. Dishes whose stock is not tracked (null) are left alone.
    /// </summary>
    public class InventoryService : IInventoryService
    {
        private readonly AppDbContext _db;

        public InventoryService(AppDbContext db) => _db = db;

        public Task ReserveAsync(int dishId, int quantity) => ChangeAsync(dishId, -quantity);

        public Task ReleaseAsync(int dishId, int quantity) => ChangeAsync(dishId, quantity);

        private async Task ChangeAsync(int dishId, int delta)
        {
            var dish = await _db.Dishes.FindAsync(dishId);
            if (dish?.Stock != null) dish.Stock += delta;
        }
    }
}
