using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using WelnoZa.UI.Controls;

namespace WelnoZa.UI.Views;

public partial class SettingsWindow : AcrylicModalWindow
{
    private void AggiornaBadgeStatoHdrModale()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        bool attiva = _owner.Settings.AutoHdrGammaFix;
        bool suMonitorHdr = _owner.HdrDetectedOnMonitor;
        bool nativoGpu = _owner.NativeHdrGpuForkAvailable;
        int bianco = (int)Math.Round(_owner.HdrSdrWhiteNits);

        Color cDot, cBg, cBorder, cText;

        // The four branches cover every combination of an HDR monitor and the AutoHdrGammaFix
        // setting. The GPU flag only changes the wording, not the colours. The white level is
        // rounded to whole nits for display.
        if (suMonitorHdr && attiva)
        {
            if (nativoGpu)
            {
                TxtStatoHdr.Text = $"HDR GPU scRGB ({bianco} nit) • Attivo";
                ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nModalità nativa GPU Direct3D 11 fp16 scRGB attiva con decodifica Gamma 2.2 pura (zero banding, compensazione software 8-bit disattivata).");
            }
            else
            {
                TxtStatoHdr.Text = $"HDR Software 8-bit ({bianco} nit) • Attiva";
                ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nPre-compensazione Gamma 2.2 software attiva su interfaccia e anteprime a schermo (i PDF esportati/stampati restano inalterati).");
            }
            cDot = Color.FromRgb(34, 197, 94);
            cBg = dark ? Color.FromArgb(46, 34, 197, 94) : Color.FromArgb(24, 22, 163, 74);
            cBorder = dark ? Color.FromArgb(120, 74, 222, 128) : Color.FromArgb(78, 22, 163, 74);
            cText = dark ? Color.FromRgb(187, 247, 208) : Color.FromRgb(21, 128, 61);
        }
        else if (suMonitorHdr && !attiva)
        {
            TxtStatoHdr.Text = nativoGpu ? $"HDR GPU ({bianco} nit) • Disattivo" : $"HDR attivo ({bianco} nit) • Disattiva";
            ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nSupporto HDR disattivato manualmente: spunta la casella per ripristinare la resa Gamma 2.2.");
            cDot = Color.FromRgb(245, 158, 11);
            cBg = dark ? Color.FromArgb(56, 255, 184, 77) : Color.FromArgb(28, 217, 119, 6);
            cBorder = dark ? Color.FromArgb(136, 255, 201, 102) : Color.FromArgb(90, 217, 119, 6);
            cText = dark ? Color.FromRgb(255, 228, 158) : Color.FromRgb(146, 64, 14);
        }
        else if (attiva)
        {
            TxtStatoHdr.Text = nativoGpu ? "Monitor SDR • Nativo (GPU HDR pronto)" : "Monitor SDR • In standby";
            ToolTip.SetTip(BadgeStatoHdr, nativoGpu
                ? "HDR di Windows attualmente spento: WelnoZa sta usando il percorso nativo SDR a zero overhead.\nLa pipeline GPU scRGB si attiverà automaticamente appena accendi l'HDR o sposti la finestra su un monitor HDR."
                : "HDR di Windows attualmente spento su questo schermo.\nLa compensazione si attiverà automaticamente appena abiliti l'HDR o sposti la finestra su un monitor HDR.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(34, 148, 163, 184) : Color.FromArgb(24, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(80, 148, 163, 184) : Color.FromArgb(65, 100, 116, 139);
            cText = dark ? Color.FromRgb(203, 213, 225) : Color.FromRgb(71, 85, 105);
        }
        else
        {
            TxtStatoHdr.Text = "Monitor SDR • Disattivo";
            ToolTip.SetTip(BadgeStatoHdr, "Monitor in modalità SDR e supporto HDR disattivato.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(30, 148, 163, 184) : Color.FromArgb(20, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(70, 148, 163, 184) : Color.FromArgb(55, 100, 116, 139);
            cText = dark ? Color.FromRgb(176, 186, 202) : Color.FromRgb(82, 94, 112);
        }

        // New brushes are built on every call, so a theme switch only needs this method to run
        // again.
        DotStatoHdr.Fill = new SolidColorBrush(cDot);
        BadgeStatoHdr.Background = new SolidColorBrush(cBg);
        BadgeStatoHdr.BorderBrush = new SolidColorBrush(cBorder);
        TxtStatoHdr.Foreground = new SolidColorBrush(cText);
    }

    private void AggiornaBadgeStatoContextMenuModale()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;

        // Outside Windows the checkbox is forced off and disabled, and the badge takes the neutral
        // grey style.
        if (!OperatingSystem.IsWindows())
        {
            // _syncContextMenuCheckbox is raised only around programmatic changes to the checkbox.
            // This lets code reading it tell these changes apart from user clicks.
            _syncContextMenuCheckbox = true;
            ChkContextMenu.IsChecked = false;
            ChkContextMenu.IsEnabled = false;
            _syncContextMenuCheckbox = false;
            TxtStatoContextMenu.Text = "Solo Windows";
            DotStatoContextMenu.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            BadgeStatoContextMenu.Background = new SolidColorBrush(dark ? Color.FromArgb(30, 148, 163, 184) : Color.FromArgb(20, 100, 116, 139));
            BadgeStatoContextMenu.BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(70, 148, 163, 184) : Color.FromArgb(55, 100, 116, 139));
            TxtStatoContextMenu.Foreground = new SolidColorBrush(dark ? Color.FromRgb(176, 186, 202) : Color.FromRgb(82, 94, 112));
            return;
        }

