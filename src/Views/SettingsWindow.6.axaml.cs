using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Services;
using System;
using System.Text.Json;

namespace WelnoZa.UI.Views
{
    public partial class SettingsWindow : AcrylicModalWindow
    {
        /// <summary>
        /// Per-chip bookkeeping for a preset shown in the settings window; the chip border and its
        /// translate transform are kept together so the chip can be shifted without looking up its
        /// visual tree.
        /// </summary>
        private sealed class PresetChipVisual
        {
            public required int Index { get; init; }
            public required WelnoZaPreset Preset { get; init; }
            public required Border RootChip { get; init; }
            public required TranslateTransform ShiftTx { get; init; }
        }
    }
}
