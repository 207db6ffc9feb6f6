using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WelnoZa.Tests.TestApp))]

namespace WelnoZa.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The windows save settings as they go: each run keeps them in a folder of its own, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("welnoza-config-").FullName);
        return AppBuilder.Configure<WelnoZa.UI.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

public static class Ciclo
{
    // Syncs run on worker threads, timers and animations on the render timer: both need the loop to run.
    public static void Attendi(Func<bool> condizione, int ms = 10000)
    {
        var fine = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condizione() && DateTime.UtcNow < fine)
        {
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.MainLoop(new CancellationTokenSource(15).Token);
        }
    }
}
