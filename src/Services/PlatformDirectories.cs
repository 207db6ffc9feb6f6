using System.IO;

namespace WelnoZa.Core.Services;

/// <summary>Cartelle per utente dell'applicazione.</summary>
public static class PlatformDirectories
{
    /// <summary>
    /// %APPDATA%\WelnoZa on Windows; $XDG_CONFIG_HOME/WelnoZa (or ~/.config/WelnoZa) elsewhere.
    /// The base folder is created when missing (a fresh account has no ~/.config yet); the WelnoZa
    /// directory is not created here.
    /// </summary>
    public static string GetAppDataPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "WelnoZa");
}
