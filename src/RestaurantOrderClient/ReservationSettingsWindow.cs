/*
 * Edits the Vps section of appsettings.json, which sits beside the executable, and offers two
 * network checks. The constructor builds the controls with placeholder defaults and then
 * overwrites them from the file through the Read helpers. Each helper reparses the file through
 * LoadConfig and falls back to a default when the file, section or key is missing or unreadable.
 * The test button sends a GET with the store key straight to the entered address; the sync button
 * first probes a local service on port 5000 and only then asks it to push the menu. Save merges
 * the entered values into the existing JSON and rewrites the file, and all three actions report
 * through one shared status line.
 */
using System;
using System.IO;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RestaurantOrderClient
{
    /// <summary>公网预定（VPS 云端同步）设置窗口：填写预订域名 / 门店 KEY，保存到 appsettings.json 的 Vps 节。</summary>
    public class ReservationSettingsWindow : Window
    {
        private readonly CheckBox _enabledBox;
        private readonly TextBox _baseUrlBox;
        private readonly TextBox _storeKeyBox;
        private readonly TextBox _intervalBox;
        private readonly Button _testBtn;
        private readonly Button _syncBtn;
        /// <summary>
        /// Shared by every action; whichever action finishes last decides the text and colour
        /// shown.
        /// </summary>
        private readonly TextBlock _statusText;

        public ReservationSettingsWindow()
        {
            Title = "公网预定设置（云端同步）";
            Width = 580;
            Height = 440;

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = "云端预订（扫码预订）对接设置：填写 VPS 预订域名与门店 KEY，启用后服务端会自动把菜单推到云端、并定时拉取顾客的预订。",
                TextWrapping = TextWrapping.Wrap
            });

            // This true is overwritten by ReadEnabled, which gives false when there is no config,
            // so a fresh install shows the box unchecked.
            _enabledBox = new CheckBox { Content = "启用云端同步（启用后服务端启动时会连接 VPS）", IsChecked = true };
            panel.Children.Add(_enabledBox);

            panel.Children.Add(new TextBlock { Text = "预订域名（VPS 公网地址，例如 https://reserve.example）：", Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            _baseUrlBox = new TextBox { Height = 36, Watermark = "https://your-domain.com", Text = "https://reserve.example" };
            panel.Children.Add(_baseUrlBox);

            panel.Children.Add(new TextBlock { Text = "门店 KEY（VPS 分配的 StoreKey）：", Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            _storeKeyBox = new TextBox { Height = 36, Watermark = "例如 YOUR-STORE-KEY" };
            panel.Children.Add(_storeKeyBox);

            panel.Children.Add(new TextBlock { Text = "拉取预订的轮询间隔（秒，默认 30）：", Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            _intervalBox = new TextBox { Height = 36, Watermark = "30", Text = "30" };
            panel.Children.Add(_intervalBox);

            _testBtn = new Button { Content = "测试连接", Width = 130, Height = 36 };
            // Both handlers catch their own exceptions and re-enable their button, so a failed
            // request only changes the status text.
            _testBtn.Click += async (_, __) => await TestConnection();

            _syncBtn = new Button { Content = "立即同步菜单", Width = 130, Height = 36 };
            _syncBtn.Click += async (_, __) => await PushMenuNow();

            var saveBtn = new Button { Content = "保存", Width = 130, Height = 36 };
            saveBtn.Click += (_, __) => Save();

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            btnRow.Children.Add(_testBtn);
            btnRow.Children.Add(_syncBtn);
            btnRow.Children.Add(saveBtn);
            panel.Children.Add(btnRow);

            _statusText = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(_statusText);

            Content = panel;

            // Runs after every control exists; each of the four reads parses the file again.
            _enabledBox.IsChecked = ReadEnabled();
            _baseUrlBox.Text = ReadBaseUrl();
            _storeKeyBox.Text = ReadKey();
            _intervalBox.Text = ReadInterval().ToString();
            _statusText.Text = "填写后点「保存」，重启服务端即生效；可先「测试连接」验证 VPS 与 KEY。「同步菜单」需先启动服务端。";
        }

        private async System.Threading.Tasks.Task TestConnection()
        {
            var baseUrl = (_baseUrlBox.Text ?? "").Trim().TrimEnd('/');
            var key = (_storeKeyBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(key))
            {
                _statusText.Text = "请先填写预订域名和门店 KEY。";
                _statusText.Foreground = Brushes.OrangeRed;
                return;
            }

            // Disabled while awaiting so a second click cannot start an overlapping test.
            _testBtn.IsEnabled = false;
            _statusText.Text = "正在测试连接 VPS…";
            _statusText.Foreground = Brushes.Gray;
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // The key goes in the X-Store-Key header; only 200 counts as success, 401 is
                    // reported as a bad key, and any other code, including other 2xx codes, is
                    // shown as a number.
                    var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/internal/reservations");
                    req.Headers.Add("X-Store-Key", key);
                    var resp = await client.SendAsync(req);
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        _statusText.Text = "✓ 连接成功，KEY 有效，可接收云端预订。";
                        _statusText.Foreground = Brushes.Green;
                    }
                    else if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        _statusText.Text = "✗ KEY 无效（VPS 返回 401），请核对门店 KEY。";
                        _statusText.Foreground = Brushes.OrangeRed;
                    }
                    else
                    {
                        _statusText.Text = $"VPS 返回 {(int)resp.StatusCode}，请确认 VPS 服务正常运行。";
                        _statusText.Foreground = Brushes.Orange;
                    }
                }
            }
            catch (Exception ex)
            {
                // DNS, TLS and refused connections land here, as does the 15 s timeout, which
                // HttpClient raises as a cancellation.
                _statusText.Text = "连接失败：" + ex.Message + "（请确认域名可达、网络通畅）。";
                _statusText.Foreground = Brushes.Red;
            }
            finally
            {
                _testBtn.IsEnabled = true;
            }
        }

        private async System.Threading.Tasks.Task PushMenuNow()
        {
            _syncBtn.IsEnabled = false;
            _statusText.Foreground = Brushes.Gray;

            // 先判断本地服务端是否运行（端口 5000），否则给明确提示
            try
            {
                // Any HTTP response, even an error status, counts as the service running; only an
                // exception such as a refused connection or the 3 s timeout stops the push.
                using (var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    await probe.GetAsync("http://127.0.0.1:5000/api/tables");
                }
            }
            catch
            {
                _statusText.Text = "⚠ 本地服务端未运行（端口 5000 无响应）。请先在主界面点击「启动服务端」，启动后再点此按钮同步菜单。";
                _statusText.Foreground = Brushes.OrangeRed;
                // This return sits outside the later try/finally, so the button must be re-enabled
                // here.
                _syncBtn.IsEnabled = true;
                return;
            }

            _statusText.Text = "正在推送菜单到云端…";
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    // The POST has no body and carries none of this window's fields, so what gets
                    // pushed depends on the local service, not on the text boxes.
                    var resp = await client.PostAsync("http://127.0.0.1:5000/api/sync/push-menu", null);
                    if (resp.IsSuccessStatusCode)
                    {
                        _statusText.Text = "✓ 已推送菜单到云端。顾客预订页现在可选菜。";
                        _statusText.Foreground = Brushes.Green;
                    }
                    else
                    {
                        _statusText.Text = $"推送失败 HTTP {(int)resp.StatusCode}（请确认 Vps 设置已保存且服务端已重启加载新配置）。";
                        _statusText.Foreground = Brushes.Orange;
                    }
                }
            }
            catch (Exception ex)
            {
                _statusText.Text = "推送失败：" + ex.Message;
                _statusText.Foreground = Brushes.Red;
            }
            finally
            {
                _syncBtn.IsEnabled = true;
            }
        }

        private void Save()
        {
            // The file is resolved against the executable's folder, not the working directory, and
            // must already exist; Save never creates it.
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path))
            {
                _statusText.Text = "未找到 appsettings.json，无法保存。";
                _statusText.Foreground = Brushes.Red;
                return;
            }
            try
            {
                var json = File.ReadAllText(path);
                var o = JObject.Parse(json);
                // Using as makes a Vps value that is not an object read as null, so it gets
                // replaced by a new empty object.
                var vps = o["Vps"] as JObject;
                if (vps == null)
                {
                    vps = new JObject();
                    o["Vps"] = vps;
                }

                var baseUrl = (_baseUrlBox.Text ?? "").Trim().TrimEnd('/');
                var key = (_storeKeyBox.Text ?? "").Trim();
                // On failure TryParse sets interval to 0, discarding the 30; the next check
                // restores it. Example: "abc" gives 0 and then 30, "-5" gives 30, "45" stays 45.
                var interval = 30;
                int.TryParse((_intervalBox.Text ?? "").Trim(), out interval);
                if (interval <= 0) interval = 30;

                // Checked after the file is parsed, so a malformed file reports a parse error
                // before empty fields are noticed.
                if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(key))
                {
                    _statusText.Text = "请填写预订域名和门店 KEY 再保存。";
                    _statusText.Foreground = Brushes.OrangeRed;
                    return;
                }

                // IsChecked is a nullable bool; comparing with true maps the indeterminate null
                // state to false.
                vps["Enabled"] = _enabledBox.IsChecked == true;
                vps["BaseUrl"] = baseUrl;
                vps["StoreKey"] = key;
                vps["PollIntervalSeconds"] = interval;

                // The whole document is rewritten: other sections are kept, but the file's
                // original layout is replaced by indented output.
                File.WriteAllText(path, o.ToString(Formatting.Indented));
                _statusText.Text = "✓ 已保存。重启服务端后生效（会自动把菜单同步到云端、并定时拉取预订）。";
                _statusText.Foreground = Brushes.Green;
            }
            catch (Exception ex)
            {
                _statusText.Text = "保存失败：" + ex.Message;
                _statusText.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Returns null for a missing file or invalid JSON, so the readers fall back to defaults
        /// instead of throwing inside the constructor.
        /// </summary>
        private static JObject? LoadConfig()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return null;
            try { return JObject.Parse(File.ReadAllText(path)); }
            catch { return null; }
        }

        private static bool ReadEnabled()
        {
            var o = LoadConfig();
            var v = o?["Vps"]?["Enabled"]?.ToString();
            // A JSON true becomes "True", which bool.TryParse accepts; anything unparsable reads
            // as disabled.
            return bool.TryParse(v, out var b) && b;
        }

        private static string ReadBaseUrl()
        {
            var o = LoadConfig();
            // This default matches the constructor's placeholder, so a missing key leaves the box
            // unchanged.
            return o?["Vps"]?["BaseUrl"]?.ToString() ?? "https://reserve.example";
        }

        private static string ReadKey()
        {
            var o = LoadConfig();
            return o?["Vps"]?["StoreKey"]?.ToString() ?? "";
        }

        private static int ReadInterval()
        {
            var o = LoadConfig();
            var v = o?["Vps"]?["PollIntervalSeconds"]?.ToString();
            // Non-integer or non-positive values fall back to 30, the same rule Save applies when
            // writing.
            return int.TryParse(v, out var i) && i > 0 ? i : 30;
        }
    }
}
