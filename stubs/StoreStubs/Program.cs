// Starts the stand-ins for a run on this machine:
//   dotnet run --project stubs/StoreStubs -- [--cloud-port 5080] [--store-key DEMO-KEY]
//       [--printer-port 9100] [--update-version 1.0.0]
// Point Vps:BaseUrl and Update:FeedUrl (http://127.0.0.1:5080/update/feed.json) at the cloud
// stub, and the network printer at 127.0.0.1 and the printer port.
using StoreStubs;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var cloud = new CloudStub(Arg("--store-key", "DEMO-KEY"), Arg("--update-version", "1.0.0"));
using var printer = new PrinterStub(int.Parse(Arg("--printer-port", "9100")));
printer.Printed += text => Console.WriteLine($"==== 打印任务 {DateTime.Now:HH:mm:ss} ====\n{text}");
var app = cloud.Build(int.Parse(Arg("--cloud-port", "5080")));
Console.WriteLine($"云端替身 http://127.0.0.1:{Arg("--cloud-port", "5080")}（StoreKey {cloud.StoreKey}），小票机替身 127.0.0.1:{printer.Port}");
await app.RunAsync();
