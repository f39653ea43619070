/*
 * Sets up the Avalonia application. Initialize adds the Fluent theme, then global styles that give
 * text blocks, text boxes and buttons the Microsoft YaHei font. When framework initialization
 * completes, a desktop lifetime gets a new MainWindow.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace RestaurantOrderClient
{
    public class App : Application
    {
        public override void Initialize()
        {
            // 使用 Fluent 主题（XAML）
            Styles.Add(new FluentTheme());

            // 设置全局默认字体（微软雅黑），并应用于常见控件
            var yahei = new FontFamily("Microsoft YaHei");
            // Is<TextBlock> also matches types derived from TextBlock, while the OfType selectors
            // below match only the exact TextBox and Button types.
            Styles.Add(new Style(x => x.Is<Avalonia.Controls.TextBlock>())
            {
                Setters = { new Setter(Avalonia.Controls.TextBlock.FontFamilyProperty, yahei) }
            });
            Styles.Add(new Style(x => x.OfType<Avalonia.Controls.TextBox>())
            {
                Setters = { new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty, yahei) }
            });
            Styles.Add(new Style(x => x.OfType<Avalonia.Controls.Button>())
            {
                Setters = { new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty, yahei) }
            });
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other application lifetime, no main window is assigned.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
