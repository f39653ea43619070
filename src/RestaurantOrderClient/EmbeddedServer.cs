using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RestaurantOrderClient.Services;
using RestaurantOrderServer.Data;
using RestaurantOrderServer.Hubs;
using RestaurantOrderServer.Services;
using Serilog;
using Serilog.Events;

namespace RestaurantOrderClient
{
    /// <summary>
    /// Hosts the ordering server in this process at the Urls in appsettings.json, with its content
    /// root, database and Logs directory beside the executable.
    /// </summary>
    public static class EmbeddedServer
    {
        private static WebApplication? _app;

        public static bool IsRunning => _app != null;

        /// <summary>Starts the server; throws when it cannot listen, e.g. the port is taken.</summary>
        public static async Task StartAsync()
        {
            if (_app != null) return;
            var baseDir = AppContext.BaseDirectory;
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = baseDir,
                WebRootPath = Path.Combine(baseDir, "wwwroot"),
                ApplicationName = typeof(EmbeddedServer).Assembly.GetName().Name
            });
            builder.Logging.AddSerilog(new LoggerConfiguration()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .WriteTo.File(Path.Combine(baseDir, "Logs", "server-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger(), dispose: true);

            // A relative SQLite file is taken beside the executable, not in the current directory.
            var connection = new SqliteConnectionStringBuilder(builder.Configuration.GetConnectionString("Default"));
            connection.DataSource = Path.Combine(baseDir, connection.DataSource);
            builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(connection.ToString()));
            builder.Services.AddControllers().AddApplicationPart(typeof(EmbeddedServer).Assembly);
            builder.Services.AddSignalR();
            // A hub client that reconnects while the host stops would hold the stop for the default 30 s.
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
            builder.Services.AddSingleton<StoreSettingsService>();
            builder.Services.AddSingleton<PrinterService>();
            builder.Services.AddScoped<IInventoryService, InventoryService>();
            // One instance: the hosted service that pulls reservations is the one the controllers read.
            builder.Services.AddSingleton<ReservationSyncService>();
            builder.Services.AddHostedService(sp => sp.GetRequiredService<ReservationSyncService>());

            var app = builder.Build();
            using (var scope = app.Services.CreateScope())
                scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.MapControllers();
            app.MapHub<OrderHub>("/hubs/order");
            try
            {
                await app.StartAsync();
            }
            catch
            {
                await app.DisposeAsync();
                throw;
            }
            _app = app;
        }

        public static async Task StopAsync()
        {
            var app = _app;
            if (app == null) return;
            _app = null;
            // Off the caller's thread: SignalR waits synchronously for its connections to close, and
            // the kitchen board's connection in this process closes on the UI thread.
            await Task.Run(() => app.StopAsync());
            await app.DisposeAsync();
        }
    }
}