        // Installed state is read back from the registrar each time instead of being cached. The
        // command it returns is shown in the tooltip.
        bool attiva = WindowsContextMenuRegistrar.IsRegistrato(out string cmd);
        _syncContextMenuCheckbox = true;
        ChkContextMenu.IsEnabled = true;
        ChkContextMenu.IsChecked = attiva;
        _syncContextMenuCheckbox = false;

        Color cDot, cBg, cBorder, cText;

        if (attiva)
        {
            TxtStatoContextMenu.Text = "Attivo (Tasto destro + Invia a)";
            ToolTip.SetTip(BadgeStatoContextMenu, "Voce 'Stampa con WelnoZa' in cima al menu tasto destro e in 'Invia a → WelnoZa' (supporta selezioni multiple e cartelle).\nComando: " + cmd);
            cDot = Color.FromRgb(34, 197, 94);
            cBg = dark ? Color.FromArgb(46, 34, 197, 94) : Color.FromArgb(24, 22, 163, 74);
            cBorder = dark ? Color.FromArgb(120, 74, 222, 128) : Color.FromArgb(78, 22, 163, 74);
            cText = dark ? Color.FromRgb(187, 247, 208) : Color.FromRgb(21, 128, 61);
        }
        else
        {
            TxtStatoContextMenu.Text = "Non attivo";
            ToolTip.SetTip(BadgeStatoContextMenu, "Integrazione nel menu tasto destro di Esplora File attualmente non attiva.\nSpunta la casella per attivarla senza privilegi di amministratore.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(34, 148, 163, 184) : Color.FromArgb(24, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(80, 148, 163, 184) : Color.FromArgb(65, 100, 116, 139);
            cText = dark ? Color.FromRgb(203, 213, 225) : Color.FromRgb(71, 85, 105);
        }

        DotStatoContextMenu.Fill = new SolidColorBrush(cDot);
        BadgeStatoContextMenu.Background = new SolidColorBrush(cBg);
        BadgeStatoContextMenu.BorderBrush = new SolidColorBrush(cBorder);
        TxtStatoContextMenu.Foreground = new SolidColorBrush(cText);
    }

