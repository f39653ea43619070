/*
 * Offers the user an update from the current to the remote version. "Update now" hides both
 * buttons, shows the progress bar and status text, and hands off to
 * UpdateChecker.DownloadAndApplyAsync with two progress reporters. On failure a message appears
 * and the later button returns relabelled as a close button. On success the window is left as it
 * is.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RestaurantOrderClient;

internal class UpdateWindow : Window
{
    private readonly Version _remote;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    private readonly Button _updateBtn;
    private readonly Button _laterBtn;
    /// <summary>
    /// Blocks a second start while a download is running.
    /// </summary>
    private bool _busy;

    public UpdateWindow(Version remote, Version current)
    {
        _remote = remote;
        Title = "发现新版本";
        Width = 420; Height = 200;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        var title = new TextBlock { Text = $"发现新版本 v{remote}（当前 v{current}）", FontSize = 15, FontWeight = FontWeight.Bold };
        var sub = new TextBlock { Text = "是否立即下载并更新？", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Text = "", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 18, IsVisible = false };

        var btnBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        _laterBtn = new Button { Content = "稍后", Width = 90, Height = 36 };
        _updateBtn = new Button { Content = "立即更新", Width = 110, Height = 36 };

        btnBar.Children.Add(_laterBtn);
        btnBar.Children.Add(_updateBtn);

        _updateBtn.Click += async (_, _) => await BeginUpdateAsync();
        _laterBtn.Click += (_, _) => Close();

        panel.Children.Add(title);
        panel.Children.Add(sub);
        panel.Children.Add(_progress);
        panel.Children.Add(_status);
        panel.Children.Add(btnBar);
        Content = panel;
    }

    private async System.Threading.Tasks.Task BeginUpdateAsync()
    {
        if (_busy) return;
        _busy = true;
        _updateBtn.IsVisible = false;
        _laterBtn.IsVisible = false;
        _progress.IsVisible = true;
        _status.IsVisible = true;

        // Progress<T> runs its callbacks on the context captured when it is created, so these
        // lambdas update controls on the UI thread.
        var progress = new Progress<string>(s => _status.Text = s);
        // Negative values are ignored and values are capped at 99, so a report of 100 shows as 99
        // and the bar never reads full from this callback.
        var pctProgress = new Progress<int>(p => { if (p >= 0) _progress.Value = Math.Min(p, 99); });
        var ok = await UpdateChecker.DownloadAndApplyAsync(_remote, progress, pctProgress);
        if (!ok)
        {
            _status.Text = "更新失败，请稍后重试或前往官网手动下载。";
            _laterBtn.Content = "关闭";
            _laterBtn.IsVisible = true;
            // The update button stays hidden, so after a failure the window offers only the close
            // button.
            _busy = false;
        }
    }
}
