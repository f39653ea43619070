/*
 * Shows a small form prefilled from the current store settings and writes the edited values back
 * through its own StoreSettingsService. The status line under the Save button reports the outcome
 * by its text and colour. A blank name is refused, and a blank logo falls back to the default file
 * name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RestaurantOrderServer.Services;

namespace RestaurantOrderClient
{
    /// <summary>店铺设置窗口：店铺名称与小票 Logo 文件，保存到运行目录下的 store.json。</summary>
    public class StoreSettingsWindow : Window
    {
        /// <summary>
        /// A separate instance from the singleton the embedded server registers; this window reads
        /// and writes through it directly.
        /// </summary>
        private readonly StoreSettingsService _service = new();
        private readonly TextBox _nameBox;
        private readonly TextBox _logoBox;
        private readonly TextBlock _statusText;

        public StoreSettingsWindow()
        {
            Title = "店铺设置";
            Width = 480;
            Height = 300;

            // Read once when the window is built, so the boxes show the values at opening and are
            // not refreshed later.
            var settings = _service.Get();
            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };

            panel.Children.Add(new TextBlock { Text = "店铺名称（显示在小票抬头与主界面标题）：" });
            _nameBox = new TextBox { Height = 36, Watermark = "例如 示例餐厅", Text = settings.StoreName };
            panel.Children.Add(_nameBox);

            panel.Children.Add(new TextBlock { Text = "Logo 图片文件（放在程序目录下，例如 storelogo.png）：", Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            _logoBox = new TextBox { Height = 36, Watermark = "storelogo.png", Text = settings.LogoFile };
            panel.Children.Add(_logoBox);

            var saveBtn = new Button { Content = "保存", Width = 120, Height = 36 };
            // Save runs synchronously on the UI thread when the button is clicked.
            saveBtn.Click += (_, _) => Save();
            panel.Children.Add(saveBtn);

            _statusText = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap, Text = "修改店铺名称后，重新打开主界面即显示新名称。" };
            panel.Children.Add(_statusText);

            Content = panel;
        }

        private void Save()
        {
            // A null Text counts as empty, and trimming means a name of only spaces is refused as
            // blank.
            var name = (_nameBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                _statusText.Text = "请填写店铺名称再保存。";
                _statusText.Foreground = Brushes.OrangeRed;
                return;
            }
            var logo = (_logoBox.Text ?? "").Trim();
            // Any exception from writing the settings is shown in the status line rather than
            // thrown out of the click handler.
            try
            {
                // For example, a logo box holding "  " trims to "" and is saved as
                // "storelogo.png".
                _service.Save(new StoreSettings { StoreName = name, LogoFile = logo.Length == 0 ? "storelogo.png" : logo });
                _statusText.Text = "✓ 已保存店铺设置。";
                _statusText.Foreground = Brushes.Green;
            }
            catch (Exception ex)
            {
                _statusText.Text = "保存失败：" + ex.Message;
                _statusText.Foreground = Brushes.Red;
            }
        }
    }
}
