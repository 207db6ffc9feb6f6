using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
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

    /// <summary>
    /// A left click as a person makes it: press and release with no frame drawn between them. The
    /// headless helpers draw one after the press, and on a busy machine that frame can outlast the
    /// delay after which a held press becomes a drag or a hold; so both go straight to the window.
    /// </summary>
    public static void Clic(TopLevel finestra, Point punto, RawInputModifiers mod = RawInputModifiers.None)
    {
        var impl = typeof(HeadlessWindowExtensions).GetMethod("GetImpl", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [finestra])!;
        var tipo = impl.GetType().GetInterface("IHeadlessWindow")!;
        foreach (var evento in new[] { "MouseDown", "MouseUp" })
            tipo.GetMethod(evento)!.Invoke(impl, [punto, MouseButton.Left, mod]);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }
}
