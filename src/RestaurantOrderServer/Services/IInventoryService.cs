/*
 * Declares asynchronous calls that reserve or release a given quantity of one dish, identified by
 * id.
 */
using System.Threading.Tasks;

namespace RestaurantOrderServer.Services
{
    public interface IInventoryService
    {
        Task ReserveAsync(int dishId, int quantity);
        Task ReleaseAsync(int dishId, int quantity);
    }
}
