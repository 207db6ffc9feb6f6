/*
 * Holds state for the page-selection preview grid. PageSelEntry records a source page index, its
 * rotation and whether it is included, which defaults to true. PageSelectorCardVisual bundles the
 * controls and transforms of one card with its sizes and a callback that redraws it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace WelnoZa.UI.Views;

/// <summary>Selezione pagina in griglia anteprima.</summary>
internal sealed class PageSelEntry
{
    public int    OrigPageIdx  { get; set; }
    public ushort RotationDeg  { get; set; }
    public bool   Selected     { get; set; } = true;
}

internal sealed class PageSelectorCardVisual
{
    public required int SlotIndex { get; init; }
    public required double RawWidth { get; init; }
    public required double RawHeight { get; init; }
    /// <summary>
    /// The raw sizes are fixed at creation, while the aspect sizes and VisualAngle stay settable,
    /// so a card can be reshaped or re-rotated without rebuilding its controls.
    /// </summary>
    public required double AspectWidth { get; set; }
    public required double AspectHeight { get; set; }
    public required StackPanel ItemPanel { get; init; }
    public required TranslateTransform SlotShiftTx { get; init; }
    public required Grid SlotContainer { get; init; }
    public required Border PageShadowShell { get; init; }
    public required Border PageClip { get; init; }
    public required Control PageContentHost { get; init; }
    public Image? PageImage { get; init; }
    public RotateTransform? SheetRotateTx { get; init; }
    public double VisualAngle { get; set; }
    public Border? RotationBadge { get; init; }
    public TextBlock? RotationBadgeText { get; init; }
    public required Action RefreshAppearance { get; init; }
}
