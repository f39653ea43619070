/*
 * Tests the client update check against a stub feed server, and checks that the web order page is
 * served at the root. Feeds at or below the current version open no window. A newer one opens a
 * single dialog whose update button downloads the full package to the temp folder. The opened
 * windows are tracked through a class handler on the window-opened event.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RestaurantOrderClient;
using StoreStubs;
using static RestaurantOrder.Tests.Env;

namespace RestaurantOrder.Tests;

public class UpdateAndPageTests
{
    [AvaloniaFact]
    public async Task Newer_feed_opens_the_dialog_and_downloads_the_whole_package()
    {
        var cloud = new CloudStub("K", "9.1.0") { PackageSize = 300_000 };
        var port = FreePort();
        await using var app = cloud.Build(port);
        await app.StartAsync();
        await ResetAsync(c => c["Update"]["FeedUrl"] = $"http://127.0.0.1:{port}/update/feed.json");
        var opened = new List<Window>();
        using var tracking = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));

        // Neither a version equal to the current one nor an older one may open a window.
        foreach (var version in new[] { "1.0.0.0", "0.9" })
        {
            cloud.UpdateVersion = version;
            await UpdateChecker.CheckForUpdateAsync();
            Assert.Empty(opened);
        }
        cloud.UpdateVersion = "9.1.0";
        await UpdateChecker.CheckForUpdateAsync();
        var dialog = Assert.Single(opened);
        Assert.Equal("发现新版本", dialog.Title);
        Assert.True(Shows(dialog, "发现新版本 v9.1.0（当前 v1.0.0.0）"));

        // The file is deleted first, so its length afterwards comes from this download alone.
        var file = Path.Combine(Path.GetTempPath(), "RestaurantOrderSetup_9.1.0.exe");
        File.Delete(file);
        Click(dialog, "立即更新");
        // The package is no Linux program, so starting the installer fails here after the download.
        await Until(() => Shows(dialog, "更新失败"), "end of the update");
        Assert.Equal(300_000, new FileInfo(file).Length);
        // After the install step fails, the progress bar is left at 99, not 100.
        Assert.Equal(99, dialog.GetLogicalDescendants().OfType<ProgressBar>().Single().Value);
        dialog.Close();
    }

    [Fact]
    public async Task Order_page_is_served_at_the_root()
    {
        await StartAsync();
        var html = await Http.GetStringAsync("/");
        // The served page calls the reservation menu and orders APIs.
        Assert.Contains("fetch('/api/reservations/menu')", html);
        Assert.Contains("fetch('/api/orders'", html);
    }
}
