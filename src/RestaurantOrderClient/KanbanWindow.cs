/*
 * Shows a kitchen board window that lists orders, each with a button that moves the order to its
 * next status. Orders flow from ApiClient.GetOrdersAsync through RefreshAsync into BuildList,
 * which rebuilds the whole list on the UI thread. A refresh runs when the window opens, every
 * three seconds on a timer, on each SignalR push and after each button click. The status line
 * reports whether the hub started, and polling keeps running either way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using RestaurantOrderClient.Models;

namespace RestaurantOrderClient
{
    public class KanbanWindow : Window
    {
        /// <summary>
        /// Holds one bordered row per order and is cleared and refilled on every refresh.
        /// </summary>
        private readonly StackPanel _list;
        private readonly TextBlock _statusText;
        /// <summary>
        /// Stays null until StartAsync runs, which is why the Closed handler uses null-conditional
        /// calls.
        /// </summary>
        private HubConnection? _hub;
        private DispatcherTimer? _timer;

        public KanbanWindow()
        {
            Title = "厨房看板";
            Width = 540;
            Height = 620;

            var root = new DockPanel();

            _statusText = new TextBlock { Margin = new Thickness(12), Text = "连接中...", Foreground = Brushes.Gray };
            DockPanel.SetDock(_statusText, Dock.Top);

            var scroller = new ScrollViewer { Margin = new Thickness(12, 0, 12, 12) };
            _list = new StackPanel { Spacing = 10 };
            scroller.Content = _list;

            root.Children.Add(_statusText);
            root.Children.Add(scroller);
            Content = root;

            // The start sequence runs when the window opens (a window itself never raises
            // AttachedToVisualTree), so the first load happens once the window is shown.
            Opened += async (_, _) => await StartAsync();
            // Closing stops the polling timer and the hub, so a closed board fetches nothing more.
            Closed += (_, _) => { _timer?.Stop(); _hub?.StopAsync(); };
        }

        private async Task StartAsync()
        {
            // The first load is awaited before the timer or the hub exists, so the board shows
            // data before either can trigger a refresh.
            await RefreshAsync();

            // 轮询兜底
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += async (_, _) => await RefreshAsync();
            _timer.Start();

            ConnectSignalR();
        }

        private void ConnectSignalR()
        {
            try
            {
                _hub = new HubConnectionBuilder()
                    .WithUrl("http://127.0.0.1:5000/hubs/order")
                    .WithAutomaticReconnect()
                    .Build();

                // The handler is registered before StartAsync is called, so it is in place once
                // the connection is up.
                _hub.On("ReceiveOrderUpdate", new Action<object>(_ =>
                {
                    // The pushed order is ignored; the push only triggers a full refetch on the UI
                    // thread.
                    Dispatcher.UIThread.Post(async () => await RefreshAsync());
                }));

                // The start is not awaited, and its continuation may run off the UI thread, so the
                // status line is updated through the dispatcher. A faulted start leaves only
                // polling active.
                _ = _hub.StartAsync().ContinueWith(t =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _statusText.Text = t.IsFaulted ? "实时未连接，已切换为轮询模式" : "实时已连接（SignalR）+ 轮询兜底";
                        _statusText.Foreground = t.IsFaulted ? Brushes.Orange : Brushes.Green;
                    });
                });
            }
            catch (Exception ex)
            {
                // Catches only exceptions thrown while the connection is being built or started; a
                // failure of the start task itself is reported by the continuation above.
                _statusText.Text = $"实时连接异常：{ex.Message}（轮询兜底仍可用）";
                _statusText.Foreground = Brushes.Orange;
            }
        }

        private async Task RefreshAsync()
        {
            var orders = await ApiClient.GetOrdersAsync();
            // The fetch may resume off the UI thread, so BuildList is marshalled to the dispatcher
            // before it touches any controls.
            await Dispatcher.UIThread.InvokeAsync(() => BuildList(orders));
        }

        private void BuildList(System.Collections.Generic.List<OrderDto> orders)
        {
            _list.Children.Clear();
            if (orders.Count == 0)
            {
                _list.Children.Add(new TextBlock { Text = "暂无订单", Foreground = Brushes.Gray, Margin = new Thickness(4) });
                return;
            }

            foreach (var o in orders)
            {
                var items = o.Items != null && o.Items.Any()
                    ? string.Join("、", o.Items.Select(i => $"{i.DishName} ×{i.Quantity}"))
                    : "（无明细）";
                // Statuses 0 to 2 advance by one, for example 1 gives 2. Status 3 or higher gives
                // -1, which disables the button below.
                var nextStatus = o.Status < 3 ? o.Status + 1 : -1;
                var actionText = o.Status switch { 0 => "接单", 1 => "完成", 2 => "收款", _ => "已支付" };

                // 左侧：订单信息列
                var info = new StackPanel { Spacing = 4 };
                info.Children.Add(new TextBlock { Text = $"订单 #{o.Id} · 桌号 {o.TableNumber}", FontWeight = FontWeight.Bold, FontSize = 14 });
                info.Children.Add(new TextBlock { Text = $"状态：{AppConfig.StatusText(o.Status)} · 金额 ¥{o.TotalAmount:F2}" });
                info.Children.Add(new TextBlock { Text = items, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });

                // 右侧按钮
                var advanceBtn = new Button
                {
                    Content = actionText,
                    IsEnabled = nextStatus >= 0,
                    Width = 80,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The handler captures this iteration's order and nextStatus. The refresh that
                // follows rebuilds the row, so the button's enabled state comes from the order's
                // new status.
                advanceBtn.Click += async (_, _) =>
                {
                    // 点击后立刻禁用
                    advanceBtn.IsEnabled = false;
                    await ApiClient.UpdateStatusAsync(o.Id, nextStatus);
                    await RefreshAsync();
                };

                // Grid 布局：左栏自适应内容，右列占剩余空间
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // 自适应内容
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });   // 占剩余空间
                Grid.SetColumn(info, 0);
                Grid.SetColumn(advanceBtn, 1);

                row.Children.Add(info);
                row.Children.Add(advanceBtn);

                // Rows are appended in the order the API returned them.
                _list.Children.Add(new Border
                {
                    Padding = new Thickness(10),
                    Background = Brushes.LightGray,
                    CornerRadius = new CornerRadius(6),
                    Child = row
                });
            }
        }
    }
}
