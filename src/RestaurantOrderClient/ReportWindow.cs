/*
 * Shows a daily report fetched through ApiClient: the date, total revenue and order count at the
 * top, and a numbered dish ranking in a scroll area below. RefreshAsync fetches the report and
 * hands it to BuildReport on the UI thread. This runs when the window opens and on each click of
 * the refresh button.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RestaurantOrderClient.Models;

namespace RestaurantOrderClient
{
    public class ReportWindow : Window
    {
        private readonly TextBlock _summary;
        private readonly StackPanel _ranking;
        private readonly TextBlock _statusText;

        public ReportWindow()
        {
            Title = "日报表";
            Width = 460;
            Height = 560;

            var root = new DockPanel();
            var top = new StackPanel { Margin = new Avalonia.Thickness(12), Spacing = 8 };
            DockPanel.SetDock(top, Dock.Top);

            _statusText = new TextBlock { Text = "加载中...", Foreground = Brushes.Gray };
            _summary = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold };
            var refreshBtn = new Button { Content = "刷新", HorizontalAlignment = HorizontalAlignment.Left, Width = 90 };
            refreshBtn.Click += async (_, _) => await RefreshAsync();

            top.Children.Add(_statusText);
            top.Children.Add(_summary);
            top.Children.Add(refreshBtn);

            var scroll = new ScrollViewer { Margin = new Avalonia.Thickness(12, 0, 12, 12) };
            _ranking = new StackPanel { Spacing = 6 };
            scroll.Content = _ranking;

            root.Children.Add(top);
            root.Children.Add(scroll);
            Content = root;

            // Loads when the window opens; a window itself never raises AttachedToVisualTree.
            Opened += async (_, _) => await RefreshAsync();
        }

        /// <summary>拉取最新日报与菜品排行并刷新界面。</summary>
        public async Task RefreshAsync()
        {
            var report = await ApiClient.GetDailyReportAsync();
            // BuildReport changes controls, so it goes through the UI dispatcher whichever thread
            // the fetch resumes on.
            await Dispatcher.UIThread.InvokeAsync(() => BuildReport(report));
        }

        private void BuildReport(DailyReportDto? report)
        {
            // On failure only the status line changes. The previous summary and ranking stay
            // visible.
            if (report == null)
            {
                _statusText.Text = "获取报表失败（服务端未启动或网络异常）"; _statusText.Foreground = Brushes.Red;
                return;
            }
            _statusText.Text = "日期：" + report.Date; _statusText.Foreground = Brushes.Gray;
            // F2 gives two decimals, so a revenue of 128.5 shows as ¥128.50.
            _summary.Text = $"总营收：¥{report.TotalRevenue:F2}    订单数：{report.OrderCount}";

            // Clearing first keeps repeated refreshes from appending a second copy of the list.
            _ranking.Children.Clear();
            _ranking.Children.Add(new TextBlock { Text = "菜品销量排行", FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 6, 0, 2) });
            if (report.DishRanking == null || report.DishRanking.Count == 0)
            {
                _ranking.Children.Add(new TextBlock { Text = "（暂无销量数据）", Foreground = Brushes.Gray });
                return;
            }
            // Ranks start at 1 and follow the order the list arrives in. No sorting is done here.
            int i = 1;
            foreach (var d in report.DishRanking)
            {
                _ranking.Children.Add(new TextBlock { Text = $"{i}. {d.DishName} —— 销量 {d.Quantity}，营收 ¥{d.Revenue:F2}" });
                i++;
            }
        }
    }
}
