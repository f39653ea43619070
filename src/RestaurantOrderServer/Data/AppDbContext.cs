using Microsoft.EntityFrameworkCore;
using RestaurantOrderServer.Models;

namespace RestaurantOrderServer.Data;

/// <summary>
/// The store's SQLite database. The schema is created on the server's start; a fresh database gets
/// the small menu and the tables seeded below, since nothing in the program adds them.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Dish> Dishes => Set<Dish>();
    public DbSet<Table> Tables => Set<Table>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Reservation> Reservations => Set<Reservation>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Category>().HasData(
            new Category { Id = 1, Name = "热菜", SortOrder = 1 },
            new Category { Id = 2, Name = "主食", SortOrder = 2 },
            new Category { Id = 3, Name = "饮品", SortOrder = 3 });
        b.Entity<Dish>().HasData(
            new Dish { Id = 1, Name = "宫保鸡丁", CategoryId = 1, Price = 38m, Unit = "份" },
            new Dish { Id = 2, Name = "鱼香肉丝", CategoryId = 1, Price = 32m, Unit = "份" },
            new Dish { Id = 3, Name = "米饭", CategoryId = 2, Price = 2m, Unit = "碗" },
            new Dish { Id = 4, Name = "酸梅汤", CategoryId = 3, Price = 8m, Unit = "杯", Stock = 50 });
        b.Entity<Table>().HasData(
            new Table { Id = 1, Name = "1", Seats = 4 },
            new Table { Id = 2, Name = "2", Seats = 4 },
            new Table { Id = 3, Name = "3", Seats = 6 },
            new Table { Id = 4, Name = "4", Seats = 8 });
    }
}
