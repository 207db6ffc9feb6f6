namespace WelnoZa.UI.Views;

/// <summary>Interruttori di progettazione del motore di trascinamento.</summary>
internal static class MotoreTrascinamento
{
    /// <summary>When true the drag morph jumps straight to its end state (design preview).</summary>
    internal static readonly bool DebugDesignPreview = false;
}
