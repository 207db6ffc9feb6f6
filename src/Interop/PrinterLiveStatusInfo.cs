namespace WelnoZa.UI.Interop;

/// <summary>Gravità dello stato live di una stampante (colore del badge).</summary>
public enum PrinterStatusSeverity
{
    Ready,
    Busy,
    Warning,
    Error,
}

/// <summary>
/// Stato live di una stampante e del primo lavoro attivo nella sua coda. Pages are 0 when the
/// spooler does not report them.
/// </summary>
public sealed record PrinterLiveStatusInfo(
    PrinterStatusSeverity Severity,
    string ShortLabel,
    string TooltipDetails,
    int ActiveJobsCount,
    uint ActiveJobId,
    string ActiveJobDocument,
    uint ActiveJobPagesPrinted,
    uint ActiveJobTotalPages,
    bool IsHardwarePrinting);
