/*
 * Builds a receipt-printer settings window that loads the Printer section of appsettings.json
 * beside the executable, lets the user pick either a local queue printer or a network IP and port,
 * and writes the choice back. The constructor builds every control, fills them through the static
 * Read helpers, and then calls LoadPrinters and ApplyTypeVisibility to settle the visible panel
 * and the status line. The type combo's index is the one switch that decides which panel shows,
 * what Save writes and which helper TestPrint sends to. Scanning and test printing run their
 * helper calls on Task.Run and report each outcome in the shared status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantOrderServer.Services;

namespace RestaurantOrderClient
{
    /// <summary>
    /// 打印机设置窗口：仅支持「小票打印机」，ESC/POS 指令直连出纸。
    /// 两种连接方式：Windows 队列里的本机小票机（含已添加),或局域网小票机（IP:9100）。
    /// 写入 appsettings.json 的 Printer 节（Type / Name / Ip / Port），保存后立即生效。
    /// </summary>
    public class SettingsWindow : Window
    {
        /// <summary>
        /// Index 0 means the local Windows queue and index 1 means the network printer. IsNetwork,
        /// ApplyTypeVisibility, Save and the constructor all depend on this order of the two items.
        /// </summary>
        private readonly ComboBox _typeBox;
        private readonly StackPanel _localPanel;
        private readonly ComboBox _printerBox;
        private readonly StackPanel _networkPanel;
        private readonly TextBox _ipBox;
        private readonly TextBox _portBox;
        private readonly Button _scanBtn;
        private readonly ListBox _scanResults;
        private readonly CheckBox _autoOrderBox;
        private readonly CheckBox _autoCheckoutBox;
        /// <summary>
        /// Every action overwrites this text and its colour, so only the latest message is shown.
        /// </summary>
        private readonly TextBlock _statusText;

        public SettingsWindow()
        {
            Title = "打印机设置";
            Width = 540;
            Height = 460;

            var root = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };

            root.Children.Add(new TextBlock
            {
                Text = "小票打印机设置（仅支持热敏小票机，ESC/POS 指令出纸）：",
                TextWrapping = TextWrapping.Wrap
            });

            root.Children.Add(new TextBlock { Text = "打印机类型：", Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            _typeBox = new ComboBox { Width = 500, Height = 36 };
            _typeBox.ItemsSource = new List<string> { "本地打印机（连接在本机 Windows 打印队列，含已添加的网打）", "网络打印机（按 IP 直连，无需安装驱动）" };
            _typeBox.SelectionChanged += (_, _) => ApplyTypeVisibility();
            root.Children.Add(_typeBox);

            _localPanel = new StackPanel { Spacing = 8 };
            _localPanel.Children.Add(new TextBlock { Text = "选择本机 Windows 打印机：" });
            _printerBox = new ComboBox { Width = 360, Height = 36, PlaceholderText = "未检测到打印机，请先在 Windows 安装" };
            var refreshBtn = new Button { Content = "刷新列表", Height = 36, Width = 110 };
            // Refresh reads the saved name from the file, not the combo's current selection. When
            // a name is saved, an unsaved pick is replaced by the saved one.
            refreshBtn.Click += (_, _) => LoadPrinters(ReadCurrentPrinterName());
            var rowLocal = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            rowLocal.Children.Add(_printerBox);
            rowLocal.Children.Add(refreshBtn);
            _localPanel.Children.Add(rowLocal);
            root.Children.Add(_localPanel);

            _networkPanel = new StackPanel { Spacing = 8 };
            _networkPanel.Children.Add(new TextBlock { Text = "网络小票机 IP 与端口（默认 9100，多数热敏机开放此端口直连）：", TextWrapping = TextWrapping.Wrap });
            _ipBox = new TextBox { Width = 240, Height = 36, Watermark = "例如 192.168.1.100" };
            // The constructor later overwrites this with the saved port, or with 9100 again.
            _portBox = new TextBox { Width = 110, Height = 36, Watermark = "端口", Text = "9100" };
            var rowNet = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            rowNet.Children.Add(_ipBox);
            rowNet.Children.Add(_portBox);
            _networkPanel.Children.Add(rowNet);
            _scanBtn = new Button { Content = "搜索局域网打印机", Height = 36, Width = 200 };
            _scanBtn.Click += async (_, _) => await ScanLan();
            _networkPanel.Children.Add(_scanBtn);
            _scanResults = new ListBox { Height = 90, Width = 500 };
            _scanResults.SelectionChanged += (_, _) =>
            {
                // 选中扫描结果自动填入 IP
                if (_scanResults.SelectedItem is string ip)
                {
                    _ipBox.Text = ip;
                    // The port is filled only when it is empty, so a port the user already typed
                    // is kept when an IP is picked.
                    if (string.IsNullOrWhiteSpace(_portBox.Text))
                        _portBox.Text = "9100";
                }
            };
            _networkPanel.Children.Add(_scanResults);
            root.Children.Add(_networkPanel);

            _autoOrderBox = new CheckBox
            {
                Content = "下单自动打印（提交订单即打印 压桌单/前台留存/后厨单）",
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                IsChecked = true
            };
            root.Children.Add(_autoOrderBox);

            _autoCheckoutBox = new CheckBox
            {
                Content = "清台自动打印（结账时自动打印 结账单）",
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                IsChecked = true
            };
            root.Children.Add(_autoCheckoutBox);

            var save = new Button { Content = "保存", Width = 120, Height = 36 };
            save.Click += (_, _) => Save();
            var test = new Button { Content = "测试打印", Width = 120, Height = 36 };
            test.Click += async (_, _) => await TestPrint();
            var rowBtn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            rowBtn.Children.Add(save);
            rowBtn.Children.Add(test);
            root.Children.Add(rowBtn);

            _statusText = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            root.Children.Add(_statusText);

            Content = root;

            // Any saved type other than Network, in any letter case, selects the local panel. This
            // includes a missing or unreadable file. ApplyTypeVisibility also runs explicitly at
            // the end of the constructor, so panel visibility matches the loaded type.
            _typeBox.SelectedIndex = ReadCurrentType().Equals("Network", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _ipBox.Text = ReadCurrentIp();
            _portBox.Text = ReadCurrentPort()?.ToString() ?? "9100";
            _autoOrderBox.IsChecked = ReadCurrentBool("AutoPrintOnOrder", defaultVal: true);
            _autoCheckoutBox.IsChecked = ReadCurrentBool("AutoPrintOnCheckout", defaultVal: true);
            // LoadPrinters is the last call that sets the status text, so the window opens showing
            // the detected-printer count.
            LoadPrinters(ReadCurrentPrinterName());
            ApplyTypeVisibility();
        }

        private void ApplyTypeVisibility()
        {
            bool network = _typeBox.SelectedIndex == 1;
            _localPanel.IsVisible = !network;
            _networkPanel.IsVisible = network;
        }

        private void LoadPrinters(string current)
        {
            var list = RawPrinterHelper.GetInstalledPrinters();
            // The count is taken before the saved name is inserted, so the status reports only
            // printers actually found. For example, if A and B are found and C is saved, the list
            // is C, A, B, C is selected, and the text reports 2.
            var installed = list.Count;
            // A saved printer that no longer appears is put first, so the selection still shows it
            // instead of switching to another printer.
            if (!string.IsNullOrWhiteSpace(current) && !list.Contains(current))
                list.Insert(0, current);
            _printerBox.ItemsSource = list;
            if (!string.IsNullOrWhiteSpace(current))
                _printerBox.SelectedItem = current;
            else if (list.Count > 0)
                _printerBox.SelectedIndex = 0;

            if (installed == 0)
            {
                _statusText.Text = "未检测到本地打印机。若使用网络小票机，请在上方选「网络打印机」并填写 IP，或点「搜索局域网打印机」。";
                _statusText.Foreground = Brushes.OrangeRed;
            }
            else
            {
                _statusText.Text = $"检测到 {installed} 台本机打印机，选择一台后点「保存」。";
                _statusText.Foreground = Brushes.Gray;
            }
        }

        private async Task ScanLan()
        {
            // An empty, non-numeric, zero or negative port falls back to 9100. Values above 65535
            // are not rejected here, unlike in Save.
            var port = int.TryParse(_portBox.Text?.Trim(), out var p) && p > 0 ? p : 9100;
            // Disabling the button stops a second scan from starting while one runs. The finally
            // block re-enables it even when the scan throws.
            _scanBtn.IsEnabled = false;
            _statusText.Text = $"正在扫描局域网（端口 {port}）…请稍候";
            _statusText.Foreground = Brushes.Gray;
            try
            {
                // The scan runs off the UI thread. The await resumes in the UI context, so the
                // list and status can be updated directly.
                var found = await Task.Run(() => NetworkPrinterHelper.ScanLanAsync(port, 350));
                // Each scan replaces the list. The items are IP strings, which the constructor's
                // selection handler copies into the IP box.
                _scanResults.ItemsSource = found;
                if (found.Count == 0)
                {
                    _statusText.Text = "未扫描到开放该端口的设备。请确认打印机已开机联网，或直接在上方手动填写 IP。";
                    _statusText.Foreground = Brushes.OrangeRed;
                }
                else
                {
                    _statusText.Text = $"扫描到 {found.Count} 个可能的小票机，点击列表中的 IP 即可填入。";
                    _statusText.Foreground = Brushes.Green;
                }
            }
            catch (Exception ex)
            {
                _statusText.Text = "扫描失败：" + ex.Message + "（可手动填写 IP）";
                _statusText.Foreground = Brushes.Red;
            }
            finally
            {
                _scanBtn.IsEnabled = true;
            }
        }

        private bool IsNetwork() => _typeBox.SelectedIndex == 1;

        private string SelectedPrinter() => _printerBox.SelectedItem as string ?? "";

        private void Save()
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // Save never creates the file, so when it is missing nothing is written.
            if (!File.Exists(configPath))
            {
                _statusText.Text = "未找到 appsettings.json，无法保存。";
                _statusText.Foreground = Brushes.Red;
                return;
            }

            try
            {
                var json = JObject.Parse(File.ReadAllText(configPath));
                // A missing Printer section, or one that is not an object, is replaced by a new
                // empty object on the root. Other sections of the file stay untouched.
                if (json["Printer"] is not JObject printer)
                {
                    printer = new JObject();
                    json["Printer"] = printer;
                }

                // These exact strings are what ReadCurrentType compares against when the window
                // opens again.
                var type = IsNetwork() ? "Network" : "Windows";
                printer["Type"] = type;
                // The encoding is always written as GBK, the same encoding BuildTestTicket uses
                // for its text.
                printer["Encoding"] = "GBK";
                // A null check state is saved as true, which matches the defaults used when
                // reading.
                printer["AutoPrintOnOrder"] = _autoOrderBox.IsChecked ?? true;
                printer["AutoPrintOnCheckout"] = _autoCheckoutBox.IsChecked ?? true;

                if (type == "Network")
                {
                    var ip = _ipBox.Text?.Trim() ?? "";
                    // The port must be from 1 to 65535. Anything else, for example 70000 or
                    // letters, is saved as 9100.
                    var port = int.TryParse(_portBox.Text?.Trim(), out var pVal) && pVal > 0 && pVal <= 65535 ? pVal : 9100;
                    printer["Ip"] = ip;
                    printer["Port"] = port;
                    printer["Name"] = "";
                    // So far the fields are set only on the in-memory object. Returning here,
                    // before WriteAllText, leaves the file unchanged.
                    if (string.IsNullOrWhiteSpace(ip))
                    {
                        _statusText.Text = "请填写网络打印机 IP（或先用「搜索局域网打印机」）。";
                        _statusText.Foreground = Brushes.OrangeRed;
                        return;
                    }
                }
                else
                {
                    // Local mode writes only Name, so a previously saved Ip and Port stay in the
                    // file. Network mode, by contrast, blanks Name.
                    var printerName = SelectedPrinter().Trim();
                    printer["Name"] = printerName;
                    if (string.IsNullOrWhiteSpace(printerName))
                    {
                        _statusText.Text = "请选择一台本机打印机。";
                        _statusText.Foreground = Brushes.OrangeRed;
                        return;
                    }
                }

                // The whole document is rewritten with indentation. Read, parse or write errors
                // land in the catch below, which turns the status red.
                File.WriteAllText(configPath, json.ToString(Formatting.Indented));

                var target = IsNetwork()
                    ? $"网络打印机 {printer["Ip"]}:{printer["Port"]}"
                    : $"本机打印机「{printer["Name"]}」";
                _statusText.Text = $"已保存：{target}（立即生效）。";
                _statusText.Foreground = Brushes.Green;
            }
            catch (Exception ex)
            {
                _statusText.Text = "保存失败：" + ex.Message;
                _statusText.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Sends using the values currently in the controls, not the saved file, so a setup can be
        /// tested before Save.
        /// </summary>
        private async Task TestPrint()
        {
            _statusText.Text = "正在发送测试页…";
            _statusText.Foreground = Brushes.Gray;
            try
            {
                // The ticket is built before the mode check, so a failure while encoding is
                // reported through the same catch as a send failure.
                var ticket = BuildTestTicket();

                if (IsNetwork())
                {
                    var ip = _ipBox.Text?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(ip))
                    {
                        _statusText.Text = "请先填写网络打印机 IP（或搜索后点选）。";
                        _statusText.Foreground = Brushes.OrangeRed;
                        return;
                    }
                    // This uses the same fallback as ScanLan: an unparsable or non-positive port
                    // becomes 9100.
                    var port = int.TryParse(_portBox.Text?.Trim(), out var p) && p > 0 ? p : 9100;
                    await Task.Run(() => NetworkPrinterHelper.SendBytesToPrinter(ip, port, ticket));
                    _statusText.Text = $"已向「{ip}:{port}」发送测试，请查看是否出纸。";
                }
                else
                {
                    var name = SelectedPrinter().Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        _statusText.Text = "请先在上方选择一台本机打印机再测试。";
                        _statusText.Foreground = Brushes.OrangeRed;
                        return;
                    }
                    await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(name, ticket));
                    _statusText.Text = "已向「" + name + "」发送测试，请查看是否出纸。";
                }

                // Only the two successful branches reach here. Early returns for missing input
                // keep their orange colour.
                _statusText.Foreground = Brushes.Green;
            }
            catch (Exception ex)
            {
                _statusText.Text = "测试打印失败：" + ex.Message;
                _statusText.Foreground = Brushes.Red;
            }
        }

        /// <summary>生成 ESC/POS 测试小票（GBK 中文 + 常用指令 + 切纸）。</summary>
        private static byte[] BuildTestTicket()
        {
            // On .NET Core and later, GetEncoding("GBK") needs the code-pages provider to be
            // registered first.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var gbk = System.Text.Encoding.GetEncoding("GBK");
            using var ms = new MemoryStream();
            // W appends raw command bytes and T appends GBK-encoded text to the same stream. Call
            // order is therefore the order the printer receives them.
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            void T(string s) { var b = gbk.GetBytes(s); ms.Write(b, 0, b.Length); }

            W(new byte[] { 27, 64 });                 // 初始化
            W(new byte[] { 27, 97, 1 });               // 居中
            W(new byte[] { 29, 33, 0x11 });            // 大号
            T("示例餐厅\n");
            W(new byte[] { 29, 33, 0x00 });            // 正常
            T("打印测试\n");
            T("--------------------------------\n");
            W(new byte[] { 27, 97, 0 });               // 左对齐
            // The printed time comes from the local clock when the ticket is built.
            T($"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
            T("如能看到本单，说明打印机连接正常。\n");
            W(new byte[] { 27, 97, 1 });               // 居中
            T("\n示例餐厅点餐系统\n");
            W(new byte[] { 10, 10, 10, 10 });          // 进纸
            W(new byte[] { 29, 86, 0x01 });            // 切纸
            return ms.ToArray();
        }

        // 读取当前配置（展示当前保存的类型、名称、IP、端口及开关）
        private static JObject? LoadConfig()
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // A missing file and unparsable JSON both yield null, so every reader falls back to
            // its default instead of throwing.
            if (!File.Exists(configPath)) return null;
            try { return JObject.Parse(File.ReadAllText(configPath)); }
            catch { return null; }
        }

        private static string ReadCurrentType()
        {
            var j = LoadConfig();
            // Each reader calls LoadConfig itself, so the file is read and parsed again for every
            // value.
            return j?["Printer"]?["Type"]?.ToString() ?? "Windows";
        }

        private static string ReadCurrentPrinterName()
        {
            var j = LoadConfig();
            return j?["Printer"]?["Name"]?.ToString() ?? "";
        }

        private static string ReadCurrentIp()
        {
            var j = LoadConfig();
            return j?["Printer"]?["Ip"]?.ToString() ?? "";
        }

        private static int? ReadCurrentPort()
        {
            var j = LoadConfig();
            // A missing or non-integer Port gives null, and the constructor then shows 9100.
            return int.TryParse(j?["Printer"]?["Port"]?.ToString(), out var p) ? p : null;
        }

        private static bool ReadCurrentBool(string key, bool defaultVal)
        {
            var j = LoadConfig();
            var val = j?["Printer"]?[key]?.ToString();
            // JSON booleans become True or False strings, which bool.TryParse reads regardless of
            // case. Anything else, for example "yes", gives the default.
            return val != null && bool.TryParse(val, out var b) ? b : defaultVal;
        }
    }
}
