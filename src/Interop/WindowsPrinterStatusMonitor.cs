/*
 * Reads a printer's live state from the Windows spooler and turns it into a badge severity, short
 * label and tooltip, or deletes the jobs in its queue. Both public calls open a printer handle by
 * name, read the job list through the shared two-pass EnumJobs helper and close the handle in a
 * finally block. QueryStatus also reads the printer's status bits and combines them with the first
 * unfinished job's status in a fixed priority chain.
 */
using System.Runtime.InteropServices;

namespace WelnoZa.UI.Interop;

/// <summary>
/// Stato live di una stampante dallo spooler di Windows (winspool: OpenPrinter, GetPrinter,
/// EnumJobs, SetJob). Off Windows there is no spooler to ask: the printer reads as ready and no job
/// is cancelled.
/// </summary>
internal static unsafe partial class WindowsPrinterStatusMonitor
{
    /// <summary>
    /// Bits of the printer's dwStatus word; several may be set at once.
    /// </summary>
    private const uint PRINTER_STATUS_PAUSED = 0x1;
    private const uint PRINTER_STATUS_ERROR = 0x2;
    private const uint PRINTER_STATUS_PAPER_JAM = 0x8;
    private const uint PRINTER_STATUS_PAPER_OUT = 0x10;
    private const uint PRINTER_STATUS_MANUAL_FEED = 0x20;
    private const uint PRINTER_STATUS_PAPER_PROBLEM = 0x40;
    private const uint PRINTER_STATUS_OFFLINE = 0x80;
    private const uint PRINTER_STATUS_OUTPUT_BIN_FULL = 0x800;
    private const uint PRINTER_STATUS_NOT_AVAILABLE = 0x1000;
    private const uint PRINTER_STATUS_TONER_LOW = 0x20000;
    private const uint PRINTER_STATUS_NO_TONER = 0x40000;
    private const uint PRINTER_STATUS_USER_INTERVENTION = 0x100000;
    private const uint PRINTER_STATUS_DOOR_OPEN = 0x400000;

    /// <summary>
    /// Bits of a job's Status word; DELETING, DELETED, PRINTED and COMPLETE mark jobs treated as
    /// finished.
    /// </summary>
    private const uint JOB_STATUS_ERROR = 0x2;
    private const uint JOB_STATUS_DELETING = 0x4;
    private const uint JOB_STATUS_OFFLINE = 0x20;
    private const uint JOB_STATUS_PAPEROUT = 0x40;
    private const uint JOB_STATUS_PRINTED = 0x80;
    private const uint JOB_STATUS_DELETED = 0x100;
    private const uint JOB_STATUS_COMPLETE = 0x1000;
    /// <summary>
    /// Command for SetJob that removes a job from the queue.
    /// </summary>
    private const uint JOB_CONTROL_DELETE = 5;

