/*
 * Builds the control window that starts and stops the embedded order server, opens the settings,
 * kitchen board and report windows, and keeps a per-user Windows Run registry entry for starting
 * with the system. ToggleServerAsync handles both directions, choosing by EmbeddedServer.IsRunning
 * and disabling the button while it works. On opening, an update check is started, and if the Run
 * entry exists it is rewritten and the server is started unless already running. Closing the
 * window stops the server.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Microsoft.Win32;

namespace RestaurantOrderClient
{
    public class MainWindow : Window
    {
        private readonly Button _toggleBtn;
        private readonly TextBlock _statusText;

        /// <summary>
        /// Run key under the current user. IsAutoStartEnabled and SetAutoStart both use this key
        /// and value name, so renaming the value leaves any earlier entry behind.
        /// </summary>
        private const string AutoStartRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartRegValue = "SolteZa";

        public MainWindow()
        {
            // The title is the stored shop name plus a fixed suffix, read once when the window is
            // built.
            Title = new RestaurantOrderServer.Services.StoreSettingsService().Get().StoreName + " · 点餐系统";
            Width = 380;
            Height = 540;

            var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };

            _statusText = new TextBlock { Text = "服务端：未启动", Foreground = Brushes.Gray, FontSize = 14, TextWrapping = TextWrapping.Wrap };

            _toggleBtn = new Button { Content = "启动服务端", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };

            var autoStartCheck = new CheckBox
            {
                Content = "开机自动启动服务端",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // This is set before the Checked/Unchecked handlers are attached below, so restoring
            // the saved state does not call SetAutoStart.
            autoStartCheck.IsChecked = IsAutoStartEnabled();

            var settingsBtn = new Button { Content = "打印机设置", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };
            var storeSettingsBtn = new Button { Content = "店铺设置", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };
            var reservationBtn = new Button { Content = "公网预定设置", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };
            var kanbanBtn = new Button { Content = "厨房看板", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };
            var reportBtn = new Button { Content = "日报表", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40 };
            var infoText = new TextBlock { Text = "提示：启动服务端后，安卓 App 与浏览器 http://127.0.0.1:5000 均可点餐下单。", Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap };

            _toggleBtn.Click += async (_, _) => await ToggleServerAsync();
            autoStartCheck.Checked += (_, _) => SetAutoStart(true);
            autoStartCheck.Unchecked += (_, _) => SetAutoStart(false);
            settingsBtn.Click += (_, _) => new SettingsWindow().Show();
            storeSettingsBtn.Click += (_, _) => new StoreSettingsWindow().Show();
            reservationBtn.Click += (_, _) => new ReservationSettingsWindow().Show();
            kanbanBtn.Click += (_, _) => new KanbanWindow().Show();
            reportBtn.Click += (_, _) => new ReportWindow().Show();

            panel.Children.Add(_statusText);
            panel.Children.Add(_toggleBtn);
            panel.Children.Add(autoStartCheck);
            panel.Children.Add(settingsBtn);
            panel.Children.Add(storeSettingsBtn);
            panel.Children.Add(reservationBtn);
            panel.Children.Add(kanbanBtn);
            panel.Children.Add(reportBtn);
            panel.Children.Add(infoText);

            Content = panel;

            Opened += async (_, _) =>
            {
                // The check is not awaited, so the auto-start steps below run without waiting for
                // it.
                UpdateChecker.CheckForUpdateAsync();
                if (IsAutoStartEnabled())
                {
                    // Rewriting an existing entry stores the current executable path, so the entry
                    // follows the program if it has moved.
                    SetAutoStart(true);
                    // Without this guard, ToggleServerAsync would take its stop branch and shut
                    // down a server that is already running.
                    if (!EmbeddedServer.IsRunning)
                        await ToggleServerAsync();
                }
            };
            Closed += async (_, _) => await EmbeddedServer.StopAsync();
        }

        /// <summary>
        /// The branch is chosen by EmbeddedServer.IsRunning, not by the button label. The button
        /// stays disabled for the whole operation, so repeated clicks cannot overlap a start or a
        /// stop.
        /// </summary>
        private async Task ToggleServerAsync()
        {
            if (EmbeddedServer.IsRunning)
            {
                _toggleBtn.IsEnabled = false;
                _statusText.Text = "正在停止服务端...";
                _statusText.Foreground = Brushes.Orange;
                await EmbeddedServer.StopAsync();
                _statusText.Text = "服务端：已停止";
                _statusText.Foreground = Brushes.Gray;
                _toggleBtn.Content = "启动服务端";
                _toggleBtn.IsEnabled = true;
                return;
            }

            _toggleBtn.IsEnabled = false;
            _statusText.Text = "正在启动服务端...";
            _statusText.Foreground = Brushes.Orange;
            try
            {
                await EmbeddedServer.StartAsync();
            }
            catch (Exception ex)
            {
                // The exception text is shown and the button is re-enabled with its label
                // unchanged.
                _statusText.Text = "启动失败：" + ex.Message + "\n（若非端口占用，请查看 Logs 目录下的日志排查）";
                _statusText.Foreground = Brushes.Red;
                _toggleBtn.IsEnabled = true;
                return;
            }

            _statusText.Text = "服务端已启动，正在等待响应...";
            _statusText.Foreground = Brushes.Orange;

            bool up = false;
            // Each attempt waits one second before pinging, so the first check comes a second
            // after StartAsync returns. A timeout is reported after about 30 seconds plus the time
            // the pings take.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(1000);
                if (await ApiClient.PingAsync()) { up = true; break; }
            }
            if (up)
            {
                _statusText.Text = "服务端：运行中 (http://127.0.0.1:5000)";
                _statusText.Foreground = Brushes.Green;
                _toggleBtn.Content = "停止服务端";
            }
            else
            {
                // On timeout the label still reads start. A later click still acts on
                // EmbeddedServer.IsRunning.
                _statusText.Text = "启动超时，请查看 Logs 目录日志。";
                _statusText.Foreground = Brushes.Red;
            }
            _toggleBtn.IsEnabled = true;
        }

        /// <summary>检查开机自启注册表项是否存在</summary>
        private static bool IsAutoStartEnabled()
        {
            try
            {
                // The key is opened read-only. A missing key, a missing value or any exception all
                // count as disabled.
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegKey, false);
                return key?.GetValue(AutoStartRegValue) != null;
            }
            catch { return false; }
        }

        /// <summary>写入/删除开机自启注册表项</summary>
        private static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegKey, true);
                // If the Run key cannot be opened for writing, nothing is changed.
                if (key == null) return;
                if (enable)
                {
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    // The path is quoted so that a path containing spaces is read as one command.
                    if (!string.IsNullOrEmpty(exePath))
                        key.SetValue(AutoStartRegValue, $"\"{exePath}\"");
                }
                else
                {
                    // Unchecking when no entry exists does nothing and raises no error.
                    key.DeleteValue(AutoStartRegValue, throwOnMissingValue: false);
                }
            }
            catch { /* 忽略权限不足等异常 */ }
        }
    }
}
