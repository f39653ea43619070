using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;

namespace RestaurantOrderClient
{
    /// <summary>
    /// Checks the update feed (Update:FeedUrl in appsettings.json; empty means no check) for a
    /// version newer than this program's, and downloads and starts the installer it names.
    /// </summary>
    public static class UpdateChecker
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
        /// <summary>The package address of the last feed that offered a newer version.</summary>
        private static string _packageUrl = "";

        /// <summary>
        /// Reads the feed ({ "version": "x.y.z", "url": "package address" }) and opens the update
        /// dialog on the UI thread when its version is newer. Any failure is silent.
        /// </summary>
        public static async Task CheckForUpdateAsync()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                var feedUrl = JObject.Parse(File.ReadAllText(path))["Update"]?["FeedUrl"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(feedUrl)) return;
                var feed = JObject.Parse(await Http.GetStringAsync(feedUrl));
                var remote = Version.Parse(feed["version"]!.ToString());
                var current = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);
                if (remote <= current) return;
                _packageUrl = new Uri(new Uri(feedUrl), feed["url"]!.ToString()).ToString();
                await Dispatcher.UIThread.InvokeAsync(() => new UpdateWindow(remote, current).Show());
            }
            catch
            {
                // 检查更新失败不打扰用户
            }
        }

        /// <summary>
        /// Downloads the package to a temporary file, reporting text and percent, then starts it as
        /// the installer and shuts the program down. Returns false on any failure.
        /// </summary>
        public static Task<bool> DownloadAndApplyAsync(Version remote, IProgress<string> status, IProgress<int> percent)
            // Off the UI thread, so the caller resumes only after the progress reports posted before it.
            => Task.Run(async () =>
        {
            try
            {
                var file = Path.Combine(Path.GetTempPath(), $"RestaurantOrderSetup_{remote}.exe");
                status.Report("正在下载更新包…");
                using (var resp = await Http.GetAsync(_packageUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    var total = resp.Content.Headers.ContentLength ?? -1;
                    await using var source = await resp.Content.ReadAsStreamAsync();
                    await using var target = File.Create(file);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        done += read;
                        percent.Report(total > 0 ? (int)(done * 100 / total) : -1);
                        status.Report($"正在下载更新包… {done / 1024} KB");
                    }
                }
                status.Report("下载完成，正在启动安装程序…");
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = false });
                Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
                return true;
            }
            catch
            {
                return false;
            }
        });
    }
}
