/*
 * Drives the floating card that follows files dragged in from the system, and the welcome drop
 * zone that reacts to it. DragEnter and DragOver accept only drags that carry files. On first
 * contact they build the card; after that they pass each pointer position to the position updater,
 * which tilts and scales the card, pulls it toward the drop zone's centre and brightens the zone
 * as the card gets closer. DragLeave waits 120 ms on a timer before tearing anything down, and a
 * following DragEnter or DragOver stops that timer. On drop, the absorb animation flies the card
 * into the zone while _extDragAbsorbing keeps the handlers and the updater away from it; the
 * cleanup then bumps the generation counter and disposes the thumbnail bitmaps.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    // Velocità sugli ultimi ~100ms (altrimenti ultimo sample): tilt realistico e costante per framerate (stesso mouse su schermi diversi)

    private void AggiornaPosizioneAnteprimaDragEsterno(Point pos)
    {
        // With no card there is nothing to move, and during the absorb animation the card's
        // position belongs to that animation.
        if (_externalDragPreviewCard is null || _extDragAbsorbing)
        {
            return;
        }

        var nowMs = _extDragSw.ElapsedMilliseconds;
        // Samples older than 100 ms are dropped, but at least two are always kept. Example:
        // samples at 0, 50 and 120 ms plus a new one at 140 ms; the 0 ms sample is 140 ms old and
        // goes, the 50 ms one is 90 ms old and stays, leaving three.
        _extDragVelSamples.Add((pos, nowMs));
        while (_extDragVelSamples.Count > 2 && nowMs - _extDragVelSamples[0].Timestamp > 100)
        {
            _extDragVelSamples.RemoveAt(0);
        }

        double velocityTilt = 0;
        if (_extDragVelSamples.Count >= 2)
        {
            var oldest = _extDragVelSamples[0];
            // The time span is floored at 16 ms so that two samples very close in time can't
            // inflate the speed. Example: 200 px in 100 ms is 2000 px/s, times 0.0095 gives 19,
            // which is clamped to 14 degrees.
            var dtSec = Math.Max(16, nowMs - oldest.Timestamp) / 1000.0;
            velocityTilt = Math.Clamp((pos.X - oldest.Pos.X) / dtSec * 0.0095, -14, 14);
        }

        var target = OttieniCentroDropZoneWelcome();
        var dx = target.X - pos.X;
        var dy = target.Y - pos.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // calm goes from 0 at 520 px or more from the zone's centre to 1 at the centre. Example:
        // 260 px gives calm 0.5, and k = 0.25 × 0.24 = 0.06.
        var calm = Math.Clamp(1 - dist / 520, 0, 1);
        var k = calm * calm * 0.24;

        // The pull toward the zone, capped at ±46 px horizontally and ±36 px vertically. Example:
        // dx 200 with k 0.06 gives 12 px.
        var magnetX = Math.Clamp(dx * k, -46, 46);
        var magnetY = Math.Clamp(dy * k, -36, 36);

        // A soft sign of the horizontal offset, between -1 and 1 (the constant is 55²); at dx = 55
        // it is about 0.71. The magnet tilt is zero straight above or below the centre, and its
        // size grows from 7 to 28 degrees as calm goes from 0 to 1.
        var magnetNormX = dx / Math.Sqrt(dx * dx + 3025);
        var magnetTilt = (7 + 21 * Math.Pow(calm, 0.85)) * (-magnetNormX);

        if (_extDragTilt is not null)
        {
            var combinedTilt = Math.Clamp(velocityTilt + magnetTilt, -32, 32);
            // Each update closes 28% of the gap to the target angle, so the tilt eases in instead
            // of jumping.
            _extDragTilt.Angle += (combinedTilt - _extDragTilt.Angle) * 0.28;

            if (_extDragLabelTilt is not null)
            {
                // The label gets a smaller tilt, clamped to ±10 degrees and eased at 24% per
                // update.
                var labelTilt = Math.Clamp(magnetTilt * 0.28 + velocityTilt * 0.16, -10, 10);
                _extDragLabelTilt.Angle += (labelTilt - _extDragLabelTilt.Angle) * 0.24;
            }
        }

        if (_extDragScale is not null)
        {
            // The card shrinks from 1.06 when far away to 0.95 at the centre.
            var s = 1.06 - 0.11 * calm;
            _extDragScale.ScaleX = s;
            _extDragScale.ScaleY = s;
        }

        if (_welcomeDropScale is not null)
        {
            var ds = 1 + 0.032 * calm;
            _welcomeDropScale.ScaleX = ds;
            _welcomeDropScale.ScaleY = ds;
        }

        WelcomeDashedRect.StrokeThickness = 1.8 + 1.0 * calm;
        WelcomeDashedRect.Opacity = 0.78 + 0.22 * calm;

        var accent = OttieniColoreAccentoTema();
        // The glow alpha goes from 30 to 145 with calm. The first shadow is a fixed dark drop
        // shadow; the second is an accent-coloured glow whose blur and spread grow with calm.
        var shadowAlpha = (byte)Math.Round(30 + 115 * calm);
        WelcomeCardShell.BoxShadow = new BoxShadows(
            new BoxShadow
            {
                OffsetY = 16,
                Blur = 42,
                Color = Color.FromArgb(76, 0, 0, 0),
            },
            new[]
            {
                new BoxShadow
                {
                    OffsetY = 0,
                    Blur = 28 + 16 * calm,
                    Spread = 2 * calm,
                    Color = Color.FromArgb(shadowAlpha, accent.R, accent.G, accent.B),
                },
            });

        // This centre includes the magnet offset and is stored so the absorb animation can fall
        // back to it when Canvas.Left or Canvas.Top is unset.
        _extDragLastVisualCenter = new Point(pos.X + magnetX, pos.Y + magnetY);
        Canvas.SetLeft(_externalDragPreviewCard, _extDragLastVisualCenter.X - ThumbCardAnteprimaDragW / 2);
        Canvas.SetTop(_externalDragPreviewCard, _extDragLastVisualCenter.Y - ThumbCardAnteprimaDragH / 2);
    }

    /// <summary>
    /// The fixed card size, used to turn a centre point into the top-left Canvas coordinates.
    /// </summary>
    private const double ThumbCardAnteprimaDragW = 180;
    private const double ThumbCardAnteprimaDragH = 68;
    // Drop absorb: duration, final scale of the card and the extra spin it starts with.
    private const double AbsorbDurataMs = 380;
    private const double AbsorbScaleFinale = 0.35;
    private const double AbsorbSpinBaseDeg = 14;

    /// <summary>
    /// Flies the card into the drop zone over 380 ms with a cubic ease-in, shrinking it and
    /// unwinding an extra spin, then presses the zone briefly and clears the preview; it also
    /// cleans up on an exception or when there is nothing to animate.
    /// </summary>
    private async Task AnimaRisucchioDragEsternoAsync()
    {
        var card = _externalDragPreviewCard;
        if (card is null || !ExternalDragPreviewCanvas.IsVisible)
        {
            ResettaStatoGravitaWelcome();
            PulisciAnteprimaDragEsterno(incrementaGen: true);
            return;
        }

        // Set before the first await, so the drag handlers and the position updater leave the card
        // alone until the finally block clears it.
        _extDragAbsorbing = true;
        try
        {
            var startX = Canvas.GetLeft(card);
            var startY = Canvas.GetTop(card);
            // The Canvas getters return NaN when the position was never set; the last visual
            // centre is used in that case.
            if (double.IsNaN(startX))
            {
                startX = _extDragLastVisualCenter.X - ThumbCardAnteprimaDragW / 2;
            }

            if (double.IsNaN(startY))
            {
                startY = _extDragLastVisualCenter.Y - ThumbCardAnteprimaDragH / 2;
            }

            var center = OttieniCentroDropZoneWelcome();
            var destX = center.X - ThumbCardAnteprimaDragW / 2;
            var destY = center.Y - ThumbCardAnteprimaDragH / 2;
            var startScale = _extDragScale?.ScaleX ?? 1.0;
            var startAngle = _extDragTilt?.Angle ?? 0;
            // The extra spin turns opposite to the horizontal direction of travel.
            var spinDir = (destX - startX >= 0) ? -1.0 : 1.0;

            if (_extDragScale is not null)
            {
                // Clearing the transitions lets the per-frame scale values take effect directly.
                _extDragScale.Transitions = null;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is not null)
            {
                var tcs = new TaskCompletionSource<bool>();
                var easeIn = new Avalonia.Animation.Easings.CubicEaseIn();
                TimeSpan? firstTs = null;
                // A frame loop: each frame asks for the next one until the eased value reaches 1,
                // then completes the task awaited below.
                topLevel.RequestAnimationFrame(ts =>
                {
                    void Frame(TimeSpan frameTs)
                    {
                        firstTs ??= frameTs;
                        var elapsedMs = (frameTs - firstTs.Value).TotalMilliseconds;
                        // Example: at 190 ms, t = 0.5 and the cubic ease-in gives e = 0.125, so
                        // the card has covered an eighth of the way.
                        var t = Math.Clamp(elapsedMs / AbsorbDurataMs, 0, 1);
                        var e = easeIn.Ease(t);
                        Canvas.SetLeft(card, startX + (destX - startX) * e);
                        Canvas.SetTop(card, startY + (destY - startY) * e);
                        // The scale reaches 0.35 once e hits 0.65 and holds there for the rest of
                        // the animation.
                        var s = startScale + (AbsorbScaleFinale - startScale) * Math.Min(1, e / 0.65);
                        if (_extDragScale is not null)
                        {
                            _extDragScale.ScaleX = s;
                            _extDragScale.ScaleY = s;
                        }

                        if (_extDragTilt is not null)
                        {
                            // The 14-degree extra spin fades as 1 − e², so the card ends at its
                            // starting angle.
                            _extDragTilt.Angle = startAngle + spinDir * AbsorbSpinBaseDeg * (1 - e * e);
                        }

                        if (e < 1)
                        {
                            topLevel.RequestAnimationFrame(Frame);
                        }
                        else
                        {
                            tcs.TrySetResult(true);
                        }
                    }

                    Frame(ts);
                });

                // Without a top level the animation is skipped, and the code continues with the
                // zone press.
                await tcs.Task;
            }

            if (_welcomeDropScale is not null)
            {
                // The drop zone is pressed to 0.968 for 90 ms before it is reset.
                _welcomeDropScale.ScaleX = 0.968;
                _welcomeDropScale.ScaleY = 0.968;
                await Task.Delay(90);
                ResettaStatoGravitaWelcome();
            }
        }
        finally
        {
            // These steps run even if the animation throws, so the flag and the preview are never
            // left behind.
            _extDragAbsorbing = false;
            ResettaStatoGravitaWelcome();
            PulisciAnteprimaDragEsterno(incrementaGen: true);
        }
    }

    /// <summary>
    /// Removes the preview and its transforms, clears the velocity samples and disposes every
    /// thumbnail bitmap. When asked, it also increments the generation, so thumbnail loads stamped
    /// with an older value can tell they are stale.
    /// </summary>
    private void PulisciAnteprimaDragEsterno(bool incrementaGen = true)
    {
        if (incrementaGen)
        {
            System.Threading.Interlocked.Increment(ref _externalDragGeneration);
        }

        ExternalDragPreviewCanvas.Children.Clear();
        ExternalDragPreviewCanvas.IsVisible = false;
        _externalDragPreviewCard = null;
        _extDragScale = null;
        _extDragTilt = null;
        _extDragLabelTilt = null;
        _extDragVelSamples.Clear();
        foreach (var b in _externalDragThumbBitmaps)
        {
            b.Dispose();
        }

        _externalDragThumbBitmaps.Clear();
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // In these states the handler returns without setting DragEffects or Handled.
        if (_caricamentoAttivo || _modalDialogOpen)
        {
            return;
        }

        var hasFiles = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
        if (hasFiles)
        {
            SaltaBrandReveal();
            if (_tourAttivo)
            {
                _ = TerminaTourInterattivoAsync();
            }

            // Cancels a pending delayed leave, so the overlay survives a DragLeave that is
            // followed at once by a new DragEnter.
            FermaTimerDragLeaveEsterno();
            ChiudiDrawerCopie();
            // The overlay switches into drop mode only once per drag.
            if (!_dragFileEsternoInCorso)
            {
                _dragFileEsternoInCorso = true;
                WelcomeProgressPanel.IsVisible = false;
                WelcomeIdlePanel.IsVisible = true;
                WelcomeSecondaryActions.IsVisible = false;
                TxtWelcomeTitolo.Text = "Rilascia i file qui per aggiungerli a WelnoZa";
                WelcomeOverlay.IsVisible = true;
                AggiornaSfocaturaEBloccoSfondo();
            }

            var pos = e.GetPosition(RootGrid);
            // Paths are read and the card is built only on first contact; later events just move
            // the existing card.
            if (_externalDragPreviewCard is null)
            {
                var rawPaths = EstraiPercorsiFileDaDrag(e);
                MostraAnteprimaDragEsterno(rawPaths, pos);
            }
            else
            {
                AggiornaPosizioneAnteprimaDragEsterno(pos);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Teardown is delayed through a timer that DragEnter and DragOver stop, so only a leave not
    /// followed within 120 ms restores the welcome state.
    /// </summary>
    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        if (_caricamentoAttivo || _extDragAbsorbing)
        {
            return;
        }

        FermaTimerDragLeaveEsterno();
        // Any earlier timer is stopped first, so only one leave timer exists at a time.
        _externalDragLeaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _externalDragLeaveTimer.Tick += (_, _) =>
        {
            FermaTimerDragLeaveEsterno();
            _dragFileEsternoInCorso = false;
            ResettaStatoGravitaWelcome();
            PulisciAnteprimaDragEsterno();
            WelcomeSecondaryActions.IsVisible = true;
            TxtWelcomeTitolo.Text = "Benvenuto in WelnoZa";
            // The welcome overlay stays visible only when the queue is empty and no modal dialog
            // is open.
            WelcomeOverlay.IsVisible = _coda.Count == 0 && !_modalDialogOpen;
            AggiornaSfocaturaEBloccoSfondo();
        };

        _externalDragLeaveTimer.Start();
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Rejects the drag while loading, absorbing or with a modal open, or when it carries no
        // files; Handled is set either way.
        var ok = !_caricamentoAttivo && !_extDragAbsorbing && !_modalDialogOpen && e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        if (ok)
        {
            FermaTimerDragLeaveEsterno();
            var pos = e.GetPosition(RootGrid);
            if (_externalDragPreviewCard is null)
            {
                var rawPaths = EstraiPercorsiFileDaDrag(e);
                MostraAnteprimaDragEsterno(rawPaths, pos);
            }
            else
            {
                AggiornaPosizioneAnteprimaDragEsterno(pos);
            }
        }

        e.Handled = true;
    }
}
