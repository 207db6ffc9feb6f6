using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    private void IniziaDragCard(int idx, Point pointerPos)
    {
        // An out-of-range index returns before any state is touched, so no capture, overlay or
        // dimming is left half set up.
        if (idx < 0 || idx >= _coda.Count) return;
        ChiudiDrawerCopie();

        // The target starts equal to the source, so a release without movement puts the card back
        // where it was.
        _dragCardIdx = idx;
        _dragTargetIdx = idx;
        _dragLastPointerPos = pointerPos;
        _dragMorphT = 0;
        _dragInDismissZone = false;
        _dragVelocitySamples.Clear();
        _dragStopwatch.Restart();
        // A first sample at time 0 gives the velocity window a starting point before the first
        // move event arrives.
        _dragVelocitySamples.Add((pointerPos, 0));
        // Capturing on the root grid keeps move events arriving while the pointer leaves the
        // queue, which the dismiss zone depends on.
        _dragPointer?.Capture(RootGrid);

        // Posizione e larghezza REALI della card nella coda, ottenute dal
        // rettangolo renderizzato della riga. Evita ogni stima sullo
        // scostamento del click e previene deformazioni quando overlay,
        // scrollbar o area consigliata cambiano il viewport.
        Point cardStart = new Point(48, pointerPos.Y - 47.5);
        // This is the fallback width when no rendered row exists: the panel width minus the 34
        // left pad, never below 320.
        _dragOrigWidth = Math.Max(320, QueueCardsPanel.Bounds.Width - 34);
        if (idx < _rowCardSurfaces.Count)
        {
            Border realSurface = _rowCardSurfaces[idx];
            // A row narrower than 100 is treated as not yet measured, and the fallback width is
            // kept.
            if (realSurface.Bounds.Width > 100)
                _dragOrigWidth = realSurface.Bounds.Width;

            Point? realStart = realSurface.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            if (realStart != null) cardStart = realStart.Value;
        }
        // Confine sinistro della colonna card (pad sinistro = 34 in
        // entrambe le alternative): serve a Morph/placeholder/drop. La
        // larghezza usa _dragOrigWidth, gia' pari alla larghezza reale.
        Point? qStart = QueueCardsPanel.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
        // If the panel cannot be mapped into the workspace layer, the card's own left edge stands
        // in for the column edge.
        _dragQueueLeftX = qStart != null ? qStart.Value.X + 34 : cardStart.X;
        _dragQueueRightX = _dragQueueLeftX + _dragOrigWidth;
        // The grab point is kept at least 24 from either side of the card and vertically between
        // StackSidePad and 83, so the floating card never jumps far from the pointer when the
        // press landed on an edge.
        _dragGrabOffsetX = Math.Clamp(_dragStartPoint.X - cardStart.X, 24, _dragOrigWidth - 24);
        _dragGrabOffsetY = Math.Clamp(_dragStartPoint.Y - cardStart.Y, StackSidePad, 83);

        // The real row is hidden rather than removed, so layout does not shift while the floating
        // copy stands in for it; the chained controls are only dimmed.
        if (idx < _rowGrids.Count) _rowGrids[idx].Opacity = 0;
        foreach (Control? sibling in _chainControls)
            if (sibling != null) sibling.Opacity = 0.18;

        // Leftovers from a previous drag are cleared before the new overlay is built.
        CardDragOverlayCanvas.Children.Clear();
        CardDragOverlayCanvas.IsVisible = true;

        CodaItemDto item = _coda[idx];
        // La card fluttuante parte dai colori del gradiente della card
        // stessa; il tono di ombra e' una via di mezzo fra i due estremi.
        (Color garmBase, Color garmMid) = OttieniGradienteCard(item.Nome);
        // The shadow tint sits 55% of the way from the base colour to the middle colour of the
        // gradient.
        Color garmSearch = LerpColor(garmBase, garmMid, 0.55);

        // Testo e chip calcolati sul colore della card mescolato con lo
        // sfondo del tema, perché sopra la blur un colore pastello cambia
        // luminosità e per il testo bianco i vetri chiari vengono rifiutati.
        bool garmIsDark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        Color garmDragBackdrop = garmIsDark
            ? Color.FromRgb(20, 24, 34)
            : Colors.White;
        // In light theme, for example, the sample is the middle colour moved 28% toward white,
        // close to how the card reads over the blurred backdrop.
        Color garmDragSample = LerpColor(
            garmMid,
            garmDragBackdrop,
            garmIsDark ? 0.32 : 0.28);
        // Dark text is used only when the contrast check on the blended sample asks for it; every
        // other result gets white.
        IBrush garmText = NativeCore.ComputeContrastMode(garmDragSample, OttieniColoreBaseTema())
                            == IconContrastMode.Dark
            ? new SolidColorBrush(Color.FromRgb(24, 30, 42))
            : Brushes.White;
        IBrush garmSoftChip = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(76, 20, 24, 34), 0),
                    new GradientStop(Color.FromArgb(54, 14, 18, 26), 1)
                }
            }
            : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(86, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(54, 255, 255, 255), 1)
                }
            };
        Color garmIndicatorColor = Color.FromRgb(200, 20, 30);

        // --- Placeholder dello slot di destinazione, ritagliato al
        //     viewport della coda. ---------------------------------------
        Point queueCanvasOrigin = QueueScrollViewer
                                .TranslatePoint(new Point(0, 0), MainWorkspaceLayer)
                            ?? new Point(0, 0);
        double clipWidth = Math.Max(
            100,
            QueueScrollViewer.Bounds.Width);
        double clipHeight = Math.Max(
            100,
            QueueScrollViewer.Bounds.Height);

        // The clip host is sized to the scroll viewer, at least 100 each way, so the placeholder
        // is cut off at the edges of the visible queue instead of drawing over the rest of the
        // window.
        _dragPlaceholderClipHost = new Canvas
        {
            Width = clipWidth,
            Height = clipHeight,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_dragPlaceholderClipHost, queueCanvasOrigin.X);
        Canvas.SetTop(
            _dragPlaceholderClipHost,
            queueCanvasOrigin.Y);

        _dragSlotPlaceholder = new Border
        {
            Width = _dragOrigWidth,
            Height = 95,
            CornerRadius = new Avalonia.CornerRadius(8),
            Background = new SolidColorBrush(
                Color.FromArgb(
                    28,
                    _accentBaseColor.R,
                    _accentBaseColor.G,
                    _accentBaseColor.B)),
            BorderBrush = new SolidColorBrush(
                Color.FromArgb(
                    155,
                    _accentBaseColor.R,
                    _accentBaseColor.G,
                    _accentBaseColor.B)),
            BorderThickness = new Avalonia.Thickness(1.6),
            IsHitTestVisible = false,
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            }
        };
        // The placeholder uses coordinates relative to the clip host. For example, a card at (300,
        // 250) with the viewer at (260, 120) lands at (40, 130).
        Canvas.SetLeft(
            _dragSlotPlaceholder,
            cardStart.X - queueCanvasOrigin.X);
        Canvas.SetTop(
            _dragSlotPlaceholder,
            cardStart.Y - queueCanvasOrigin.Y);
        _dragPlaceholderClipHost.Children.Add(
            _dragSlotPlaceholder);
        CardDragOverlayCanvas.Children.Add(
            _dragPlaceholderClipHost);

        // --- Card scheletro con icona, titolo e controlli come le card vere
        var garmRoot = new Canvas { ClipToBounds = true };

        // The icon scales from its top-left corner, so when the morph shrinks it, it stays
        // anchored to the card's corner.
        _dragIconScale = new ScaleTransform(1.0, 1.0);
        var garmIconBorder = new Border
        {
            Width = 84,
            Height = 100,
            RenderTransformOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
            RenderTransform = _dragIconScale,
            // Il drag fluttuante mostra la stessa icona reale del file.
            Child = CreaIconaFileEsterna(item.Nome, 84, 100)
        };
        _dragIconHost = garmIconBorder;
        garmRoot.Children.Add(garmIconBorder);

        _dragTitleBlock = new TextBlock
        {
            Text = item.Nome,
            FontSize = GroupInnerSpacing,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(120, _dragOrigWidth - 146)
        };
        garmRoot.Children.Add(_dragTitleBlock);

        // --- Colonna controlli, con una scala propria per il morph --------
        _dragControlsScale = new ScaleTransform(1.0, 1.0);
        // The controls shrink toward a point near their lower right, where the button row sits, so
        // the morph keeps them grouped there.
        var garmControlsColumn = new Grid
        {
            Width = _dragOrigWidth,
            Height = 95,
            IsHitTestVisible = false,
            RenderTransformOrigin = new RelativePoint(0.82, 0.65, RelativeUnit.Relative),
            RenderTransform = _dragControlsScale
        };
        garmControlsColumn.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(0, 8, 8, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(189, 220, 24, 36), 0),
                    new GradientStop(Color.FromArgb(154, 164, 10, 20), 1)
                }
            },
            Child = CreaIconaAdattiva("cancella_card", 15, 15, garmIndicatorColor, false, "✕")
        });
        garmControlsColumn.Children.Add(new TextBlock
        {
            Text = $"Pag. ({item.PagineSelezionateCount}/{item.NumPagine})  •  {item.IntervalloPagine}",
            FontSize = 11.0,
            Foreground = new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(98, 36, 46, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var garmControlsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 8, 8),
            Spacing = 6
        };
        garmControlsPanel.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = garmSoftChip,
            Child = CreaIconaAdattiva(
                "seleziona_pagine", 17, 17, garmDragSample, false, "📄")
        });
        garmControlsPanel.Children.Add(new Border
        {
            Width = 36, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = garmSoftChip,
            Child = new TextBlock
            {
                Text = $"{item.Copie}",
                FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = garmText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        // The colour switcher is built for this index and item like the real one, so the floating
        // copy shows the same state.
        garmControlsPanel.Children.Add(CreaSwitcherColoreAnimato(idx, item).RootBorder);
        garmControlsPanel.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = garmSoftChip,
            Child = item.BloccaFineFoglio
                ? CreaIconaAdattiva("lucchetto_chiuso", GalleryPanelSpacing, GalleryPanelSpacing, garmDragSample, false, "🔒")
                : CreaIconaAdattiva("lucchetto_aperto", GalleryPanelSpacing, GalleryPanelSpacing, garmDragSample, false, "🔓")
        });
        garmControlsColumn.Children.Add(garmControlsPanel);

        _dragControlsFadeHost = garmControlsColumn;
        garmRoot.Children.Add(garmControlsColumn);

        // --- Overlay "Rilascia per rimuovere", visibile nella zona di
        //     rimozione.
        var garmIndicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
                {
                    CreaIconaAdattiva(
                        "svuota", 15, GalleryPanelSpacing, garmIndicatorColor, false, "✕"),
                    new TextBlock
                    {
                        Text = "Rilascia per rimuovere",
                        FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
        };

        // The overlay starts fully transparent. The position update only switches its opacity
        // between 0 and 1, and the 130 ms transition smooths each change.
        _dragDismissOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 212, 24, 38)),
            Opacity = 0,
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(130),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            },
            IsHitTestVisible = false,
            Child = garmIndicator
        };

        var garmColumn = new Grid();
        garmColumn.Children.Add(garmRoot);
        garmColumn.Children.Add(_dragDismissOverlay);

        // Cornice con il gradiente orizzontale della card, ritagliata agli
        // angoli arrotondati.
        var garmFrame = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(8),
            ClipToBounds = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(garmBase, 0.0),
                    new GradientStop(garmMid, 1.0)
                }
            },
            Child = garmColumn
        };

        _dragFlingScale = new ScaleTransform(1.0, 1.0);
        _dragTiltRotate = new RotateTransform(0);
        // Scale and tilt both pivot on the card's centre. The fling scale is applied before the
        // rotation.
        _floatingDragCard = new Border
        {
            Width = _dragOrigWidth,
            Height = 95,
            CornerRadius = new Avalonia.CornerRadius(8),
            ClipToBounds = false,
            BorderThickness = new Avalonia.Thickness(0),
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new TransformGroup
            {
                Children = { _dragFlingScale, _dragTiltRotate }
            },
            BoxShadow = new BoxShadows(
                new BoxShadow { OffsetY = 9, Blur = 24, Spread = 1.2, Color = Color.FromArgb(158, garmSearch.R, garmSearch.G, garmSearch.B) },
                new[] { new BoxShadow { OffsetY = 3, Blur = 8, Color = Color.FromArgb(48, 0, 0, 0) } }
                ),
            Child = garmFrame
        };
        CardDragOverlayCanvas.Children.Add(_floatingDragCard);

        Cursor = new Cursor(StandardCursorType.DragMove);
        // Morph state 0 is applied at the row's real position first, so the floating card appears
        // exactly over the hidden row. It then animates to state 1 over 220 ms.
        ApplicaStatoMorphCardDrag(0.0, cardStart);
        AggiornaPosizioneDragCard(pointerPos);
        AvviaAutoScrollDragCard();
        AvviaMorphDragCard(1.0, 220);
    }

    private void AggiornaPosizioneDragCard(Point pointerPos)
    {
        _dragLastPointerPos = pointerPos;
        long now = _dragStopwatch.ElapsedMilliseconds;
        _dragVelocitySamples.Add((pointerPos, now));
        // Only samples from the last 130 ms are kept, but never fewer than two, so a velocity can
        // always be computed even after a pause.
        while (_dragVelocitySamples.Count > 2 && now - _dragVelocitySamples[0].ms > 130)
            _dragVelocitySamples.RemoveAt(0);

        // Qui resta solo il re-apply del morph sullo stato corrente.
        if (_floatingDragCard != null)
            ApplicaStatoMorphCardDrag(_dragMorphT);

        (double vmag, double vLancio, double vFling, double _, double deriva, bool hasFlingVelocity) =
            CalcolaVelocitaRecenteDrag(now);
        double midScreenX = (_dragQueueLeftX + _dragQueueRightX) / 2.0;
        if (_dragTiltRotate != null)
        {
            // Un po' di rotazione proporzionale alla velocità orizzontale
            // rende viva la card trascinata.
            double targetTilt = hasFlingVelocity ? Math.Clamp(vmag * 0.0075, -14, GroupInnerSpacing) : 0;
            // The angle covers 35% of the remaining gap on each move event. For example, from 0
            // toward a target of 10 it goes 3.5, then about 5.8, so the tilt eases in rather than
            // snapping.
            _dragTiltRotate.Angle += (targetTilt - _dragTiltRotate.Angle) * 0.35;
        }

        // Fling: slancio orizzontale molto alto durante l'ultimo scatto —
        // la card vola soltanto in questo caso, non trascinando normalmente.
        bool vicinoCentroCardCoda =
            Math.Abs(pointerPos.X - midScreenX) < 85;
        // A fling needs high speed, enough horizontal push and little drift. It returns at once,
        // so the dismiss zone and the target slots are not updated after the card has been thrown.
        if (hasFlingVelocity && Math.Abs(vmag) >= 1450
            && Math.Abs(vFling) >= 120 && deriva <= 36
            && !vicinoCentroCardCoda)
        {
            EseguiLancioEliminazioneCardAsync(vmag, vLancio);
            return;
        }

        // The margins differ by side: the pointer must go 42 past the left edge but 75 past the
        // right edge to count as outside.
        bool outsideQueueX = pointerPos.X < _dragQueueLeftX - 42
                          || pointerPos.X > _dragQueueRightX + 75;
        // A fast horizontal stroke can enter the dismiss zone even inside the column, with lower
        // thresholds than a full fling.
        bool rapidHorizontalDismiss = hasFlingVelocity
                                  && Math.Abs(vmag) >= 720
                                  && Math.Abs(vFling) >= 55
                                  && deriva <= 38;
        _dragInDismissZone = outsideQueueX || rapidHorizontalDismiss;

        if (_dragDismissOverlay != null) _dragDismissOverlay.Opacity = _dragInDismissZone ? 1.0 : 0.0;
        if (_dragInDismissZone)
        {
            // In the dismiss zone the placeholder fades out and the target update is skipped, so
            // the other cards keep their last offsets.
            if (_dragSlotPlaceholder != null) _dragSlotPlaceholder.Opacity = 0;
            return;
        }
        if (_dragSlotPlaceholder != null) _dragSlotPlaceholder.Opacity = 1.0;
        AggiornaTargetESpostamentiDragCard(pointerPos);
    }
}
