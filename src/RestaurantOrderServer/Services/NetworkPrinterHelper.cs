using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RestaurantOrderServer.Services;

/// <summary>Raw TCP printing (port 9100 by default) and the LAN scan for such printers.</summary>
public static class NetworkPrinterHelper
{
    /// <summary>A port from 1 to 65535; anything else, or no value, gives 9100.</summary>
    public static int ParsePort(string? raw)
        => int.TryParse(raw?.Trim(), out var p) && p >= 1 && p <= 65535 ? p : 9100;

    /// <summary>Sends the bytes as one job; throws when the printer cannot be reached.</summary>
    public static void SendBytesToPrinter(string ip, int port, byte[] bytes)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        client.ConnectAsync(ip, port, cts.Token).AsTask().GetAwaiter().GetResult();
        using var stream = client.GetStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// The addresses with the port open in the /24 of every local IPv4 interface that is up and
    /// not loopback, all probed at once, each given timeoutMs to connect.
    /// </summary>
    public static async Task<List<string>> ScanLanAsync(int port, int timeoutMs)
    {
        var prefixes = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => { var b = a.Address.GetAddressBytes(); return $"{b[0]}.{b[1]}.{b[2]}."; })
            .Distinct();
        var probes = prefixes.SelectMany(p => Enumerable.Range(1, 254).Select(i => p + i))
            .Select(async ip => await IsOpenAsync(ip, port, timeoutMs) ? ip : null);
        return (await Task.WhenAll(probes)).OfType<string>().ToList();
    }

    private static async Task<bool> IsOpenAsync(string ip, int port, int timeoutMs)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await client.ConnectAsync(IPAddress.Parse(ip), port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