    /// <summary>
    /// The indicator track keeps 5 px free at each end, so the knob centre travels over trackH -
    /// 10. For example, trackH = 200 and the view scrolled halfway gives 5 + 190 * 0.5 = 100. The
    /// track height is never taken below 24 px, even before layout.
    /// </summary>
    private double OttieniCentroIndicatoreImpostazioni()
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);

        // With at most 1 px to scroll, the content fits, and the centre rests at the top inset.
        if (scrollable <= 1)
        {
            return 5;
        }

        double travel = Math.Max(1, trackH - 10);
        double ratio = Math.Clamp(SettingsScrollViewer.Offset.Y / scrollable, 0, 1);
        return 5 + travel * ratio;
    }

    /// <summary>
    /// This is the inverse of OttieniCentroIndicatoreImpostazioni. With trackH = 200, pointerY =
    /// 100 maps to (100 - 5) / 190 = 0.5 of the scrollable height. Positions beyond the insets
    /// clamp to the top or bottom.
    /// </summary>
    private double CalcolaScrollImpostazioniDaPosizione(double pointerY)
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        if (scrollable <= 1)
        {
            return 0;
        }

        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);
        double travel = Math.Max(1, trackH - 10);
        double ratio = Math.Clamp((pointerY - 5) / travel, 0, 1);
        return ratio * scrollable;
    }

    private void AggiornaSliderImpostazioni()
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);

        if (scrollable <= 1)
        {
            SettingsSliderHost.IsVisible = false;
            SettingsTopShadow.Opacity = 0;
            SettingsBottomShadow.Opacity = 0;
            return;
        }

        SettingsSliderHost.IsVisible = true;
        SettingsSliderHost.Opacity = 1;
        SettingsSliderHost.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);

        double currentOffset = SettingsScrollViewer.Offset.Y;
        // A shadow shows only when more than 1.5 px is hidden on that side, so sub-pixel offsets
        // at either end do not flicker it on.
        SettingsTopShadow.Opacity = currentOffset > 1.5 ? 1 : 0;
        SettingsBottomShadow.Opacity = (scrollable - currentOffset) > 1.5 ? 1 : 0;

        double center = OttieniCentroIndicatoreImpostazioni();
        // The fill reaches 5 px past the knob centre and stays between 10 px and the track height.
        SettingsSliderFill.Height = Math.Clamp(center + 5, 10, trackH);
        // The knob's top margin centres it on the computed point. It is floored at 0 so it never
        // moves above the track.
        SettingsSliderKnob.Margin = new Thickness(0, Math.Max(0, center - (SettingsSliderKnob.Height * 0.5)), 0, 0);
    }

    private void ImpostaScrollImpostazioniDaPosizione(double pointerY)
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        if (scrollable <= 1)
        {
            return;
        }

        SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, CalcolaScrollImpostazioniDaPosizione(pointerY));
    }

    private void FermaAnimazioneImpostazioni()
    {
        Interlocked.Increment(ref _settingsScrollAnimId);
    }

    /// <summary>
    /// Smoothly scrolls to targetY over at least 160 ms with cubic ease-in-out, driven by animation
    /// frames. Each call takes a new id from _settingsScrollAnimId, so starting another scroll or
    /// calling FermaAnimazioneImpostazioni makes older frame callbacks return without touching the
    /// offset.
    /// </summary>
    private void AvviaScrollImpostazioniMorbido(double targetY, double durationMs)
    {
        int animId = Interlocked.Increment(ref _settingsScrollAnimId);
        double startY = SettingsScrollViewer.Offset.Y;
        double dist = targetY - startY;

        // A distance under 0.8 px is applied at once rather than queuing a frame loop for a change
        // smaller than a pixel.
        if (Math.Abs(dist) < 0.8)
        {
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
            return;
        }

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
            return;
        }
        double dur = Math.Max(160, durationMs);
        var ease = new CubicEaseInOut();
        TimeSpan? firstFrameTs = null;
        Action<TimeSpan>? frame = null;
        frame = (ts) =>
        {
            // A newer animation or a stop has replaced this one; returning here also ends the
            // frame chain.
            if (animId != _settingsScrollAnimId)
            {
                return;
            }

            // Time is measured from the first frame's timestamp rather than from the call, so a
            // late first frame does not skip part of the curve.
            firstFrameTs ??= ts;
            double t = Math.Clamp((ts - firstFrameTs.Value).TotalMilliseconds / dur, 0, 1);
            double eased = ease.Ease(t);
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, startY + (dist * eased));

            if (t >= 1)
            {
                // The last frame writes targetY exactly, so easing rounding never leaves the
                // offset a fraction short.
                SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
                return;
            }

            topLevel.RequestAnimationFrame(frame!);
        };
        topLevel.RequestAnimationFrame(frame);
    }

    /// <summary>
    /// Reset needs three steps: a first press arms the button, a second press held for 1.5 s
    /// completes the hold, and an alert then asks for confirmation.
    /// </summary>
    private void ConfiguraTastoResetCreativo()
    {
        BtnAnnullaResetApp.Click += (_, _) =>
        {
            DisarmaTastoResetApp();
        };

        ResetAppHoldButton.PointerPressed += (s, e) =>
        {
            // Only the left button arms or holds. Other buttons fall through unhandled.
            if (!e.GetCurrentPoint(ResetAppHoldButton).Properties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;

            if (!_resetAppArmed)
            {
                _resetAppArmed = true;
                ResetAppHoldButton.Width = 236;
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";

                BtnAnnullaResetApp.IsVisible = true;

                // Any earlier disarm timer is stopped before being replaced, so two timers never
                // tick at once.
                _resetAppDisarmTimer?.Stop();
                _resetAppDisarmTimer = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(6)
                };
                _resetAppDisarmTimer.Tick += (_, _) =>
                {
                    // After 6 s armed, the button disarms itself, but never during an active hold.
                    if (!_resetAppHolding)
                    {
                        DisarmaTastoResetApp();
                    }
                };
                _resetAppDisarmTimer.Start();
                return;
            }

            // The disarm countdown pauses while holding and restarts when the hold ends early.
            _resetAppDisarmTimer?.Stop();
            _resetAppHolding = true;
            // The pointer is captured so the release arrives here even if the pointer leaves the
            // button.
            e.Pointer.Capture(ResetAppHoldButton);

            AvviaAnimazioneHoldResetApp();
        };

        ResetAppHoldButton.PointerReleased += (_, e) =>
        {
            if (!_resetAppHolding)
            {
                return;
            }

            _resetAppHolding = false;
            // Incrementing the id cancels the running hold animation before the progress bar is
            // cleared.
            Interlocked.Increment(ref _resetAppAnimId);
            e.Pointer.Capture(null);
            ResetAppProgressFill.Width = 0;

            if (_resetAppArmed)
            {
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";
                _resetAppDisarmTimer?.Start();
            }

            e.Handled = true;
        };

        // Losing capture, for example when the window loses focus, ends the hold the same way a
        // release does, leaving the button armed.
        ResetAppHoldButton.PointerCaptureLost += (_, _) =>
        {
            if (!_resetAppHolding)
            {
                return;
            }

            _resetAppHolding = false;
            Interlocked.Increment(ref _resetAppAnimId);
            ResetAppProgressFill.Width = 0;

            if (_resetAppArmed)
            {
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";
                _resetAppDisarmTimer?.Start();
            }
        };
    }

    /// <summary>
    /// This returns every piece of reset state to idle: timer, flags, animation, width and label.
    /// It is safe to call whether or not the button was armed.
    /// </summary>
    private void DisarmaTastoResetApp()
    {
        _resetAppDisarmTimer?.Stop();
        _resetAppDisarmTimer = null;
        _resetAppArmed = false;
        _resetAppHolding = false;
        Interlocked.Increment(ref _resetAppAnimId);
        ResetAppProgressFill.Width = 0;
        ResetAppHoldButton.Width = 174;
        TxtResetAppLabel.Text = "↺ Ripristina predefiniti";

        BtnAnnullaResetApp.IsVisible = false;
    }

    /// <summary>
    /// Fills the progress bar over 1500 ms, ending at a width of 200 px. A release, capture loss or
    /// disarm changes _resetAppAnimId, which stops the frames.
    /// </summary>
    private void AvviaAnimazioneHoldResetApp()
    {
        int animId = Interlocked.Increment(ref _resetAppAnimId);
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return;
        }

        TimeSpan? firstTs = null;
        Action<TimeSpan>? frame = null;

        frame = (ts) =>
        {
            if (animId != _resetAppAnimId)
            {
                return;
            }

            firstTs ??= ts;
            double elapsed = (ts - firstTs.Value).TotalMilliseconds;
            double progress = Math.Clamp(elapsed / 1500, 0, 1);

            ResetAppProgressFill.Width = 200 * progress;

            if (progress >= 1)
            {
                // The id is bumped and the button disarmed before the alert opens, so no further
                // frame or hold state survives into the confirmation.
                Interlocked.Increment(ref _resetAppAnimId);
                _resetAppHolding = false;
                DisarmaTastoResetApp();

                // Apri Alert di conferma prima di resettare la sessione (preventivo vs distruttivo)
                _owner.MostraConfermaResetApp().ContinueWith(t =>
                {
                    // The continuation runs on the thread pool, so the reset is posted back to the
                    // UI thread.
                    if (t.IsCompletedSuccessfully && t.Result != AlertResult.Danger)
                    {
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await _owner.ResetApplicazioneAsync().ConfigureAwait(false);
                        });
                    }
                }, TaskScheduler.Default);
                return;
            }

            topLevel.RequestAnimationFrame(frame!);
        };
        topLevel.RequestAnimationFrame(frame);
    }
}
