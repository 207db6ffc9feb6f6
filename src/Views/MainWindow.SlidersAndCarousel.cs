/*
 * Drives the main window's two custom scroll indicators and the gallery carousel. The queue
 * indicator maps QueueScrollViewer's vertical offset to a knob position and a pointer position
 * back to an offset. The gallery indicator does the same between the current face index and a
 * horizontal knob position. Smooth scrolls of either viewer run on animation frames and are
 * cancelled by bumping a per-viewer counter that each frame checks. RicostruisciCarosello rebuilds
 * every thumbnail control from _infoFacciate, framing repeated sheets as groups, then starts
 * thumbnail loading and enables transitions only after the first layout pass.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    // ── Queue Scrollbar Indicator ────────────────────────────────────────────

    private double OttieniCentroIndicatoreCoda()
    {
        // maxOffset is the scrollable range. The track height is floored at 24 px so a collapsed
        // host still yields usable maths.
        var maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
        var trackH = Math.Max(24d, QueueSliderHost.Bounds.Height);
        var padding = 10d;
        // The knob centre starts half the padding (5 px) from the top, matching the 5 px pad used
        // by CalcolaScrollCodaDaPosizione.
        var minCenter = padding * 0.5;

        if (maxOffset <= 1d)
            return minCenter; // content fits, knob at top

        // Travel is the track minus 10 px. Example: track 110, offset 50 of a 200 range gives
        // ratio 0.25, so the centre is 5 + 100 × 0.25 = 30.
        var knobH = Math.Max(1d, trackH - padding);
        var ratio = Math.Clamp(QueueScrollViewer.Offset.Y / maxOffset, 0d, 1d);
        return minCenter + (knobH * ratio);
    }

    /// <summary>
    /// Inverse of OttieniCentroIndicatoreCoda, using the same 5 px pad and trackH − 10 travel.
    /// Example: track 110, pointer at 30 gives (30 − 5) / 100 = 0.25, which is offset 50 of a 200
    /// range.
    /// </summary>
    private double CalcolaScrollCodaDaPosizione(double pointerY)
    {
        var maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
        if (maxOffset <= 1d) return 0d;

        var trackH = Math.Max(24d, QueueSliderHost.Bounds.Height);
        var padding = 5d;
        var knobH = Math.Max(1d, trackH - padding * 2);

        var ratio = Math.Clamp((pointerY - padding) / knobH, 0d, 1d);
        return ratio * maxOffset;
    }

    /// <summary>
    /// Repaints the queue indicator from the viewer's current offset: visibility, opacity, cursor,
    /// edge shadows, fill height and knob position.
    /// </summary>
    private void AggiornaSliderCoda()
    {
        var maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
        var trackH = Math.Max(24d, QueueSliderHost.Bounds.Height);

        // The host stays visible even when nothing scrolls; it is dimmed instead of hidden.
        QueueSliderHost.IsVisible = true;

        // Content fits, so the indicator is dimmed with a default cursor, both shadows are hidden,
        // and the knob is centred on the 5 px start with a 10 px fill.
        if (maxOffset <= 1d)
        {
            QueueSliderHost.Opacity = 0.48;
            QueueSliderHost.Cursor = Cursor.Default;
            QueueTopShadow.Opacity = 0;
            QueueBottomShadow.Opacity = 0;
            QueueSliderFill.Height = 10d;
            QueueSliderKnob.Margin = new Thickness(0, Math.Max(0, 5d - QueueSliderKnob.Height * 0.5), 0, 0);
            return;
        }

        QueueSliderHost.Opacity = 1d;
        QueueSliderHost.Cursor = new Cursor(StandardCursorType.Hand);

        var scrollOffset = QueueScrollViewer.Offset.Y;
        // Each shadow appears only when more than 1.5 px of content is hidden on its side.
        QueueTopShadow.Opacity = scrollOffset > 1.5 ? 1d : 0d;
        QueueBottomShadow.Opacity = (maxOffset - scrollOffset) > 1.5 ? 1d : 0d;

        var centro = OttieniCentroIndicatoreCoda();
        // Fill covers from top to just below the knob center
        QueueSliderFill.Height = Math.Clamp(centro + 5d, 10d, trackH);
        // The knob's top margin puts its centre on centro, floored at 0 so it never pokes above
        // the track.
        QueueSliderKnob.Margin = new Thickness(0, Math.Max(0, centro - QueueSliderKnob.Height * 0.5), 0, 0);
    }

    private void ImpostaScrollCodaDaPosizione(double pointerY)
    {
        var maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
        if (maxOffset <= 1d) return;

        // Jumps straight to the mapped offset with no easing, as needed while a pointer drags the
        // knob.
        QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, CalcolaScrollCodaDaPosizione(pointerY));
    }

    private void FermaAnimazioneCoda()
    {
        // Bumping the counter makes any pending Tick see a stale id and stop without writing the
        // offset.
        System.Threading.Interlocked.Increment(ref _queueScrollAnimId);
    }

    private void AvviaScrollCodaMorbido(double targetY, double durationMs)
    {
        // Taking a fresh id also cancels any queue animation already running, so only the newest
        // one moves the viewer.
        var animId = System.Threading.Interlocked.Increment(ref _queueScrollAnimId);
        var startY = QueueScrollViewer.Offset.Y;
        var dist = targetY - startY;

        // Moves under 0.8 px are applied at once instead of animated.
        if (Math.Abs(dist) < 0.8)
        {
            QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, targetY);
            return;
        }

        // Without a TopLevel there is no frame clock to request, so the target is applied
        // directly.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, targetY);
            return;
        }

        // Durations are floored at 160 ms.
        var dur = Math.Max(160d, durationMs);
        var ease = new Avalonia.Animation.Easings.CubicEaseInOut();
        // Elapsed time is measured from the first delivered frame, not from the request, so a late
        // first frame does not skip part of the curve.
        TimeSpan? firstFrameTs = null;

        topLevel.RequestAnimationFrame(ts =>
        {
            void Tick(TimeSpan frameTs)
            {
                // Cancellation check; it runs before any write so a superseded animation never
                // fights the newer one.
                if (animId != _queueScrollAnimId) return;

                firstFrameTs ??= frameTs;
                var elapsedMs = (frameTs - firstFrameTs.Value).TotalMilliseconds;
                var progress = Math.Clamp(elapsedMs / dur, 0d, 1d);
                var eased = ease.Ease(progress);

                // Position is derived from the captured start and distance, not the current
                // offset, so other writes mid-flight do not compound.
                QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, startY + (dist * eased));

                // The last frame snaps to the exact target to remove rounding left by the easing.
                if (progress < 1d)
                    topLevel.RequestAnimationFrame(Tick);
                else
                    QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, targetY);
            }

            Tick(ts);
        });
    }

    private void ScorriCodaAlFondoMorbido()
    {
        // Posted at Loaded priority so Extent already includes rows just added to the queue.
        Dispatcher.UIThread.Post(() =>
        {
            var maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
            if (maxOffset > 1d)
            {
                var delta = Math.Abs(maxOffset - QueueScrollViewer.Offset.Y);
                // Duration grows with distance: 340 + 0.35 × delta, kept within 360–680 ms.
                // Example: delta 400 gives 480 ms, and delta 1200 is capped at 680.
                var durata = Math.Clamp(340d + (delta * 0.35d), 360d, 680d);
                AvviaScrollCodaMorbido(maxOffset, durata);
            }
        }, DispatcherPriority.Loaded);
    }

    private void AggiornaOmbreScrollGalleria()
    {
        // Horizontal counterpart of the queue shadows, with the same 1 px fit test and 1.5 px
        // threshold.
        var maxOffset = GalleryScrollViewer.Extent.Width - GalleryScrollViewer.Viewport.Width;
        if (maxOffset <= 1d)
        {
            GalleryLeftShadow.Opacity = 0;
            GalleryRightShadow.Opacity = 0;
            return;
        }

        var offset = GalleryScrollViewer.Offset.X;
        GalleryLeftShadow.Opacity = offset > 1.5 ? 1d : 0d;
        GalleryRightShadow.Opacity = (maxOffset - offset) > 1.5 ? 1d : 0d;
    }

    private double OttieniCentroIndicatoreGalleria()
    {
        var trackW = Math.Max(24d, GallerySliderHost.Bounds.Width);
        const double pad = 6d;
        // With zero or one face the knob stays at the left pad, and dividing by (total − 1) is
        // avoided.
        if (_totaleFacciate <= 1) return pad; // stay at left edge when no multiple faces
        var knobW = Math.Max(1d, trackW - pad * 2);
        // Example: track 112 gives travel 100; face 2 of 5 gives ratio 2 / 4 = 0.5, so the centre
        // is 6 + 50 = 56.
        var ratio = Math.Clamp((double)_paginaCorrenteIdx / (_totaleFacciate - 1), 0d, 1d);
        return pad + (knobW * ratio);
    }

    /// <summary>
    /// Inverse of OttieniCentroIndicatoreGalleria that rounds to the nearest face. Example: travel
    /// 100, 5 faces, pointer 40 gives 0.34 × 4 = 1.36, which is face 1.
    /// </summary>
    private int CalcolaFacciataGalleriaDaPosizione(double pointerX)
    {
        if (_totaleFacciate <= 1) return 0;

        var trackW = Math.Max(24d, GallerySliderHost.Bounds.Width);
        const double pad = 6d;
        var knobW = Math.Max(1d, trackW - pad * 2);
        var ratio = Math.Clamp((pointerX - pad) / knobW, 0d, 1d);
        return Math.Clamp((int)Math.Round(ratio * (_totaleFacciate - 1)), 0, _totaleFacciate - 1);
    }

    /// <summary>
    /// When overridePointerX is given, the knob follows the pointer freely instead of snapping to
    /// the current face's position.
    /// </summary>
    private void AggiornaSliderGalleria(double? overridePointerX = null)
    {
        AggiornaOmbreScrollGalleria();

        var trackW = Math.Max(24d, GallerySliderHost.Bounds.Width);
        GallerySliderHost.IsVisible = true;

        const double pad = 6d;

        if (_totaleFacciate <= 1)
        {
            GallerySliderHost.Opacity = 0.48;
            GallerySliderHost.Cursor = Cursor.Default;
            // Knob at left edge
            GallerySliderFill.Width = 12d;
            GallerySliderKnob.Margin = new Thickness(Math.Max(0, pad - GallerySliderKnob.Width * 0.5), 0, 0, 0);
            // The tooltip tells one face from an empty queue.
            ToolTip.SetTip(GallerySliderHost, _totaleFacciate == 1 ? "Foglio 1 di 1" : "Nessun foglio in coda");
            return;
        }

        GallerySliderHost.Opacity = 1d;
        GallerySliderHost.Cursor = new Cursor(StandardCursorType.Hand);

        // The pointer is clamped to the pad on both ends. The inner Max keeps the upper bound from
        // dropping below the lower bound on a track narrower than 12 px.
        var knobCenter = overridePointerX is { } px
            ? Math.Clamp(px, pad, Math.Max(pad, trackW - pad))
            : OttieniCentroIndicatoreGalleria();

        // Fill covers from left pad to just past knob center
        GallerySliderFill.Width = Math.Clamp(knobCenter + pad, 12d, trackW);
        // The knob is centred on knobCenter, with its left margin floored at 0.
        GallerySliderKnob.Margin = new Thickness(Math.Max(0, knobCenter - GallerySliderKnob.Width * 0.5), 0, 0, 0);
        ToolTip.SetTip(GallerySliderHost,
            $"Facciata {_paginaCorrenteIdx + 1} di {_totaleFacciate} — clicca o trascina per navigare tra i fogli");
    }

    /// <summary>
    /// Maps a click or drag position to a face and refreshes the preview only when the face
    /// actually changes.
    /// </summary>
    private void ImpostaFacciataGalleriaDaPosizione(double pointerX, bool aggiornaManigliaLive)
    {
        if (_totaleFacciate <= 1)
            return;

        var nuovoIdx = CalcolaFacciataGalleriaDaPosizione(pointerX);
        if (nuovoIdx != _paginaCorrenteIdx)
        {
            _paginaCorrenteIdx = nuovoIdx;
            AggiornaAnteprimaCorrente(true);
        }

        // During a drag the knob follows the pointer; otherwise the caller repaints it at the
        // face's own position.
        if (aggiornaManigliaLive)
            AggiornaSliderGalleria(pointerX);
    }

    private void FermaAnimazioneGalleria()
    {
        // Same cancellation scheme as the queue, on the gallery's own counter, so the two viewers
        // never cancel each other.
        System.Threading.Interlocked.Increment(ref _galleryScrollAnimId);
    }

    /// <summary>
    /// Horizontal twin of AvviaScrollCodaMorbido: same 0.8 px shortcut, 160 ms floor, cubic ease
    /// and first-frame timing, writing Offset.X only.
    /// </summary>
    private void AvviaScrollGalleriaMorbido(double targetX, double durationMs)
    {
        var animId = System.Threading.Interlocked.Increment(ref _galleryScrollAnimId);
        var startX = GalleryScrollViewer.Offset.X;
        var dist = targetX - startX;

        if (Math.Abs(dist) < 0.8)
        {
            GalleryScrollViewer.Offset = new Vector(targetX, GalleryScrollViewer.Offset.Y);
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            GalleryScrollViewer.Offset = new Vector(targetX, GalleryScrollViewer.Offset.Y);
            return;
        }

        var dur = Math.Max(160d, durationMs);
        var ease = new Avalonia.Animation.Easings.CubicEaseInOut();
        TimeSpan? firstFrameTs = null;

        topLevel.RequestAnimationFrame(ts =>
        {
            void Tick(TimeSpan frameTs)
            {
                if (animId != _galleryScrollAnimId) return;

                firstFrameTs ??= frameTs;
                var elapsedMs = (frameTs - firstFrameTs.Value).TotalMilliseconds;
                var progress = Math.Clamp(elapsedMs / dur, 0d, 1d);
                var eased = ease.Ease(progress);

                GalleryScrollViewer.Offset = new Vector(startX + (dist * eased), GalleryScrollViewer.Offset.Y);

                if (progress < 1d)
                    topLevel.RequestAnimationFrame(Tick);
                else
                    GalleryScrollViewer.Offset = new Vector(targetX, GalleryScrollViewer.Offset.Y);
            }

            Tick(ts);
        });
    }

    /// <summary>
    /// Scrolls the gallery so the thumbnail for faceIdx sits in the middle of the viewport. It is
    /// posted at Loaded so the bounds are measured first.
    /// </summary>
    private void CentraMiniaturaSelezionata(int faceIdx, double? durataForzataMs = null)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // An unknown face or a gallery that fits needs no scroll and returns silently.
            if (!_galleryEntries.TryGetValue(faceIdx, out var entry))
                return;

            var maxOffset = GalleryScrollViewer.Extent.Width - GalleryScrollViewer.Viewport.Width;
            if (maxOffset <= 1d)
                return;

            var centroControl = entry.RootControl;
            var centroBound = centroControl.Bounds;
            // The thumbnail's horizontal midpoint is translated into GalleryScrollHostGrid
            // coordinates. A null result means the two controls share no visual tree and nothing
            // can be measured.
            var centroPoint = centroControl.TranslatePoint(
                new Point(centroBound.Width * 0.5, 0),
                GalleryScrollHostGrid);
            if (centroPoint is null)
                return;

            // Example: midpoint at 900 with a 400 px viewport gives target 700, then it is clamped
            // to 0–maxOffset.
            var target = centroPoint.Value.X - (GalleryScrollViewer.Viewport.Width * 0.5);
            target = Math.Clamp(target, 0, maxOffset);

            var delta = Math.Abs(target - GalleryScrollViewer.Offset.X);
            // A caller-forced duration wins; otherwise it is 360 + 0.35 × delta, kept within
            // 380–760 ms.
            var durata = durataForzataMs ?? Math.Clamp(360d + (delta * 0.35d), 380d, 760d);
            AvviaScrollGalleriaMorbido(target, durata);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rebuilds the whole carousel from _infoFacciate. Grouped faces share one framed Grid with a
    /// badge column; the rest get a plain Border each. Every control is recorded in
    /// _galleryDirectItems with its faces and document indices.
    /// </summary>
    private void RicostruisciCarosello()
    {
        // The new generation number is taken before clearing and handed to
        // CaricaMiniatureGalleriaAsync, tying that load to this build.
        var generazione = System.Threading.Interlocked.Increment(ref _galleryThumbGeneration);
        GalleryThumbsPanel.Children.Clear();
        _galleryEntries.Clear();
        _galleryDirectItems.Clear();

        // The old preview bitmaps are disposed before the list is emptied, so no dropped bitmap
        // stays undisposed.
        foreach (var bmp in _anteprimeCarosello)
            bmp.Dispose();
        _anteprimeCarosello.Clear();

        var thumbH = GalleryThumbH;
        var thumbW = CalcolaThumbW();

        var idx = 0;
        // idx advances past a whole group or a single face per pass, so every face lands in
        // exactly one item.
        while (idx < _totaleFacciate)
        {
            // info is null when _infoFacciate is shorter than _totaleFacciate; such faces are
            // never grouped.
            var info = idx < _infoFacciate.Count ? _infoFacciate[idx] : null;
            // Only a front face with a repeat count starts a group. In duplex mode it also needs a
            // following face, so a lone front at the end stays ungrouped.
            var raggruppa = info is not null
                && !info.IsRetro
                && info.RipetizioniFoglio.HasValue
                && (!_fronteRetro || idx + 1 < _totaleFacciate);

            if (raggruppa)
            {
                var ripetizioni = info!.RipetizioniFoglio!.Value;
                var bloccato = info.BloccatoLucchetto;
                // The sheets-per-block count passed to the badge is at least 1.
                var fogliNelBlocco = Math.Max(1, info.FogliNelBlocco);
                var fine = idx + 1;

                // Gruppo ripetuto: estende fino all'ultima facciata con lo stesso id
                if (info.GruppoRipetutoId is { } gruppoId)
                {
                    // Example: faces 3–6 share the group id, so fine ends at 7. The loop stops at
                    // whichever of the two counts is smaller.
                    while (fine < _totaleFacciate && fine < _infoFacciate.Count
                           && _infoFacciate[fine].GruppoRipetutoId == gruppoId)
                        fine++;
                }
                else
                {
                    // Without a group id, the group is the front plus its back in duplex mode, or
                    // the face alone in simplex mode.
                    fine = Math.Min(_totaleFacciate, idx + (_fronteRetro ? 2 : 1));
                }

                var gruppo = new Grid
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(GroupPadX, 0, GroupPadX, 0),
                    ClipToBounds = false
                };

                // The frame overhangs the thumbnails by 10 px sideways and 6 px vertically, tinted
                // with the accent colour. Hit testing is off so clicks reach the thumbnails
                // beneath.
                var cornice = new Border
                {
                    Margin = new Thickness(-10, -6, -10, -6),
                    CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(Color.FromArgb(28, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(130, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B)),
                    BorderThickness = new Thickness(GroupBorderStroke),
                    IsHitTestVisible = false
                };

                var pannello = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = GroupInnerSpacing,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    ClipToBounds = false
                };

                // Each face in the range gets its element with the group's lock flag, and the
                // group's document set is the union over its faces.
                var facce = new List<int>(fine - idx);
                var docsGruppo = new HashSet<int>();
                for (var faccia = idx; faccia < fine; faccia++)
                {
                    pannello.Children.Add(CreaElementoCarosello(faccia, thumbW, thumbH, bloccato));
                    facce.Add(faccia);
                    if (faccia < _infoFacciate.Count)
                        RaccogliDocumentiFacciata(_infoFacciate[faccia], docsGruppo);
                }

                // The badge column follows the thumbnails. The frame is added before the panel so
                // it draws behind it.
                pannello.Children.Add(CreaBadgeColonnaGruppo(ripetizioni, bloccato, fogliNelBlocco));
                gruppo.Children.Add(cornice);
                gruppo.Children.Add(pannello);

                _galleryDirectItems.Add(new GalleryDirectItem
                {
                    Control = gruppo,
                    FaceIndices = facce,
                    DocIndices = docsGruppo,
                    IsGrouped = true
                });
                GalleryThumbsPanel.Children.Add(gruppo);
                // Skips the faces this group consumed.
                idx = fine;
            }
            else
            {
                // Single faces are always built unlocked.
                var elemento = CreaElementoCarosello(idx, thumbW, thumbH, false);
                var contenitore = new Border
                {
                    ClipToBounds = false,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = elemento
                };

                var docs = new HashSet<int>();
                // Same rule as RaccogliDocumentiFacciata (cells first, else the left and right
                // halves), written to tolerate a null info.
                if (info?.FileCelle is { Count: > 0 })
                {
                    foreach (var cella in info.FileCelle)
                    {
                        if (cella is { } doc)
                            docs.Add(doc);
                    }
                }
                else
                {
                    if (info?.FileSinistra is { } sinistra)
                        docs.Add(sinistra);
                    if (info?.FileDestra is { } destra)
                        docs.Add(destra);
                }

                _galleryDirectItems.Add(new GalleryDirectItem
                {
                    Control = contenitore,
                    FaceIndices = new List<int> { idx },
                    DocIndices = docs,
                    IsGrouped = false
                });
                GalleryThumbsPanel.Children.Add(contenitore);
                idx++;
            }
        }

        // The active state is applied before thumbnail loading starts.
        AggiornaStatoAttivoCarosello();
        CaricaMiniatureGalleriaAsync(generazione, false);

        // Transizioni attivate dopo il primo layout, per non animare lo stato iniziale
        var createdEntries = _galleryEntries.Values.ToList();
        // Entries are snapshotted now and the transitions attached at Loaded priority, so the
        // first active state snaps into place instead of animating.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var entry in createdEntries)
            {
                // Scale changes on a thumbnail ease over 220 ms.
                entry.ScaleTx.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = ScaleTransform.ScaleXProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    },
                    new DoubleTransition
                    {
                        Property = ScaleTransform.ScaleYProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                };

                entry.NormalShadowBorder.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                };

                entry.ActiveGlowBorder.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    }
                };

                // The active overlay eases its border thickness over 220 ms and its opacity over
                // 200 ms.
                entry.ActiveBorderOverlay.Transitions = new Transitions
                {
                    new ThicknessTransition
                    {
                        Property = Border.BorderThicknessProperty,
                        Duration = TimeSpan.FromMilliseconds(220),
                        Easing = new CubicEaseOut()
                    },
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseOut()
                    }
                };
            }
        }, DispatcherPriority.Loaded);
    }

    // Layout measures shared by queue rows, gallery groups and their animations. A queue row is a
    // 95 px card plus GroupPadX, the 105 px pitch of the drag and remove maths; GalleryThumbH is
    // the height of a portrait A4 thumbnail 60.8 px wide (60.8 × √2).
    private const double GroupPadX = 10;
    private const double StackSidePad = 12;
    private const double GroupInnerSpacing = 14;
    private const double GalleryPanelSpacing = 16;
    private const double GalleryThumbH = 86;
    private const double BadgeColWidth = 48;
    private const double GroupBorderStroke = 1.5;

    /// <summary>
    /// Hover transforms for the two slider knobs: a magnet shift and a scale each.
    /// </summary>
    private TranslateTransform _galleryKnobMagnetTx = new();
    private ScaleTransform _galleryKnobScaleTx = new();
    private TranslateTransform _queueKnobMagnetTx = new();
    private ScaleTransform _queueKnobScaleTx = new();
    /// <summary>
    /// Drag state per indicator: an active-drag flag, a pending flag and the pointer coordinate at
    /// press.
    /// </summary>
    private bool _draggingGallerySlider;
    private bool _gallerySliderPendingDrag;
    private double _gallerySliderPressX;
    private bool _draggingQueueSlider;
    private bool _queueSliderPendingDrag;
    private double _queueSliderPressY;
    private double _lastQueueScrollY;
    /// <summary>
    /// Animation counters are only ever incremented. A running Tick compares its captured id
    /// against them to detect cancellation.
    /// </summary>
    private int _queueScrollAnimId;
    private int _galleryScrollAnimId;
    /// <summary>
    /// Build counter for the carousel, incremented once per RicostruisciCarosello.
    /// </summary>
    private int _galleryThumbGeneration;


    /// <summary>
    /// Gives a slider knob its hover transforms: a scale about its centre and a small magnet
    /// shift toward the pointer, both eased over 120 ms.
    /// </summary>
    private static (TranslateTransform magnet, ScaleTransform scale) CreaTrasformazioniKnobSlider(Border knob)
    {
        // The scale and the magnet shift share one 120 ms cubic ease-out.
        var durata = TimeSpan.FromMilliseconds(120);
        var scale = new ScaleTransform(1, 1)
        {
            Transitions = new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = durata, Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = durata, Easing = new CubicEaseOut() }
            }
        };
        var magnet = new TranslateTransform(0, 0)
        {
            Transitions = new Transitions
            {
                new DoubleTransition { Property = TranslateTransform.XProperty, Duration = durata, Easing = new CubicEaseOut() },
                new DoubleTransition { Property = TranslateTransform.YProperty, Duration = durata, Easing = new CubicEaseOut() }
            }
        };
        // Scale comes before the translate in the group, so the magnet shift is applied after
        // scaling and is not enlarged by it.
        var gruppo = new TransformGroup();
        gruppo.Children.Add(scale);
        gruppo.Children.Add(magnet);
        // A centred origin makes the knob grow evenly about its middle.
        knob.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        knob.RenderTransform = gruppo;
        return (magnet, scale);
    }

    /// <summary>
    /// The wheel over the gallery scrolls it sideways, one thumbnail per notch. A horizontal
    /// delta (a touchpad, or Shift with the wheel) counts the same as a vertical one.
    /// </summary>
    private void GestisciWheelGalleria(PointerWheelEventArgs e)
    {
        var maxOffset = GalleryScrollViewer.Extent.Width - GalleryScrollViewer.Viewport.Width;
        // When nothing scrolls, the event is left unhandled and keeps routing.
        if (maxOffset <= 1d) return;

        // The axis with the larger magnitude wins, so a mostly-horizontal touchpad swipe is not
        // drowned out by small vertical noise.
        var delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
        if (Math.Abs(delta) < 0.001) return;

        var passo = CalcolaThumbW() + GalleryPanelSpacing;
        // A positive delta (wheel up) scrolls left. Example: if CalcolaThumbW returns 60, one
        // notch moves 60 + 16 = 76 px, clamped to the range.
        var target = Math.Clamp(GalleryScrollViewer.Offset.X - delta * passo, 0, maxOffset);
        AvviaScrollGalleriaMorbido(target, 220);
        e.Handled = true;
    }

    /// <summary>
    /// Adds the queue index of every document shown on a face: its cells, or the left and right
    /// halves when the core sent no cells.
    /// </summary>
    private static void RaccogliDocumentiFacciata(InfoFacciataDto info, HashSet<int> docs)
    {
        // Cells take precedence and null cells are skipped. The HashSet drops a document repeated
        // across cells or faces.
        if (info.FileCelle is { Count: > 0 })
        {
            foreach (var cella in info.FileCelle)
            {
                if (cella is { } doc)
                    docs.Add(doc);
            }
            return;
        }

        if (info.FileSinistra is { } sinistra)
            docs.Add(sinistra);
        if (info.FileDestra is { } destra)
            docs.Add(destra);
    }
}
