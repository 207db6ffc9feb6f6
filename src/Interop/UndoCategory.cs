namespace WelnoZa.UI.Interop;

/// <summary>Categoria di una voce di annullamento (una per interruttore UndoTrack* delle impostazioni).</summary>
public enum UndoCategory
{
    Removals,
    Reorder,
    Copies,
    Color,
    LinksAndLocks,
    Pages,
}
