// Stand-in for a network ESC/POS receipt printer: a TCP listener on a loopback port that keeps
// every job's bytes and gives their text decoded as GBK, with the printer commands left out.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StoreStubs;

public sealed class PrinterStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<byte[]> _jobs = new();

    /// <summary>Raised with each job's text once the job has been received whole.</summary>
    public event Action<string>? Printed;

    public PrinterStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public List<string> Texts()
    {
        lock (_jobs) return _jobs.Select(Text).ToList();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = ReceiveAsync(client);
        }
    }

    private async Task ReceiveAsync(TcpClient client)
    {
        using (client)
        {
            var ms = new MemoryStream();
            await client.GetStream().CopyToAsync(ms);
            var job = ms.ToArray();
            lock (_jobs) _jobs.Add(job);
            Printed?.Invoke(Text(job));
        }
    }

    /// <summary>The job's text: ESC @ is two bytes, the other ESC and GS commands used are three.</summary>
    public static string Text(byte[] job)
    {
        var text = new List<byte>();
        for (var i = 0; i < job.Length; i++)
        {
            if (job[i] == 0x1B) i += job.ElementAtOrDefault(i + 1) == (byte)'@' ? 1 : 2;
            else if (job[i] == 0x1D) i += 2;
            else text.Add(job[i]);
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding("GBK").GetString(text.ToArray());
    }

    public void Dispose() => _listener.Stop();
}