    /// <summary>JOB_INFO_1W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JOB_INFO_1
    {
        /// <summary>
        /// The layout must match the native struct, because LeggiLavori reads entries by casting
        /// the raw buffer.
        /// </summary>
        public uint JobId;
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    [LibraryImport("winspool.drv", EntryPoint = "OpenPrinterW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [LibraryImport("winspool.drv")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ClosePrinter(IntPtr printer);

    [LibraryImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetPrinter(IntPtr printer, uint level, byte* buffer, uint bufferSize, out uint needed);

    [LibraryImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumJobs(IntPtr printer, uint firstJob, uint noJobs, uint level, byte* buffer, uint bufferSize, out uint needed, out uint returned);

    [LibraryImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetJob(IntPtr printer, uint jobId, uint level, IntPtr job, uint command);

    public static PrinterLiveStatusInfo QueryStatus(string printer)
    {
        if (!OperatingSystem.IsWindows())
            return new PrinterLiveStatusInfo(PrinterStatusSeverity.Ready, "Pronta", printer, 0, 0u, "", 0u, 0u, false);
        // A name the spooler cannot open is reported as an Error badge, not thrown.
        if (!OpenPrinter(printer, out var h, IntPtr.Zero))
            return new PrinterLiveStatusInfo(PrinterStatusSeverity.Error, "Non disponibile", printer + "\nLo spooler non trova la stampante.", 0, 0u, "", 0u, 0u, false);
        // The finally closes the handle on every path, including exceptions from the job read.
        try
        {
            uint stato = LeggiStatoStampante(h);
            // Jobs already deleting, deleted, printed or complete are dropped, so only outstanding
            // work counts.
            var lavori = LeggiLavori(h)
                .Where(j => (j.Status & (JOB_STATUS_DELETING | JOB_STATUS_DELETED | JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE)) == 0)
                .ToList();
            // With no jobs left this is the default Lavoro: JobId, pages and Status 0 and a null
            // document, turned into "" next.
            var primo = lavori.FirstOrDefault();
            string documento = primo.Documento ?? "";
            // Only this first job's status joins the printer bits in the chain below, tried in
            // order with the first match winning: a paused printer that is also low on toner reads
            // "In pausa", and with no flag set any remaining job gives Busy "In stampa".
            uint statoLavoro = primo.Status;

            (PrinterStatusSeverity gravita, string etichetta) =
                (stato & PRINTER_STATUS_OFFLINE) != 0 || (statoLavoro & JOB_STATUS_OFFLINE) != 0 ? (PrinterStatusSeverity.Error, "Offline")
                : (stato & PRINTER_STATUS_PAPER_JAM) != 0 ? (PrinterStatusSeverity.Error, "Carta inceppata")
                : (stato & PRINTER_STATUS_PAPER_OUT) != 0 || (statoLavoro & JOB_STATUS_PAPEROUT) != 0 ? (PrinterStatusSeverity.Error, "Carta esaurita")
                : (stato & PRINTER_STATUS_NO_TONER) != 0 ? (PrinterStatusSeverity.Error, "Toner esaurito")
                : (stato & PRINTER_STATUS_DOOR_OPEN) != 0 ? (PrinterStatusSeverity.Error, "Sportello aperto")
                : (stato & PRINTER_STATUS_NOT_AVAILABLE) != 0 ? (PrinterStatusSeverity.Error, "Non disponibile")
                : (stato & (PRINTER_STATUS_ERROR | PRINTER_STATUS_USER_INTERVENTION)) != 0 || (statoLavoro & JOB_STATUS_ERROR) != 0 ? (PrinterStatusSeverity.Error, "Errore")
                : (stato & PRINTER_STATUS_PAUSED) != 0 ? (PrinterStatusSeverity.Warning, "In pausa")
                : (stato & PRINTER_STATUS_TONER_LOW) != 0 ? (PrinterStatusSeverity.Warning, "Toner scarso")
                : (stato & (PRINTER_STATUS_PAPER_PROBLEM | PRINTER_STATUS_MANUAL_FEED | PRINTER_STATUS_OUTPUT_BIN_FULL)) != 0 ? (PrinterStatusSeverity.Warning, "Controllare la carta")
                : lavori.Count > 0 ? (PrinterStatusSeverity.Busy, "In stampa")
                : (PrinterStatusSeverity.Ready, "Pronta");

            // For printer "P" with two jobs, the first on "a.pdf", the tooltip is "P", "In
            // stampa", "Lavori in coda: 2", "In corso: a.pdf" on separate lines.
            string dettagli = printer + "\n" + etichetta
                + (lavori.Count > 0 ? $"\nLavori in coda: {lavori.Count}" : "")
                + (documento.Length > 0 ? $"\nIn corso: {documento}" : "");
            // IsHardwarePrinting is true just when an unfinished job remains; the pages come from
            // the first job and are 0 without one.
            return new PrinterLiveStatusInfo(gravita, etichetta, dettagli, lavori.Count, primo.JobId, documento,
                primo.PagesPrinted, primo.TotalPages, lavori.Count > 0);
        }
        finally
        {
            ClosePrinter(h);
        }
    }

    /// <summary>Deletes every job in the printer's spooler queue; returns how many were removed.</summary>
    public static int CancelActiveJobs(string printer)
    {
        // Returns 0 both off Windows and when the printer cannot be opened.
        if (!OperatingSystem.IsWindows() || !OpenPrinter(printer, out var h, IntPtr.Zero)) return 0;
        try
        {
            int rimossi = 0;
            // Unlike QueryStatus, no status filter is applied: every listed job gets a delete
            // request.
            foreach (var lavoro in LeggiLavori(h))
            {
                // Level 0 with no info struct sends the command alone; only accepted deletions are
                // counted.
                if (SetJob(h, lavoro.JobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE))
                    rimossi++;
            }
            return rimossi;
        }
        finally
        {
            ClosePrinter(h);
        }
    }

    /// <summary>PRINTER_INFO_6.dwStatus; 0 when it cannot be read.</summary>
    private static uint LeggiStatoStampante(IntPtr h)
    {
        // If GetPrinter fails, stato keeps its 0, which sets no flag and so reads as Ready unless
        // jobs are queued.
        uint stato = 0;
        GetPrinter(h, 6, (byte*)&stato, sizeof(uint), out _);
        return stato;
    }

    /// <summary>
    /// Copy of the JOB_INFO_1 fields that outlives the pinned buffer.
    /// </summary>
    private readonly record struct Lavoro(uint JobId, uint Status, string Documento, uint PagesPrinted, uint TotalPages);

    /// <summary>The job strings point into the buffer, so they are copied while it is pinned.</summary>
    private static List<Lavoro> LeggiLavori(IntPtr h)
    {
        var lavori = new List<Lavoro>();
        // First pass with no buffer only reports the bytes needed for up to 255 jobs starting at
        // position 0.
        EnumJobs(h, 0, 255, 1, null, 0, out uint necessari, out _);
        // An empty queue needs no bytes, so an empty list is returned.
        if (necessari == 0) return lavori;
        var buffer = new byte[necessari];
        fixed (byte* p = buffer)
        {
            // If the second pass fails, for example because the queue grew past the measured size,
            // the list comes back empty.
            if (!EnumJobs(h, 0, 255, 1, p, necessari, out _, out uint letti)) return lavori;
            // The entries sit at the start of the buffer; the strings they point to follow later
            // in the same buffer.
            var voci = (JOB_INFO_1*)p;
            for (int i = 0; i < letti; i++)
            {
                var j = voci[i];
                // A job with no document name gets "".
                string documento = j.pDocument != IntPtr.Zero ? Marshal.PtrToStringUni(j.pDocument) ?? "" : "";
                lavori.Add(new Lavoro(j.JobId, j.Status, documento, j.PagesPrinted, j.TotalPages));
            }
        }
        return lavori;
    }
}
