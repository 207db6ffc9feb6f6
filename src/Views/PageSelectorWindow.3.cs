using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow
{
    // Drag & drop pagine selettore
    private void IniziaDragPaginaSelettore(int slotIdx, Avalonia.Point pointerPos)
    {
        if (slotIdx < 0 || slotIdx >= _vociSelettore.Count || slotIdx >= _pageSelectorCards.Count) return;

        // Clear any leftover translations first, otherwise the TranslatePoint calls below would
        // record shifted positions as rest positions.
        ResetSpostamentiPagineSelettore();
        _psRestItemOrigins.Clear();
        _psRestShellOrigins.Clear();
        _psRestShellSizes.Clear();

        // Snapshot the resting layout once, before anything moves. Hit testing, placeholder
        // placement and neighbour shifts all use these lists rather than live bounds, which change
        // as cards slide aside.
        for (int i = 0; i < _pageSelectorCards.Count; i++)
        {
            var card = _pageSelectorCards[i];
            var itemOffset = card.ItemPanel.TranslatePoint(new Point(0, 0), PageSelectorGridPanel) ?? new Point(0, 0);
            var slotOffset = card.SlotContainer.TranslatePoint(new Point(0, 0), PageSelectorGridPanel) ?? itemOffset;

            // Bounds can still be zero before the first layout pass, so fall back to the declared
            // size and never go below 40 pixels.
            double slotW = Math.Max(40, card.SlotContainer.Bounds.Width > 1 ? card.SlotContainer.Bounds.Width : card.SlotContainer.Width);
            double slotH = Math.Max(40, card.SlotContainer.Bounds.Height > 1 ? card.SlotContainer.Bounds.Height : card.SlotContainer.Height);
            double visualW = Math.Max(40, card.PageShadowShell.Bounds.Width > 1 ? card.PageShadowShell.Bounds.Width : card.PageShadowShell.Width);
            double visualH = Math.Max(40, card.PageShadowShell.Bounds.Height > 1 ? card.PageShadowShell.Bounds.Height : card.PageShadowShell.Height);

            // For a quarter turn the shell's width and height swap, so the shell is re-centred
            // inside the slot using the swapped dimensions.
            bool rotated = i < _vociSelettore.Count && (_vociSelettore[i].RotationDeg == 90 || _vociSelettore[i].RotationDeg == 270);
            var shellW = rotated ? visualH : visualW;
            var shellH = rotated ? visualW : visualH;

            var shellOrigin = new Point(
                slotOffset.X + (slotW - shellW) * 0.5,
                slotOffset.Y + (slotH - shellH) * 0.5);

            _psRestItemOrigins.Add(itemOffset);
            _psRestShellOrigins.Add(shellOrigin);
            _psRestShellSizes.Add(new Size(shellW, shellH));
        }

        _psDragSlotIdx    = slotIdx;
        _psDragTargetIdx  = slotIdx;
        _psLastPointerPos = pointerPos;
        _psVelSamples.Clear();
        _psDragSw.Restart();
        // Seed the velocity history with a zero-time sample, so the first move already has a
        // reference point for the tilt.
        _psVelSamples.Add((pointerPos, 0L));

        var card_ = _pageSelectorCards[slotIdx];
        var voce  = _vociSelettore[slotIdx];
        bool isBlank = voce.OrigPageIdx < 0;
        var thumb = (!isBlank && voce.OrigPageIdx < _miniatureSelettore.Count)
            ? _miniatureSelettore[voce.OrigPageIdx] : null;

        _psFloatingW = Math.Max(60, _psRestShellSizes[slotIdx].Width);
        _psFloatingH = Math.Max(60, _psRestShellSizes[slotIdx].Height);

        var gridOriginInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
        // If the grid cannot be mapped into the modal, centre the preview on the pointer instead.
        var floatOrigin = gridOriginInModal.HasValue
            ? new Point(gridOriginInModal.Value.X + _psRestShellOrigins[slotIdx].X,
                        gridOriginInModal.Value.Y + _psRestShellOrigins[slotIdx].Y)
            : new Point(pointerPos.X - _psFloatingW * 0.5, pointerPos.Y - _psFloatingH * 0.5);

        // The card is only hidden, not removed, so its slot keeps its place in the layout during
        // the drag.
        card_.ItemPanel.Opacity = 0.0;

        PageSelectorDragOverlayCanvas.Children.Clear();
        PageSelectorDragOverlayCanvas.IsVisible = true;

        _psSlotPlaceholder = new Border
        {
            Width  = _psFloatingW,
            Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            Background   = new SolidColorBrush(Color.FromArgb(30, _owner.AccentBaseColor.R, _owner.AccentBaseColor.G, _owner.AccentBaseColor.B)),
            BorderBrush  = new SolidColorBrush(Color.FromArgb(165, _owner.AccentBaseColor.R, _owner.AccentBaseColor.G, _owner.AccentBaseColor.B)),
            BorderThickness = new Avalonia.Thickness(1.8),
            IsHitTestVisible = false,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() }
            }
        };
        Avalonia.Controls.Canvas.SetLeft(_psSlotPlaceholder, floatOrigin.X);
        Avalonia.Controls.Canvas.SetTop (_psSlotPlaceholder, floatOrigin.Y);
        PageSelectorDragOverlayCanvas.Children.Add(_psSlotPlaceholder);

        Control pageContent;
        if (isBlank)
        {
            pageContent = new Border
            {
                Width = _psFloatingW, Height = _psFloatingH,
                Background = new SolidColorBrush(Color.FromRgb(250, 251, 254)),
                Child = new TextBlock
                {
                    Text = "Pagina\nBianca", TextAlignment = TextAlignment.Center, FontSize = 11.5, FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(_owner.OttieniColoreAccentoTema()),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
        else
        {
            pageContent = new Grid
            {
                Width = _psFloatingW, Height = _psFloatingH, Background = Brushes.White,
                Children =
                {
                    new Image { Source = thumb, Stretch = Stretch.Uniform, RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                        RenderTransform = voce.RotationDeg != 0 ? new RotateTransform(voce.RotationDeg) : null }
                }
            };
        }

        _psFloatingScale = new ScaleTransform(1.0, 1.0)
        {
            Transitions = new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() }
            }
        };
        _psFloatingTilt = new RotateTransform(0.0);

        var floatTransform = new Avalonia.Media.TransformGroup();
        floatTransform.Children.Add(_psFloatingScale);
        floatTransform.Children.Add(_psFloatingTilt);

        var floatPageClip = new Border
        {
            Width = _psFloatingW, Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            ClipToBounds = true,
            Background  = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 114, 214)),
            BorderThickness = new Avalonia.Thickness(1.6),
            Child = pageContent
        };

        _psFloatingPage = new Border
        {
            Width  = _psFloatingW, Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            ClipToBounds = false,
            RenderTransformOrigin = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
            RenderTransform = floatTransform,
            BoxShadow = new BoxShadows(
                new BoxShadow { OffsetY = 10, Blur = 26, Spread = 1.5, Color = Color.FromArgb(145, 0, 103, 192) },
                new[] { new BoxShadow { OffsetY =  4, Blur = 10, Color = Color.FromArgb(65, 0, 0, 0) } }),
            Child = floatPageClip
        };
        Avalonia.Controls.Canvas.SetLeft(_psFloatingPage, floatOrigin.X);
        Avalonia.Controls.Canvas.SetTop (_psFloatingPage, floatOrigin.Y);
        PageSelectorDragOverlayCanvas.Children.Add(_psFloatingPage);

        // The scale is set after the element is added, so the ScaleTransform transitions animate
        // the lift from 1.0 to 1.07.
        _psFloatingScale.ScaleX = 1.07;
        _psFloatingScale.ScaleY = 1.07;

        Cursor = new Cursor(StandardCursorType.DragMove);
        // Run one update straight away so the placeholder, tilt and target are in place before the
        // first pointer move.
        AggiornaPosizioneDragPaginaSelettore(pointerPos);
    }

    private void OnPageSelectorBackgroundPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A marquee never starts while a page drag, a hold or a landing animation is in progress.
        if (e.Handled || _psDragLanding || _psDragSlotIdx >= 0 || _psHoldSlotIdx >= 0) return;
        if (!e.GetCurrentPoint(PageSelectorScrollViewer).Properties.IsLeftButtonPressed) return;
        if (_vociSelettore.Count == 0) return;

        _psMarqueePending    = true;
        _psMarqueeActive     = false;
        _psMarqueeStartPos   = e.GetPosition(PageSelectorModal);
        _psMarqueePointer    = e.Pointer;
        // Keep the selection as it was at press time. Each marquee update starts again from this
        // state, so pages the rectangle leaves go back to their earlier state.
        _psMarqueeInitialSel = _vociSelettore.Select(v => v.Selected).ToArray();
        // Capture the pointer on the modal so moves and releases outside the grid still reach the
        // marquee.
        e.Pointer.Capture(PageSelectorModal);
        e.Handled = true;
    }

    private void AggiornaMarqueeSelezionePagine(Point curPos, KeyModifiers modifiers)
    {
        var scrollOrigin         = PageSelectorScrollViewer.TranslatePoint(new Point(0, 0), PageSelectorModal);
        if (scrollOrigin == null) return;
        double sLeft             = scrollOrigin.Value.X;
        double sTop              = scrollOrigin.Value.Y;
        double sRight            = sLeft + PageSelectorScrollViewer.Bounds.Width;
        double sBottom           = sTop  + PageSelectorScrollViewer.Bounds.Height;

        // Auto-scroll verticale durante marquee vicino ai bordi del viewport
        {
            double maxSc = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
            // Auto-scroll only when there is more than one pixel to scroll. Each event moves by 10
            // px within a 26 px band at each edge, clamped to the range 0..maxSc.
            if (maxSc > 1.0)
            {
                if (curPos.Y < sTop + 26 && PageSelectorScrollViewer.Offset.Y > 0)
                    PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Max(0, PageSelectorScrollViewer.Offset.Y - 10));
                else if (curPos.Y > sBottom - 26 && PageSelectorScrollViewer.Offset.Y < maxSc)
                    PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Min(maxSc, PageSelectorScrollViewer.Offset.Y + 10));
            }
        }

        // The rectangle is clipped to the scroll viewport and never smaller than 1×1, so a flat
        // drag still intersects.
        double mL = Math.Clamp(Math.Min(_psMarqueeStartPos.X, curPos.X), sLeft, sRight);
        double mT = Math.Clamp(Math.Min(_psMarqueeStartPos.Y, curPos.Y), sTop,  sBottom);
        double mR = Math.Clamp(Math.Max(_psMarqueeStartPos.X, curPos.X), sLeft, sRight);
        double mB = Math.Clamp(Math.Max(_psMarqueeStartPos.Y, curPos.Y), sTop,  sBottom);
        var rect = new Rect(mL, mT, Math.Max(1, mR - mL), Math.Max(1, mB - mT));

        if (_psMarqueeRect == null)
        {
            var accent = _owner.OttieniColoreAccentoTema();
            _psMarqueeRect = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(46, accent.R, accent.G, accent.B)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(215, accent.R, accent.G, accent.B)),
                BorderThickness = new Avalonia.Thickness(1.5),
                CornerRadius    = new Avalonia.CornerRadius(5),
                IsHitTestVisible = false,
            };
            PageSelectorDragOverlayCanvas.Children.Add(_psMarqueeRect);
            PageSelectorDragOverlayCanvas.IsVisible = true;
        }

        Avalonia.Controls.Canvas.SetLeft(_psMarqueeRect, rect.X);
        Avalonia.Controls.Canvas.SetTop(_psMarqueeRect,  rect.Y);
        _psMarqueeRect.Width  = rect.Width;
        _psMarqueeRect.Height = rect.Height;

        bool ctrl  = (modifiers & KeyModifiers.Control) != 0;
        bool shift = (modifiers & KeyModifiers.Shift)   != 0;
        bool alt   = (modifiers & KeyModifiers.Alt)     != 0;

        bool changed = false;
        for (int i = 0; i < _pageSelectorCards.Count && i < _vociSelettore.Count; i++)
        {
            var slot = _pageSelectorCards[i].SlotContainer;
            var pos  = slot.TranslatePoint(new Point(0, 0), PageSelectorModal);
            if (!pos.HasValue) continue;
            var slotRect   = new Rect(pos.Value.X, pos.Value.Y, slot.Bounds.Width, slot.Bounds.Height);
            bool intersect = rect.Intersects(slotRect);
            // Falls back to the live state if a page was added after the initial snapshot.
            bool initSel   = _psMarqueeInitialSel != null && i < _psMarqueeInitialSel.Length
                                 ? _psMarqueeInitialSel[i] : _vociSelettore[i].Selected;
            // Alt toggles the pages under the rectangle, Ctrl adds them, Shift removes them, and
            // with no modifier the selection is exactly what the rectangle covers. Alt is tested
            // first, then Ctrl, then Shift.
            bool newSel = alt   ? (intersect ? !initSel  : initSel)
                        : ctrl  ? (initSel  |  intersect)
                        : shift ? (initSel  && !intersect)
                        :         intersect;
            if (_vociSelettore[i].Selected != newSel)
            {
                _vociSelettore[i].Selected = newSel;
                _pageSelectorCards[i].RefreshAppearance();
                changed = true;
            }
        }
        if (changed) AggiornaIconeModalePagine();
    }

    private void TerminaMarqueeSelezionePagine()
    {
        _psMarqueePending = false;
        _psMarqueeActive  = false;
        _psMarqueeInitialSel = null;
        if (_psMarqueePointer != null)
        {
            // Releasing capture is wrapped so a pointer that is already gone cannot stop the
            // cleanup.
            try { _psMarqueePointer.Capture(null); } catch { }
            _psMarqueePointer = null;
        }
        if (_psMarqueeRect != null)
        {
            PageSelectorDragOverlayCanvas.Children.Remove(_psMarqueeRect);
            _psMarqueeRect = null;
        }
        // The overlay canvas is shared with page drags, so it is hidden only when no drag is using
        // it.
        if (_psDragSlotIdx < 0) PageSelectorDragOverlayCanvas.IsVisible = false;
    }

    private void OnPageSelectorModalPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (!PageSelectorModal.IsVisible || _psDragLanding) return;

        // Marquee rubber-band in selezione pagine
        if (_psMarqueePending || _psMarqueeActive)
        {
            var curPos = e.GetPosition(PageSelectorModal);
            // A move with the left button up means the release was missed, so end the marquee
            // here.
            if (!e.GetCurrentPoint(PageSelectorModal).Properties.IsLeftButtonPressed)
            { TerminaMarqueeSelezionePagine(); return; }
            // A 5 px threshold on either axis keeps a simple click from clearing the selection
            // through a zero-size marquee.
            if (!_psMarqueeActive
                && (Math.Abs(curPos.X - _psMarqueeStartPos.X) >= 5
                 || Math.Abs(curPos.Y - _psMarqueeStartPos.Y) >= 5))
                _psMarqueeActive = true;
            if (_psMarqueeActive)
                AggiornaMarqueeSelezionePagine(curPos, e.KeyModifiers);
            e.Handled = true;
            return;
        }

        if (_psHoldSlotIdx < 0 && _psDragSlotIdx < 0) return;

        var pos = e.GetPosition(PageSelectorModal);
        _psLastPointerPos = pos;

        // As above for drags: a release seen here commits a running drag, or cancels a pending
        // hold.
        if (!e.GetCurrentPoint(PageSelectorModal).Properties.IsLeftButtonPressed)
        {
            if (_psDragSlotIdx >= 0) _ = TerminaDragPaginaSelettoreAsync(commit: true);
            else AnnullaHoldEDragPaginaSelettore();
            return;
        }

        if (_psDragSlotIdx >= 0)
        {
            AggiornaPosizioneDragPaginaSelettore(pos);
            e.Handled = true;
        }
    }

    private void AggiornaPosizioneDragPaginaSelettore(Point pointerPos)
    {
        if (_psFloatingPage == null || _psRestItemOrigins.Count == 0) return;

        long ms = _psDragSw.ElapsedMilliseconds;
        _psVelSamples.Add((pointerPos, ms));
        // Keep roughly the last 100 ms of samples for the velocity estimate, but always at least
        // two so a speed can still be computed after a pause.
        while (_psVelSamples.Count > 2 && ms - _psVelSamples[0].ms > 100)
            _psVelSamples.RemoveAt(0);

        // The floating page is centred on the pointer. Its start position is instead placed over
        // the card, so the first update makes it jump to the pointer.
        Avalonia.Controls.Canvas.SetLeft(_psFloatingPage, pointerPos.X - _psFloatingW * 0.5);
        Avalonia.Controls.Canvas.SetTop (_psFloatingPage, pointerPos.Y - _psFloatingH * 0.5);

        if (_psFloatingTilt != null && _psVelSamples.Count >= 2)
        {
            var oldest = _psVelSamples[0];
            // The 16 ms floor stops a near-zero time span from inflating the speed. For example,
            // 300 px over 100 ms gives 3000 px/s, which times 0.0065 is a 19.5° target, clamped to
            // 11°.
            long dt = Math.Max(16, ms - oldest.ms);
            double rawVX = (pointerPos.X - oldest.pos.X) / (dt / 1000.0);
            double target = Math.Clamp(rawVX * 0.0065, -11, 11);
            // Move 35% of the way to the target on each event, so the tilt eases in and out
            // instead of jumping.
            _psFloatingTilt.Angle += (target - _psFloatingTilt.Angle) * 0.35;
        }

        // Auto-scroll durante il drag vicino ai bordi del viewport
        {
            var svpOrigin = PageSelectorScrollViewer.TranslatePoint(new Point(0, 0), PageSelectorModal);
            if (svpOrigin.HasValue)
            {
                double localY = pointerPos.Y - svpOrigin.Value.Y;
                double vpH    = PageSelectorScrollViewer.Bounds.Height;
                double maxSc  = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
                if (maxSc > 1.0)
                {
                    // The drag uses a wider 42 px edge band and a 12 px step, measured inside the
                    // viewport.
                    if (localY < 42 && PageSelectorScrollViewer.Offset.Y > 0)
                        PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Max(0, PageSelectorScrollViewer.Offset.Y - 12));
                    else if (localY > vpH - 42 && PageSelectorScrollViewer.Offset.Y < maxSc)
                        PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Min(maxSc, PageSelectorScrollViewer.Offset.Y + 12));
                }
            }
        }

        var gridOriginInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
        if (gridOriginInModal == null) return;
        var g = gridOriginInModal.Value;
        var pointerInGrid = new Point(pointerPos.X - g.X, pointerPos.Y - g.Y);

        // Nearest shell center
        int nearest = _psDragTargetIdx;
        double best = double.MaxValue;
        for (int i = 0; i < _psRestShellOrigins.Count; i++)
        {
            double cx = _psRestShellOrigins[i].X + _psRestShellSizes[i].Width * 0.5;
            double cy = _psRestShellOrigins[i].Y + _psRestShellSizes[i].Height * 0.5;
            double d  = Math.Pow(pointerInGrid.X - cx, 2) + Math.Pow(pointerInGrid.Y - cy, 2);
            if (d < best) { best = d; nearest = i; }
        }

        if (_psSlotPlaceholder != null && nearest >= 0 && nearest < _psRestShellOrigins.Count)
        {
            _psSlotPlaceholder.Width  = _psRestShellSizes[nearest].Width;
            _psSlotPlaceholder.Height = _psRestShellSizes[nearest].Height;
            Avalonia.Controls.Canvas.SetLeft(_psSlotPlaceholder, g.X + _psRestShellOrigins[nearest].X);
            Avalonia.Controls.Canvas.SetTop (_psSlotPlaceholder, g.Y + _psRestShellOrigins[nearest].Y);
        }

        // Neighbour shifts are only recomputed when the target slot changes, not on every pointer
        // move.
        if (nearest != _psDragTargetIdx && nearest >= 0 && nearest < _pageSelectorCards.Count)
        {
            _psDragTargetIdx = nearest;
            for (int i = 0; i < _pageSelectorCards.Count; i++)
            {
                if (i == _psDragSlotIdx || i >= _psRestItemOrigins.Count) continue;
                int dest = i;
                // Work out the slot each card would occupy if the dragged page were dropped at
                // nearest. Dragging forward (slot 2 to 5) shifts cards 3..5 back one slot;
                // dragging backward (slot 5 to 2) shifts cards 2..4 forward one. The dragged card
                // keeps its place and stays hidden.
                if (nearest > _psDragSlotIdx && i > _psDragSlotIdx && i <= nearest)
                    dest = i - 1;
                else if (nearest < _psDragSlotIdx && i >= nearest && i < _psDragSlotIdx)
                    dest = i + 1;

                // The shift is the difference between captured rest origins, so cards slide by
                // whole slots whatever the grid layout. Because the origins were recorded before
                // any shift, translated cards do not feed back into the maths.
                double tx = _psRestItemOrigins[dest].X - _psRestItemOrigins[i].X;
                double ty = _psRestItemOrigins[dest].Y - _psRestItemOrigins[i].Y;

                _pageSelectorCards[i].SlotShiftTx.X = tx;
                _pageSelectorCards[i].SlotShiftTx.Y = ty;
            }
        }
    }
}
