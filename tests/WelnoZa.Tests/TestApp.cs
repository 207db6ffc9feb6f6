using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WelnoZa.Tests.TestApp))]

namespace WelnoZa.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<WelnoZa.UI.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
