/*
 * Handles a dragged queue card while the pointer moves. A 16 ms dispatcher timer, about 60 ticks
 * per second, scrolls QueueScrollViewer whenever the last pointer position sits in a 48 px band at
 * the top or bottom of the viewport. Each real scroll re-runs AggiornaTargetESpostamentiDragCard,
 * so the drop slot follows the content that moved under a still pointer. That method maps the
 * pointer's Y in MainWorkspaceLayer to a row index, moves the placeholder to that row and shifts
 * the other rows' transforms to open a gap. PulisciOverlayDragCard stops the timer and drops the
 * overlay references.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;

namespace WelnoZa.UI.Views;
public partial class MainWindow
{
    private void AvviaAutoScrollDragCard()
    {
        // Any earlier timer is stopped first, so two tick handlers never scroll the viewer at the
        // same time.
        FermaAutoScrollDragCard();
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        // Kept in the field so FermaAutoScrollDragCard can find and stop this exact timer.
        _cardDragAutoScrollTimer = timer;
        timer.Tick += (_, _) =>
        {
            // The timer keeps ticking but does nothing when no card is dragged, the pointer is in
            // the dismiss zone, or a settle or fling animation owns the card.
            if (_windowClosing || _dragCardIdx < 0 || _dragInDismissZone || _dragLandingInProgress)
            {
                return;
            }

            double maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
            // A max offset of 1 px or less means the content fits the viewport and there is
            // nothing to scroll.
            if (maxOffset <= 1)
            {
                return;
            }

            // The viewport edges are taken in MainWorkspaceLayer coordinates, the same space as
            // _dragLastPointerPos, so the two can be compared directly.
            var vpTopOpt = QueueScrollViewer.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            if (!vpTopOpt.HasValue)
            {
                return;
            }

            double vpTop = vpTopOpt.Value.Y;
            double vpBottom = vpTop + QueueScrollViewer.Bounds.Height;
            double pointerY = _dragLastPointerPos.Y;

            double delta = 0;
            // The edge band is 48 px tall. Speed goes from 4 px per tick at its inner edge
            // up to 4 + 13.5·1.4 ≈ 22.9 px once the pointer is 1.4 bands deep.
            if (pointerY < vpTop + 48)
            {
                // Example: a pointer 12 px below the viewport top gives dist = (48 − 12) / 48 =
                // 0.75 and delta = −(4 + 10.125) ≈ −14.1 px per tick. A pointer above the viewport
                // gives dist > 1, which is capped at 1.4.
                double dist = Math.Clamp((vpTop + 48 - pointerY) / 48, 0, 1.4);
                delta = -(4.0 + 13.5 * dist);
            }
            else if (pointerY > vpBottom - 48)
            {
                double dist = Math.Clamp((pointerY - (vpBottom - 48)) / 48, 0, 1.4);
                delta = 4.0 + 13.5 * dist;
            }

            if (Math.Abs(delta) > 0.1)
            {
                double oldOffset = QueueScrollViewer.Offset.Y;
                // At either end of the range the clamp makes newOffset equal oldOffset, so the
                // check below skips the whole scroll step.
                double newOffset = Math.Clamp(oldOffset + delta, 0, maxOffset);
                if (Math.Abs(newOffset - oldOffset) > 0.1)
                {
                    // The scroll runs only for a change above 0.1 px. The target is then
                    // recomputed from the unchanged pointer position, because the rows moved under
                    // it.
                    FermaAnimazioneCoda();
                    QueueScrollViewer.Offset = new Vector(QueueScrollViewer.Offset.X, newOffset);
                    AggiornaTargetESpostamentiDragCard(_dragLastPointerPos);
                }
            }
        };
        timer.Start();
    }

    private void FermaAutoScrollDragCard()
    {
        _cardDragAutoScrollTimer?.Stop();
        _cardDragAutoScrollTimer = null;
    }

    private void AggiornaTargetESpostamentiDragCard(Point pointerPos)
    {
        // The panel's origin moves with the scroll offset, so the row index below already includes
        // scrolling.
        var panelTopLeftOpt = QueueCardsPanel.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
        if (!panelTopLeftOpt.HasValue) return;
        var panelTopLeft = panelTopLeftOpt.Value;

        // L'indice di destinazione deriva dalla posizione del puntatore rispetto al pannello delle card.
        int rawTarget = (int)Math.Floor((pointerPos.Y - panelTopLeft.Y) / 105.0);
        // Example: a pointer 250 px below the panel top gives floor(250 / 105) = 2. In a two-item
        // queue this is clamped to 1, and a pointer above the panel is clamped to 0. An empty
        // queue gives Max(0, −1) = 0.
        int newTarget = Math.Clamp(rawTarget, 0, Math.Max(0, _coda.Count - 1));

        // Il placeholder è posizionato rispetto all'host di clipping allineato a QueueScrollViewer.
        if (_dragSlotPlaceholder is not null)
        {
            var scrollTopLeftOpt = QueueScrollViewer.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            double scrollWorkspaceX = 0, scrollWorkspaceY = 0;
            var scrollTopLeft = scrollTopLeftOpt ?? new Point();
            // The clip host is sized over the scroll viewer, at least 100 × 100. The placeholder's
            // coordinates are made relative to that host by subtracting the viewer's origin.
            // Without a translated origin or a host, the offsets stay 0.
            if (scrollTopLeftOpt.HasValue && _dragPlaceholderClipHost is not null)
            {
                scrollWorkspaceX = scrollTopLeft.X;
                scrollWorkspaceY = scrollTopLeft.Y;
                _dragPlaceholderClipHost.Width = Math.Max(100.0, QueueScrollViewer.Bounds.Width);
                _dragPlaceholderClipHost.Height = Math.Max(100.0, QueueScrollViewer.Bounds.Height);
                Canvas.SetLeft(_dragPlaceholderClipHost, scrollWorkspaceX);
                Canvas.SetTop(_dragPlaceholderClipHost, scrollWorkspaceY);
            }

            // The 34 px inset and the 105 px row step match the destination that TerminaDragCard
            // uses for the landing animation.
            Canvas.SetLeft(_dragSlotPlaceholder, panelTopLeft.X + 34.0 - scrollWorkspaceX);
            Canvas.SetTop(_dragSlotPlaceholder,  panelTopLeft.Y + (newTarget * 105.0) - scrollWorkspaceY);
        }

        // The placeholder moves on every call, but the row shifts are rewritten only when the
        // target index changes.
        if (newTarget == _dragTargetIdx) return;

        _dragTargetIdx = newTarget;

        for (int i = 0; i < _rowTransforms.Count; i++)
        {
            if (i == _dragCardIdx) continue;

            double shift = 0;
            // Example: dragging row 1 to target 3 moves rows 2 and 3 up by 105. Dragging row 3 to
            // target 1 moves rows 1 and 2 down by 105. Every other row returns to 0, and the
            // dragged row's transform is left alone.
            if (newTarget > _dragCardIdx && i > _dragCardIdx && i <= newTarget)
                shift = -105.0;
            else if (newTarget < _dragCardIdx && i >= newTarget && i < _dragCardIdx)
                shift = 105.0;

            _rowTransforms[i].Y = shift;
        }
    }

    private void PulisciOverlayDragCard()
    {
        // This runs both after a settle and in the fling's finally block. A repeat call only meets
        // null fields and an empty canvas.
        FermaAutoScrollDragCard();
        _floatingDragCard = null;
        _dragPlaceholderClipHost = null;
        _dragSlotPlaceholder = null;
        _dragIconHost = null;
        _dragIconScale = null;
        _dragTitleBlock = null;
        _dragControlsFadeHost = null;
        _dragControlsScale = null;
        _dragTiltRotate = null;
        _dragFlingScale = null;
        _dragDismissOverlay = null;
        _dragVelocitySamples.Clear();
        _dragInDismissZone = false;
        CardDragOverlayCanvas.Children.Clear();
        CardDragOverlayCanvas.IsVisible = false;
    }
}
