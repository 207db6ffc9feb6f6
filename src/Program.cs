/*
 * Enforces a single running instance and passes file or folder paths to it. Main normalizes the
 * command-line paths and creates a named mutex; if another process already holds it, the paths are
 * sent over a named pipe and the process exits. The first instance queues its paths in a locked
 * list, starts a background pipe server and runs the Avalonia desktop lifetime. Paths arriving
 * later go to the ExternalPathsReceived subscriber if there is one, otherwise into the same list,
 * which PrelevaPercorsiAvvioIniziali drains. On shutdown, cancelling the token stops the pipe
 * thread.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System;
using Avalonia;

namespace WelnoZa.UI;

sealed class Program
{
    private const string SingleInstanceMutexName = @"Local\WelnoZa_SingleInstance_Mutex_v1";
    private const string SingleInstancePipeName = "WelnoZa_SingleInstance_Pipe_v1";
    private const string ActivateSentinel = "__WELNOZA_ACTIVATE__";
    /// <summary>
    /// Guards InitialStartupPaths, which Main, the pipe thread and the drain method all touch from
    /// different threads.
    /// </summary>
    private static readonly object StartupPathsLock = new();
    private static readonly List<string> InitialStartupPaths = new();
    /// <summary>Riferimento alle opzioni Win32 per configurazioni a runtime (es. HDR).</summary>
    private static Win32PlatformOptions? _win32Options;

    /// <summary>
    /// Consente di cambiare a runtime la composizione HDR nativa (scRGB su BackBuffer swapchain Win11).
    /// </summary>
    public static bool TryConfigureNativeHdrGpu(bool? setValue, out bool currentEnabled)
    {
        // An out parameter must be assigned before any return, so it is set first.
        currentEnabled = false;
        // Returns false when the Win32 options were never captured. Stock Avalonia 12.1.6 has no
        // scRGB composition switch in Win32PlatformOptions, so the native HDR path is never
        // available and the caller keeps the software gamma path.
        if (_win32Options == null) return false;
        return false;
    }

    /// <summary>
    /// Raised on the background pipe thread, not the UI thread. The list can be empty when a second
    /// instance only asked for activation, so subscribers should treat any call as an activation
    /// signal.
    /// </summary>
    public static event Action<IReadOnlyList<string>>? ExternalPathsReceived;

    /// <summary>
    /// The list is copied and then cleared under the lock, so each path is handed out once and a
    /// second call returns an empty list until more arrive.
    /// </summary>
    public static List<string> PrelevaPercorsiAvvioIniziali()
    {
        lock (StartupPathsLock)
        {
            var paths = new List<string>(InitialStartupPaths);
            InitialStartupPaths.Clear();
            return paths;
        }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        var startupFromArgs = NormalizzaPercorsiDaArgomenti(args);
        // initiallyOwned is true, so primaIstanza comes back false only when another process
        // already created a mutex with this name.
        using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var primaIstanza);
        if (!primaIstanza)
        {
            InviaPercorsiAIstanzaAttiva(startupFromArgs);
            return;
        }

        // Paths are queued before the pipe server and the UI start, so the app can drain them on
        // startup.
        if (startupFromArgs.Count > 0)
        {
            lock (StartupPathsLock)
                InitialStartupPaths.AddRange(startupFromArgs);
        }

        using var pipeCts = new CancellationTokenSource();
        AvviaServerPipeIstanzaSingola(pipeCts.Token);

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Cancelling stops the pending WaitForConnectionAsync on the pipe thread. Errors from
            // ReleaseMutex are ignored so shutdown still completes.
            pipeCts.Cancel();
            try { singleInstanceMutex.ReleaseMutex(); } catch { }
        }
    }

    /// <summary>Configurazione Avalonia (usata anche dal designer). Cattura le opzioni Win32.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // A fresh options object is stored on each call so TryConfigureNativeHdrGpu sees the one
        // actually passed to the builder.
        _win32Options = new Win32PlatformOptions();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(_win32Options)
            .LogToTrace();
    }

    /// <summary>
    /// Keeps only arguments that name an existing file or folder, returned as full paths without
    /// duplicates. For example, the argument "C:" loses its quotes, becomes C:\ on Windows, passes
    /// the existence check and is resolved to a full path.
    /// </summary>
    private static List<string> NormalizzaPercorsiDaArgomenti(string[] args)
    {
        var startupPaths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var token = raw.Trim();
            while (token.StartsWith('"'))
                token = token[1..];
            while (token.EndsWith('"'))
                token = token[..^1];
            token = token.Trim();
            // A bare drive letter such as C: means the current directory on that drive, so a
            // separator is appended to make it the drive root.
            if (token.Length == 2 && char.IsLetter(token[0]) && token[1] == ':')
                token += Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(token))
                continue;
            if (!File.Exists(token) && !Directory.Exists(token))
                continue;
            var full = Path.GetFullPath(token);
            // The set ignores case, so two arguments that resolve to the same path in different
            // casing are kept once.
            if (!seen.Add(full))
                continue;
            startupPaths.Add(full);
        }

        return startupPaths;
    }

    private static void InviaPercorsiAIstanzaAttiva(List<string> paths)
    {
        // Paths are joined with newlines. With no paths, the sentinel is sent instead so the
        // running instance still gets a wake-up.
        string payload = paths.Count > 0
            ? string.Join('\n', paths)
            : ActivateSentinel;
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        // Each attempt waits up to 120 ms to connect and sleeps 90 ms after a failure. All 25
        // attempts therefore take about 5 seconds before the process gives up silently.
        for (int attempt = 0; attempt < 25; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    SingleInstancePipeName,
                    PipeDirection.Out,
                    PipeOptions.None);
                client.Connect(120);
                client.Write(payloadBytes, 0, payloadBytes.Length);
                client.Flush();
                return;
            }
            catch
            {
                Thread.Sleep(90);
            }
        }
    }

    private static void AvviaServerPipeIstanzaSingola(CancellationToken ct)
    {
        // Each loop pass creates a new server instance, serves one client until it closes its end,
        // then disposes it and waits again.
        var thread = new Thread(() =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        SingleInstancePipeName,
                        PipeDirection.In,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    // Blocks until a client connects. Cancellation surfaces as
                    // OperationCanceledException, which ends the loop.
                    server.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
                    // ReadToEnd returns only after the client closes the pipe, so one connection
                    // carries exactly one payload.
                    using var reader = new StreamReader(server, Encoding.UTF8, false, -1, true);
                    var raw = reader.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    // Splitting on both CR and LF also handles CRLF-separated payloads. Rows are
                    // not trimmed or normalized again.
                    var rows = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    var received = new List<string>();
                    foreach (var row in rows)
                    {
                        if (string.Equals(row, ActivateSentinel, StringComparison.Ordinal))
                            continue;
                        // Existence is checked again on receipt because the sender's check
                        // happened in another process, possibly earlier.
                        if (!File.Exists(row) && !Directory.Exists(row))
                            continue;
                        received.Add(row);
                    }

                    // Copying the delegate to a local keeps the null check and the call consistent
                    // if a subscriber detaches in between.
                    var handler = ExternalPathsReceived;
                    if (handler != null)
                        handler(received);
                    else if (received.Count > 0)
                    {
                        lock (StartupPathsLock)
                            InitialStartupPaths.AddRange(received);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Other errors are retried after 50 ms unless shutdown has started.
                    if (ct.IsCancellationRequested)
                        break;
                    Thread.Sleep(50);
                }
            }
        })
        {
            // A background thread does not keep the process alive after the UI lifetime ends.
            IsBackground = true,
            Name = "WelnoZa.SingleInstancePipe",
        };
        thread.Start();
    }
}
