/*
 * Sets the working directory to the application's base directory, so relative file paths resolve
 * beside the executable wherever it is launched from.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace RestaurantOrderClient
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            System.IO.Directory.SetCurrentDirectory(System.AppContext.BaseDirectory);
            var builder = BuildAvaloniaApp();
            var lifetime = new ClassicDesktopStyleApplicationLifetime();
            // Avalonia then runs with the classic desktop lifetime, and its exit code becomes the
            // process exit code.
            builder.SetupWithLifetime(lifetime);
            return lifetime.Start(args);
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
        }
    }
}
