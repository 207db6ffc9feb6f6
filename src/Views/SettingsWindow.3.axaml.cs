using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelnoZa.UI.Views;

public partial class SettingsWindow : AcrylicModalWindow
{
    private async System.Threading.Tasks.Task EseguiResetEChiudiAsync()
    {
        await _owner.EseguiResetDiFabbricaAsync();

        await Task.Delay(260);

        // The reset button is disarmed after the reset and the 260 ms pause, just before the
        // window closes.
        DisarmaTastoResetApp();
        Close();
    }

    public void AggiornaControlli()
    {
        if (_owner == null) return;
        // Handlers that watch these controls should check this flag, so that filling them from the
        // settings does not write the same values back. The finally block clears it even if a step
        // throws.
        _syncingControls = true;
        try
        {
            BtnThemeLight.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "Light");
            BtnThemeDark.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "Dark");
            BtnThemeSystem.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "System");

            ChkRememberWindow.IsChecked = _owner.Settings.RememberWindow;
            ChkRememberPrintSettings.IsChecked = _owner.Settings.RememberPrintSettings;

            ChkHdrGammaFix.IsChecked = _owner.Settings.AutoHdrGammaFix;
            AggiornaBadgeStatoHdrModale();
            AggiornaBadgeStatoContextMenuModale();

            ChkConfirmDuplicateFiles.IsChecked = _owner.Settings.ConfirmDuplicateFiles;
            ChkConfirmCloseWithQueue.IsChecked = _owner.Settings.ConfirmCloseWithQueue;

            SwShowSheetRange.IsChecked = _owner.Settings.ShowSheetRangeSelector;
            SwShowQuality.IsChecked = _owner.Settings.ShowQualitySelector;
            SwShowMediaType.IsChecked = _owner.Settings.ShowMediaTypeSelector;

            // Verifica abilitazione dinamica Fronte-Retro
            bool singolaUniversaleAttiva = MainWindow.IsFormatoSingoloAuto(_owner.FormatoCarta);
            bool frontRetroSupportato = _owner.StampanteSupportaDuplex;
            // Booklet mode needs duplex, so the switch is enabled only when the printer supports
            // duplex and the automatic single-sheet format is not selected. Its checked state is
            // still loaded from the owner while it is disabled.
            bool abilitaFrontRetroCompletamente = !singolaUniversaleAttiva && frontRetroSupportato;

            SwOpuscolo.IsEnabled = abilitaFrontRetroCompletamente;
            SwOpuscolo.IsChecked = _owner.ModalitaOpuscolo;
            SwCrociniTaglio.IsChecked = _owner.StampaCrociniTaglio;

            BtnScalaFit.Classes.Set("toggle-active", _owner.ModalitaScala == "fit");
            BtnScalaActual.Classes.Set("toggle-active", _owner.ModalitaScala == "actual");
            BtnScalaFill.Classes.Set("toggle-active", _owner.ModalitaScala == "fill");

            // Margine e feedback
            TxtMargineMm.Text = $"{Math.Round(_owner.MargineMm)} mm";
            // The margin is a float, so the presets are matched within 0.1 mm. For example, 4.95
            // lights the 5 mm button.
            BtnMargineZero.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 0f) < 0.1f);
            BtnMargine5.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 5f) < 0.1f);
            BtnMargine10.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 10f) < 0.1f);

            // Cluster Sicurezza & Annulla
            int minuti = Math.Clamp(_owner.Settings.TrashRetentionMinutes, 1, 30);
            int items = Math.Clamp(_owner.Settings.TrashMaxItems, 1, 20);
            TxtTrashMinutes.Text = $"{minuti} min";
            TxtTrashMaxItems.Text = items == 1 ? "1 file" : $"{items} file";

            SwUndoRemovals.IsChecked = _owner.Settings.UndoTrackRemovals;
            SwUndoReorder.IsChecked = _owner.Settings.UndoTrackReorder;
            SwUndoCopies.IsChecked = _owner.Settings.UndoTrackCopies;
            SwUndoColor.IsChecked = _owner.Settings.UndoTrackColor;
            SwUndoLinks.IsChecked = _owner.Settings.UndoTrackLinksAndLocks;
            SwUndoPages.IsChecked = _owner.Settings.UndoTrackPages;
        }
        finally
        {
            _syncingControls = false;
        }
    }

    public void AggiornaSoloBadgeHdr()
    {
        AggiornaBadgeStatoHdrModale();
    }

    private void RicostruisciSwatchAccentoModale()
    {
        if (_owner == null) return;
        // A missing accent falls back to the default blue.
        string spec = _owner.Settings.AccentColor?.Trim() ?? "#0067C0";
        Color colore = MainWindow.RisolviColoreAccento(spec);
        Color comp = MainWindow.CalcolaColoreSecondarioArmonico(colore);

        // Stroke dinamico in base al tema visivo attuale (Chiaro / Scuro)
        Color themeActiveBase = Colors.White;
        // The swatch border takes the window background tone, white in light mode and dark slate
        // in dark mode.
        if (ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark)
        {
            themeActiveBase = Color.FromRgb(30, 35, 46);
        }

        Color borderPrimario = themeActiveBase;

        DotAccentPrimaryPreview.Background = new SolidColorBrush(colore, 1.0);
        DotAccentPrimaryPreview.BorderBrush = new SolidColorBrush(borderPrimario, 1.0);

        DotAccentSecondaryPreview.Background = new SolidColorBrush(comp, 1.0);
        DotAccentSecondaryPreview.BorderBrush = new SolidColorBrush(borderPrimario, 1.0);

        // The "Windows" spec follows the system accent, so the label names the resolved colour
        // rather than the spec.
        if (spec.Equals("Windows", StringComparison.OrdinalIgnoreCase))
        {
            string colorName = MainWindow.NomeColoreLeggibile(colore);
            TxtAccentPickerLabel.Text = $"Windows ({colorName})";
        }
        else
        {
            // When no palette entry matches, Array.Find returns a default entry with no name, and
            // the label falls back to the colour name plus its hex value, such as "(#0067C0)".
            var entry = Array.Find(MainWindow.PaletteAccenti, p => p.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase));
            string hexSpec = $"#{colore.R:X2}{colore.G:X2}{colore.B:X2}";
            TxtAccentPickerLabel.Text = !string.IsNullOrEmpty(entry.Nome) ? entry.Nome : $"{MainWindow.NomeColoreLeggibile(colore)} ({hexSpec})";
        }
    }
}
