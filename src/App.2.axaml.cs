using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using Avalonia.Markup.Xaml;
using WelnoZa.UI.Views;
using WelnoZa.UI.ViewModels;

namespace WelnoZa.UI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Window setup runs only under the classic desktop lifetime. The base call still runs for any
    /// lifetime.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            
            // Read saved window size
            int savedWidth = 1100;
            int savedHeight = 750;
            // Falls back to 1100x750 when the file is absent, isn't "width,height" (e.g.
            // "1280,800"), or either side falls outside 300..10000. Any I/O error also keeps the
            // defaults.
            try
            {
                string dataDir = WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath();
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
                string sizePath = Path.Combine(dataDir, "window_size.txt");
                if (File.Exists(sizePath))
                {
                    var parts = (File.ReadAllText(sizePath) ?? "").Trim().Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int parsedWidth) && int.TryParse(parts[1], out int parsedHeight))
                    {
                        if (parsedWidth >= 300 && parsedWidth <= 10000 && parsedHeight >= 300 && parsedHeight <= 10000)
                        {
                            savedWidth = parsedWidth;
                            savedHeight = parsedHeight;
                        }
                    }
                }
            }
            catch { }

            var mainWindowWrapper = new MainWindow
            {
                DataContext = new MainViewModel(),
                Width = savedWidth,
                Height = savedHeight
            };
            
            // Persist window size
            mainWindowWrapper.SizeChanged += (_, _) =>
            {
                var live = mainWindowWrapper.DataContext as WelnoZa.UI.ViewModels.MainViewModel;
                live?.Publish(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "window_size.txt", $"{mainWindowWrapper.Width},{mainWindowWrapper.Height}");
            };
            
            // Persist window position through window events
            mainWindowWrapper.PositionChanged += (sender, args) =>
            {
                if (sender is MainWindow mw)
                {
                    var live = mw.DataContext as WelnoZa.UI.ViewModels.MainViewModel;
                    live?.Publish(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "window_pos.txt", $"{args.Point.X},{args.Point.Y}");
                }
            };

            desktop.MainWindow = mainWindowWrapper;
            
            // Read saved window position from disk file and override auto Center position
            var db = WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath();
            var posFile = System.IO.Path.Combine(db, "window_pos.txt");
            if (File.Exists(posFile))
            {
                var pts = System.IO.File.ReadAllText(posFile)?.Split(',');
                if (pts != null && pts.Length == 2 && int.TryParse(pts[0], out int x) && int.TryParse(pts[1], out int y))
                {
                    // Manual is needed here, otherwise the startup location setting would replace
                    // the assigned Position.
                    mainWindowWrapper.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
                    mainWindowWrapper.Position = new Avalonia.PixelPoint(x, y);
                }
            }
            
            // Close the wrapper process whose id was recorded on disk
            string pidFile = WelnoZa.Core.Services.PlatformDirectories.Combine(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "wrapper_pid.txt");
            if (File.Exists(pidFile))
            {
                try
                {
                    var pidStr = (File.ReadAllText(pidFile) ?? "").Trim();
                    if (int.TryParse(pidStr, out int wrapperPid))
                    {
                        // GetProcessById throws if no process has that id, and the outer catch
                        // absorbs it. In that case the pid file is kept, because it is deleted
                        // only after Kill returns.
                        using var proc = Process.GetProcessById(wrapperPid);
                        proc.Kill();
                        try { File.Delete(pidFile); } catch { }
                    }
                }
                catch { }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Removes every DataAnnotations validator from the global binding plugins. ToArray takes a
    /// copy first so the collection isn't changed while it's being enumerated.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
