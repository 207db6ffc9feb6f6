/*
 * Flings a dragged card out of the queue and deletes it. The method captures the dragged index,
 * item id and floating card, clears the drag fields, and keeps _dragLandingInProgress and
 * _eliminazioneCardInCorso set for its whole run. It closes the gap in the rows, then animates the
 * card off screen in two timed phases. After that it records an undo step with a toast, removes
 * the item by id and syncs. The finally block clears the overlay and both flags even if something
 * throws. The file also declares the drag's state fields, which the move and settle code share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Animation.Easings;
using System.Net.Http;
using Cursor = Avalonia.Input.Cursor;

namespace WelnoZa.UI.Views;
public partial class MainWindow
{
    /// <summary>
    /// Shared by both fling phases. A cubic ease-in starts slowly and speeds up, so the card leaves
    /// at its fastest.
    /// </summary>
    private static readonly Easing CardDismissAccelerateEasing = new CubicEaseIn();

    private async Task EseguiLancioEliminazioneCardAsync(double launchVx, double launchVy)
    {
        // Does nothing when another landing is running or no card with a valid index is being
        // dragged.
        if (_dragLandingInProgress || _dragCardIdx < 0 || _dragCardIdx >= _coda.Count)
        {
            return;
        }

        FermaAutoScrollDragCard();
        int    fromIdx = _dragCardIdx;
        // The id is kept because _coda can change during the awaited animation. The name lookup
        // and the removal later fall back to searching by this id.
        ulong  itemId  = _coda[fromIdx].Id;
        // A local reference is kept because PulisciOverlayDragCard nulls _floatingDragCard.
        Control? card   = _floatingDragCard;

        // The same reset as in TerminaDragCard, done before any await so pointer handlers see no
        // active drag.
        _dragCardIdx      = -1;
        _dragCandidateIdx = -1;
        _dragTargetIdx    = -1;
        _dragInDismissZone = false;
        Cursor = Cursor.Default;
        _dragPointer?.Capture(null);
        _dragPointer = null;
        Interlocked.Increment(ref _dragMorphAnimId); // ferma animazione spring pendente

        // La card lanciata e le altre rientrano direttamente in stato di eliminazione.
        _dragLandingInProgress  = true;
        _eliminazioneCardInCorso = true;

        try
        {
            // Il placeholder sparisce; l'overlay di eliminazione resta pienamente visibile.
            if (_dragSlotPlaceholder is not null)
            {
                _dragSlotPlaceholder.Opacity = 0;
            }

            if (_dragDismissOverlay is not null)
            {
                _dragDismissOverlay.Opacity = 1.0;
            }

            // I bordi-catena sopra e sotto la card eliminata scompaiono subito.
            if (fromIdx < _chainControls.Count && _chainControls[fromIdx] is Control fromChain)
            {
                fromChain.Opacity = 0;
            }

            if (fromIdx + 1 < _chainControls.Count && _chainControls[fromIdx + 1] is Control nextChain)
            {
                nextChain.Opacity = 0;
            }

            // Le altre card rientrano immediatamente verso il proprio slot.
            for (int ri = 0; ri < _rowTransforms.Count; ri++)
            {
                if (ri != fromIdx)
                {
                    // Example: flinging row 2 sets row 3 and below to −105, closing the gap, while
                    // rows 0 and 1 return to 0.
                    _rowTransforms[ri].Y = ri > fromIdx ? -105.0 : 0.0;
                }
            }

            if (card is not null)
            {
                double startX      = Canvas.GetLeft(card);
                double startY      = Canvas.GetTop(card);
                double startAngle  = _dragTiltRotate?.Angle ?? 0.0;
                double dir         = launchVx >= 0 ? 1.0 : -1.0;
                // The horizontal travel is at least 540 px, or 62 % of RootGrid's width; a 1200 px
                // wide window gives 744 px. Only the sign of launchVx is used here.
                double flyDistX    = Math.Max(540, RootGrid.Bounds.Width * 0.62) * dir;
                // Example: vy = 500 gives 110 px of drift, and vy = 2000 would give 440 but is
                // capped at 210.
                double flyDistY    = Math.Clamp(launchVy * 0.22, -210, 210);

                var topLevel       = TopLevel.GetTopLevel(this);
                if (topLevel is not null)
                {
                    var tcs            = new TaskCompletionSource<bool>();
                    TimeSpan? firstTs  = null;
                    const double durPhase1 = 520.0;
                    const double durPhase2 = 190.0;

                    // Phase 1 lasts 520 ms: the card slides flyDistX, tilts 26° in its direction
                    // and shrinks to 0.94. Phase 2 lasts 190 ms: it drifts by flyDistY, tilts 14°
                    // more and shrinks to 0.61. Time counts from the first frame.
                    void OnFrame(TimeSpan ts)
                    {
                        double ms = 0;
                        if (firstTs.HasValue)
                        {
                            ms = (ts - firstTs.Value).TotalMilliseconds;
                        }
                        else
                        {
                            firstTs = ts;
                        }

                        double phase1T = Math.Clamp(ms / durPhase1, 0.0, 1.0);
                        double eased1  = CardDismissAccelerateEasing.Ease(phase1T);

                        Canvas.SetLeft(card, startX + flyDistX * eased1);
                        if (_dragTiltRotate is not null)
                        {
                            _dragTiltRotate.Angle = startAngle + dir * 26.0 * eased1;
                        }
                        if (_dragFlingScale is not null)
                        {
                            _dragFlingScale.ScaleX = 1.0 - 0.06 * eased1;
                            _dragFlingScale.ScaleY = 1.0 - 0.06 * eased1;
                        }

                        // Phase 2 begins on the first frame where 520 ms have passed, so its
                        // progress is measured from the end of phase 1.
                        if (phase1T < 1.0)
                        {
                            topLevel.RequestAnimationFrame(OnFrame);
                            return;
                        }

                        double phase2T = Math.Clamp((ms - durPhase1) / durPhase2, 0.0, 1.0);
                        double eased2  = CardDismissAccelerateEasing.Ease(phase2T);

                        Canvas.SetLeft(card, startX + flyDistX + (flyDistY * eased2));
                        Canvas.SetTop(card,  startY + (flyDistY * eased2));
                        if (_dragTiltRotate is not null)
                        {
                            // La rotazione residua usa un proprio easing decelerante.
                            double rotEased = 1.0 - Math.Pow(1.0 - phase2T, 3);
                            _dragTiltRotate.Angle = startAngle + dir * (26.0 + 14.0 * rotEased);
                        }
                        if (_dragFlingScale is not null)
                        {
                            // Starts from 0.94, where phase 1 ended, so the scale does not jump
                            // between the phases.
                            _dragFlingScale.ScaleX = 0.94 - 0.33 * eased2;
                            _dragFlingScale.ScaleY = 0.94 - 0.33 * eased2;
                        }

                        if (phase2T < 1.0)
                        {
                            topLevel.RequestAnimationFrame(OnFrame);
                            return;
                        }

                        tcs.TrySetResult(true);
                    }

                    topLevel.RequestAnimationFrame(OnFrame);

                    await tcs.Task;
                }
            }

            // Clearing the overlay before the list changes keeps the flung card from lingering
            // over the rebuilt queue.
            PulisciOverlayDragCard();

            string eliminatoName;
            // The item is looked up at its old position first, then by id, and "Documento" is used
            // if it is gone.
            if (fromIdx < _coda.Count && _coda[fromIdx].Id == itemId)
            {
                eliminatoName = _coda[fromIdx].Nome;
            }
            else
            {
                eliminatoName = _coda.FirstOrDefault(x => x.Id == itemId)?.Nome ?? "Documento";
            }
            // Recorded before the removal, so the snapshot still holds the item and undo can
            // restore it at fromIdx. RegistraUndoEliminazione always shows the toast with its undo
            // action.
            RegistraUndoEliminazione($"Rimosso \"{eliminatoName}\"", itemId, fromIdx);
            // Per-item state keyed by the id is dropped along with the item.
            _cardGiaAnimate.Remove(itemId);
            _prevCardLinkStates.Remove(itemId);
            // The item is removed by position only if that slot still holds the same id; otherwise
            // it is found by id. If the item is missing, nothing is removed.
            if (fromIdx < _coda.Count && _coda[fromIdx].Id == itemId)
            {
                _coda.RemoveAt(fromIdx);
            }
            else
            {
                int i = _coda.FindIndex(x => x.Id == itemId);
                if (i >= 0) _coda.RemoveAt(i);
            }
            // Whichever item ends up first has UnisciAlPrecedente cleared, as after a reorder.
            if (_coda.Count > 0) _coda[0].UnisciAlPrecedente = false;
            await SincronizzaCodaAsync(false);
        }
        finally
        {
            // Rimuove il fantasma animato: la card reale è disposta da SincronizzaCodaAsync.
            PulisciOverlayDragCard();
            // The flags are cleared last, so new drags wait until the overlay is gone.
            _dragLandingInProgress  = false;
            _eliminazioneCardInCorso = false;
        }
    }

    // ── Stato del drag della card ──
    // A press on a card's name area makes it a candidate (_dragCandidateIdx, _dragStartPoint in
    // MainWorkspaceLayer coordinates, _dragPointer); moving past the threshold starts the drag.
    private Point _dragStartPoint;
    /// <summary>
    /// The captured pointer. Every end path releases it with Capture(null) and clears this field.
    /// </summary>
    private IPointer? _dragPointer;
    /// <summary>
    /// Kept in MainWorkspaceLayer coordinates. The auto-scroll ticks, the target computation and
    /// the dismiss-margin test all read it.
    /// </summary>
    private Point _dragLastPointerPos;
    /// <summary>
    /// While this is set, auto-scroll ticks do nothing. Both end paths reset it.
    /// </summary>
    private bool _dragInDismissZone;
    /// <summary>
    /// A settle or fling animation owns the end of the drag; new presses and releases wait.
    /// </summary>
    private bool _dragLandingInProgress;
    /// <summary>
    /// Bumped to stop the running morph and settle frame loops.
    /// </summary>
    private int _dragMorphAnimId;
    /// <summary>
    /// Morph of the floating card: 0 is the full card, 1 the compact one.
    /// </summary>
    private double _dragMorphT;
    /// <summary>
    /// Exists only while a drag is auto-scrolling; FermaAutoScrollDragCard stops it and sets it to
    /// null.
    /// </summary>
    private DispatcherTimer? _cardDragAutoScrollTimer;

    // Overlay of the drag (on CardDragOverlayCanvas), rebuilt by IniziaDragCard and dropped by
    // PulisciOverlayDragCard.
    private Border? _floatingDragCard;
    /// <summary>
    /// The fling shrinks the card through this transform, down to 0.61.
    /// </summary>
    private ScaleTransform? _dragFlingScale;
    /// <summary>
    /// The settle animation eases this angle back to 0, while the fling adds up to 40° in the throw
    /// direction.
    /// </summary>
    private RotateTransform? _dragTiltRotate;
    /// <summary>
    /// Sized and placed over QueueScrollViewer on every target update. The slot placeholder is
    /// positioned relative to it.
    /// </summary>
    private Canvas? _dragPlaceholderClipHost;
    private Border? _dragSlotPlaceholder;
    private Control? _dragIconHost;
    private ScaleTransform? _dragIconScale;
    private TextBlock? _dragTitleBlock;
    private Control? _dragControlsFadeHost;
    private ScaleTransform? _dragControlsScale;
    /// <summary>
    /// Made transparent when a card settles into a slot, and fully opaque during a fling.
    /// </summary>
    private Border? _dragDismissOverlay;
}
