/*
 * Drives the drag-to-reorder of queue cards in the main window. A recorded candidate index becomes
 * an active drag once the pointer moves past a small threshold, and the drag ends on release or
 * when the left button is found up. While dragging, the floating card morphs between its full
 * layout and a compact one through a single 0–1 value, animated frame by frame with a cubic
 * ease-out. The file also keeps the copy-count text boxes in sync with the queue, closes the
 * copies drawer when the pointer leaves its hover area, and estimates pointer velocity for fling
 * detection from recent samples.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Writes the copy count of queue item idx into its row text box and, if the drawer is open on
    /// that item, into the drawer box, assigning only when the text differs. An out-of-range idx is
    /// ignored.
    /// </summary>
    private void AggiornaTestoDrawerCopieSeAperto(int idx)
    {
        if (idx < 0 || idx >= _coda.Count) return;
        string nowText = _coda[idx].Copie.ToString();
        if (_copiesTextBoxes.TryGetValue(_coda[idx].Id, out var row) && row.Text != nowText)
            row.Text = nowText;
        if (_drawerCopieIdx == idx && _drawerCopiesTextBox != null && _drawerCopiesTextBox.Text != nowText)
            _drawerCopiesTextBox.Text = nowText;
    }

    /// <summary>
    /// Resets every piece of drawer state to closed (index -1, empty hover rect, null control
    /// references), so later index and null checks treat the drawer as shut, then clears and hides
    /// the canvas.
    /// </summary>
    private void ChiudiDrawerCopie()
    {
        _drawerCopieIdx = -1;
        _drawerHoverRect = default;
        _drawerAnchorHost = null;
        _drawerCopiesTextBox = null;
        _drawerPlusBtn = null;
        _drawerMinusBtn = null;
        CopiesDrawerCanvas.Children.Clear();
        CopiesDrawerCanvas.IsVisible = false;
    }

    private void OnRootPointerMoved(object? sender, PointerEventArgs e)
    {
        // The drawer closes when the pointer leaves its hover rect, but not while a card is being
        // dragged.
        if (_drawerCopieIdx >= 0 && CopiesDrawerCanvas.IsVisible && _dragCardIdx < 0)
        {
            var mp = e.GetPosition(MainWorkspaceLayer);
            if (!_drawerHoverRect.Contains(mp))
                ChiudiDrawerCopie();
        }

        // Nothing more to do while the landing animation runs, or when there is neither a pending
        // candidate nor an active drag.
        if (_dragLandingInProgress || (_dragCandidateIdx < 0 && _dragCardIdx < 0)) return;

        var pos    = e.GetPosition(MainWorkspaceLayer);
        var button = e.GetCurrentPoint(RootGrid).Properties.IsLeftButtonPressed;

        // The left button is already up without a release event reaching here, so the drag is
        // cancelled rather than committed.
        if (!button)
        {
            TerminaDragCard(annulla: true);
            return;
        }

        // Attiva il drag card al primo movimento oltre la soglia
        if (_dragCardIdx < 0 && _dragCandidateIdx >= 0)
        {
            // Euclidean distance from the press point: a move of (3,4) gives 5, below the
            // threshold of 6, so the drag has not started yet.
            double dist = Math.Sqrt(Math.Pow(pos.X - _dragStartPoint.X, 2) + Math.Pow(pos.Y - _dragStartPoint.Y, 2));
            if (dist < 6) return;
            _dragPointer = e.Pointer;
            IniziaDragCard(_dragCandidateIdx, pos);
        }

        // Aggiorna posizione card e stato visivo/layout riga col rispettivo hit-test.
        if (_dragCardIdx >= 0) AggiornaPosizioneDragCard(pos);
    }

    private void OnRootPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // An active drag is committed unless it is already landing; otherwise only pointer capture
        // is released. The candidate is cleared in both cases.
        if (_dragCardIdx >= 0 && !_dragLandingInProgress)
        {
            TerminaDragCard(annulla: false);
        }
        else
        {
            _dragPointer?.Capture(null);
            _dragPointer = null;
        }

        _dragCandidateIdx = -1;
    }

    /// <summary>
    /// Stima la velocità del puntatore dalla traccia recente.
    /// Restituisce valori nulli (fling=false) se le ultime posizioni risalgono a troppo tempo fa (rilascio "pigro").
    /// </summary>
    private (double vx, double vy, double dx, double dy, double angleDeg, bool fling)
        CalcolaVelocitaRecenteDrag(long nowMs)
    {
        // With fewer than two samples, no fling is reported and the angle defaults to 90.
        if (_dragVelocitySamples.Count < 2) return (0, 0, 0, 0, 90, false);

        var last = _dragVelocitySamples[^1];
        // If the last sample is older than 95 ms, the pointer rested before release and no fling
        // is reported.
        if (nowMs - last.ms > 95) return (0, 0, 0, 0, 90d, false);

        (Point p, long ms) first = _dragVelocitySamples[0];
        // Takes the earliest sample within 110 ms of the last one; if none qualifies, the first
        // sample is kept.
        for (int k = 0; k < _dragVelocitySamples.Count - 1; k++)
        {
            if (last.ms - _dragVelocitySamples[k].ms <= 110)
            {
                first = _dragVelocitySamples[k];
                break;
            }
        }

        // The span is floored at 16 ms so that close samples cannot produce huge speeds: 40 px
        // over 10 ms counts as 0.016 s, giving 2500 px/s.
        double sec = Math.Max(16, last.ms - first.ms) / 1000.0;
        double dx  = last.p.X - first.p.X;
        double dy  = last.p.Y - first.p.Y;
        double vx  = dx / sec;
        double vy  = dy / sec;
        // Angle from the horizontal folded into 0–90 degrees: 0 is a purely horizontal move, close
        // to 90 a vertical one.
        double angle = Math.Atan2(Math.Abs(dy), Math.Max(0.001, Math.Abs(dx))) * (180.0 / Math.PI);

        return (vx, vy, dx, dy, angle, true);
    }

    private void ApplicaStatoMorphCardDrag(double t, Point? overrideTopLeft = null)
    {
        // The clamped value is stored even without a floating card, so the next animation starts
        // from it.
        _dragMorphT = Math.Clamp(t, 0, 1);
        if (_floatingDragCard == null) return;

        double origW = _dragOrigWidth;
        double compactW = Math.Min(355, origW);
        double w = origW + (compactW - origW) * _dragMorphT;
        // Height goes from 95 to 52: at t=0.5 it is 73.5.
        double h = 95 + (52 - 95) * _dragMorphT;
        _floatingDragCard.Width = w;
        _floatingDragCard.Height = h;

        if (_dragIconHost != null && _dragIconScale != null)
        {
            double il = 6 + (12 - 6) * _dragMorphT;
            double it = 15 + (6 - 15) * _dragMorphT;
            double isc = 1.0 + (0.4 - 1.0) * _dragMorphT;
            Canvas.SetLeft(_dragIconHost, il);
            Canvas.SetTop(_dragIconHost, it);
            _dragIconScale.ScaleX = isc;
            _dragIconScale.ScaleY = isc;
        }

        if (_dragTitleBlock != null)
        {
            double tl = 98 + (54 - 98) * _dragMorphT;
            double tt = 14 + 3 * _dragMorphT;
            // Title width goes from origW-146 to compactW-72, floored at 120. With origW 500 it
            // runs from 354 to 283.
            double tw = Math.Max(120, origW - 146
                        + (compactW - 72 - (origW - 146)) * _dragMorphT);
            double fs = 14 + (13 - 14) * _dragMorphT;
            Canvas.SetLeft(_dragTitleBlock, tl);
            Canvas.SetTop(_dragTitleBlock, tt);
            _dragTitleBlock.MaxWidth = tw;
            _dragTitleBlock.FontSize = fs;
        }

        // Meta e controlli copie: dissolvenza e leggera compressione verso lo stato compatto.
        if (_dragControlsFadeHost != null && _dragControlsScale != null)
        {
            // Fades 1.45 times faster than the morph, so the controls are fully transparent from
            // about t=0.69.
            double froO = Math.Clamp(1.0 - _dragMorphT * 1.45, 0, 1);
            double froSc = 1.0 + (0.86 - 1.0) * _dragMorphT;
            _dragControlsFadeHost.Opacity = froO;
            _dragControlsScale.ScaleX = froSc;
            _dragControlsScale.ScaleY = froSc;
        }

        // Posizione imposta dal chiamante.
        if (overrideTopLeft is { } forced)
        {
            Canvas.SetLeft(_floatingDragCard, forced.X);
            Canvas.SetTop(_floatingDragCard, forced.Y);
            return;
        }

        // Morph libero (rilascio/annullamento): dal punto grab corrente alla
        // posizione "centrata sotto il cursore" nel layout stilizzato.
        double lFloat = _dragLastPointerPos.X - _dragGrabOffsetX;
        double tFloat = _dragLastPointerPos.Y - _dragGrabOffsetY;
        double lRest  = _dragLastPointerPos.X - w * 0.5;
        double tRest  = _dragLastPointerPos.Y - h * 0.5;
        Canvas.SetLeft(_floatingDragCard, lFloat + (lRest - lFloat) * _dragMorphT);
        Canvas.SetTop(_floatingDragCard, tFloat + (tRest - tFloat) * _dragMorphT);
    }

    /// <summary>Easing parametrico del morph base tra le due posizioni (0=fluttuante, 1=stilizzato).</summary>
    private void AvviaMorphDragCard(double targetT, double durationMs)
    {
        // Bumping the id makes any earlier running animation stop at its next frame.
        int animId = Interlocked.Increment(ref _dragMorphAnimId);
        double startT = _dragMorphT;

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        // Without a top level there are no animation frames, so the final state is applied at
        // once.
        if (topLevel == null)
        {
            ApplicaStatoMorphCardDrag(targetT);
            return;
        }

        var ease = new CubicEaseOut();
        TimeSpan? firstTs = null;

        void Step(TimeSpan ts)
        {
            if (animId != _dragMorphAnimId) return;

            // The first frame's timestamp is the origin for elapsed time.
            firstTs ??= ts;
            double elapsed = (ts - firstTs.Value).TotalMilliseconds;
            // In design preview the card snaps straight to the target.
            if (!MotoreTrascinamento.DebugDesignPreview)
            {
                double t = Math.Clamp(elapsed / durationMs, 0, 1);
                double eased = ease.Ease(t);
                double frac = startT + (targetT - startT) * eased;
                ApplicaStatoMorphCardDrag(frac);
                // Another frame is requested until frac is within 0.0001 of the target.
                if (Math.Abs(targetT - frac) >= 0.0001 && (elapsed < durationMs || Math.Abs(frac - targetT) > 0.0001))
                    topLevel.RequestAnimationFrame(Step);
            }
            else
                ApplicaStatoMorphCardDrag(targetT);
        }

        topLevel.RequestAnimationFrame(Step);
    }
}
