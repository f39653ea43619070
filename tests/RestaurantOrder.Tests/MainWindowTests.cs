using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.SignalR.Client;
using RestaurantOrderClient;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task Start_button_runs_the_server_and_a_second_click_stops_it()
    {
        await ResetAsync();
        var w = new MainWindow();
        w.Show();
        Click(w, "启动服务端");
        await Until(() => Shows(w, "服务端：运行中 (http://127.0.0.1:5000)"), "running", 20000);
        await Get("api/orders");
        // A hub client, as the kitchen board connects, must not hold the stop.
        await using var hub = new HubConnectionBuilder().WithUrl("http://127.0.0.1:5000/hubs/order").WithAutomaticReconnect().Build();
        await hub.StartAsync();
        Click(w, "停止服务端");
        await Until(() => Shows(w, "服务端：已停止"), "stopped", 5000);
        Assert.False(EmbeddedServer.IsRunning);
        Click(w, "启动服务端");
        await Until(() => Shows(w, "服务端：运行中 (http://127.0.0.1:5000)"), "running again", 20000);
        Click(w, "停止服务端");
        await Until(() => Shows(w, "服务端：已停止"), "stopped again");
        w.Close();
    }

    [AvaloniaFact]
    public async Task Start_fails_when_the_port_is_taken()
    {
        await ResetAsync();
        var taken = new TcpListener(IPAddress.Any, 5000);
        taken.Start();
        try
        {
            var w = new MainWindow();
            w.Show();
            Click(w, "启动服务端");
            await Until(() => Shows(w, "启动失败"), "failure line");
            Assert.False(EmbeddedServer.IsRunning);
        }
        finally
        {
            taken.Stop();
        }
    }
}
