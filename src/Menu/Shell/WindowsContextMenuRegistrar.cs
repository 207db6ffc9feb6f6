using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WelnoZa.UI.Menu.Shell;

/// <summary>
/// Voce "Stampa con WelnoZa" nel menu del tasto destro di Esplora risorse (per i tipi supportati e
/// per le cartelle) e collegamento "Invia a → WelnoZa". Per utente (HKCU), senza privilegi di
/// amministratore. Off Windows nothing is registered.
/// </summary>
internal static class WindowsContextMenuRegistrar
{
    private const string NomeVerbo = "WelnoZa";
    private const string Etichetta = "Stampa con WelnoZa";
    private const string ChiaveCartelle = @"Software\Classes\Directory\shell\" + NomeVerbo;

    private static string ChiaveEstensione(string estensione) =>
        @"Software\Classes\SystemFileAssociations\" + estensione + @"\shell\" + NomeVerbo;

    private static string PercorsoInviaA() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), NomeVerbo + ".lnk");

    private static string Eseguibile => Environment.ProcessPath ?? "";

    private static string Comando => $"\"{Eseguibile}\" \"%1\"";

    /// <summary>True when the folder verb is registered; cmd is its command line.</summary>
    public static bool IsRegistrato(out string cmd)
    {
        cmd = "";
        if (!OperatingSystem.IsWindows()) return false;
        using var chiave = Registry.CurrentUser.OpenSubKey(ChiaveCartelle + @"\command");
        cmd = chiave?.GetValue(null) as string ?? "";
        return cmd.Length > 0;
    }

    public static void Registra(IEnumerable<string> estensioni)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var estensione in estensioni)
            ScriviVerbo(ChiaveEstensione(estensione));
        ScriviVerbo(ChiaveCartelle);
        CreaCollegamentoInviaA();
    }

    public static void Rimuovi(IEnumerable<string> estensioni)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var estensione in estensioni)
            Registry.CurrentUser.DeleteSubKeyTree(ChiaveEstensione(estensione), false);
        Registry.CurrentUser.DeleteSubKeyTree(ChiaveCartelle, false);
        try { File.Delete(PercorsoInviaA()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>After the program has moved, rewrites the registration with the current path.</summary>
    public static void AggiornaPercorsoSeRegistrato(IEnumerable<string> estensioni)
    {
        if (!OperatingSystem.IsWindows() || !IsRegistrato(out var cmd)) return;
        if (!string.Equals(cmd, Comando, StringComparison.OrdinalIgnoreCase))
            Registra(estensioni);
    }

    /// <summary>
    /// The verb sits at the top of the menu; MultiSelectModel Player lets a selection of any size
    /// start one process per item, which the single-instance pipe gathers into one window.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void ScriviVerbo(string percorsoChiave)
    {
        using var verbo = Registry.CurrentUser.CreateSubKey(percorsoChiave);
        verbo.SetValue(null, Etichetta);
        verbo.SetValue("Icon", Eseguibile);
        verbo.SetValue("Position", "Top");
        verbo.SetValue("MultiSelectModel", "Player");
        using var comando = verbo.CreateSubKey("command");
        comando.SetValue(null, Comando);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(IntPtr file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription(IntPtr name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(IntPtr args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out ushort hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation(IntPtr iconPath, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>"Invia a → WelnoZa": a shortcut to the program in the user's SendTo folder.</summary>
    [SupportedOSPlatform("windows")]
    private static void CreaCollegamentoInviaA()
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(Eseguibile);
            link.SetDescription(Etichetta);
            link.SetIconLocation(Eseguibile, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(PercorsoInviaA(), true);
        }
        finally
        {
            Marshal.ReleaseComObject(link);
        }
    }
}
