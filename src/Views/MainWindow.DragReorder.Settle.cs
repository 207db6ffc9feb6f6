/*
 * Ends a card drag. Unless the drag is cancelled, a recent fast sideways flick or a release past
 * the queue's horizontal margins hands the card to EseguiLancioEliminazioneCardAsync. Otherwise
 * the drag state is reset before any await, and the floating card glides back to its target slot
 * frame by frame. While that runs, _dragLandingInProgress holds off other drag input. The overlay
 * is then cleared, and on a real move the item is moved in _coda and the queue is synced. On
 * cancel, or a drop on the card's own slot, row shifts, row opacities and chain controls are
 * restored by hand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Linq;
using WelnoZa.UI.Interop;
using System.Threading;
using System.Threading.Tasks;

namespace WelnoZa.UI.Views;
public partial class MainWindow
{
    /// <summary>
    /// Because the method is async void, every exception is caught here and passed to
    /// GestisciEccezioneOperazione instead of escaping to the dispatcher.
    /// </summary>
    private async void TerminaDragCard(bool annulla)
    {
        try
        {
            // A release that arrives while the settle or fling animation still runs is ignored.
            if (_dragLandingInProgress)
            {
                return;
            }

            if (!annulla && _dragCardIdx >= 0 && _dragCardIdx < _coda.Count)
            {
                // The stopwatch reading is the reference point for which velocity samples still
                // count as recent.
                long stamp = _dragStopwatch.ElapsedMilliseconds;
                // A flick has to be recent, fast (≥650 px/s), at least 48 px sideways and no steeper
                // than 38°. This keeps a slow drag that ends with a jerk from counting as a flick.
                var (vx, vy, dx, _, angleDeg, fresh) = CalcolaVelocitaRecenteDrag(stamp);

                // Lancio rapido oppure rilascio oltre i margini orizzontali della coda: la card viene eliminata.
                bool flickLaunch =
                    fresh &&
                    Math.Abs(vx) >= 650 &&
                    Math.Abs(dx) >= 48 &&
                    angleDeg <= 38;
                // The margins are not symmetric: 42 px past the left edge, 75 px past the right.
                // Example: with edges at 100 and 500, a release at x = 57 or x = 576 dismisses the
                // card, and one at x = 560 does not.
                bool directionalDismiss = _dragLastPointerPos.X < _dragQueueLeftX - 42
                    || _dragLastPointerPos.X > _dragQueueRightX + 75;
                if (flickLaunch || directionalDismiss)
                {
                    var queueCentreX = (_dragQueueLeftX + _dragQueueRightX) * 0.5;
                    // Below 150 px/s the direction comes from which side of the queue's centre the
                    // pointer is on. Example: with edges 100 and 500 the centre is 300, so vx = 40
                    // and x = 576 give +1.
                    double direction = Math.Abs(vx) > 150 ? Math.Sign(vx) : (_dragLastPointerPos.X < queueCentreX ? -1.0 : 1.0);
                    // Below 900 px/s, a fixed 1650 in the chosen direction is used. The fling then
                    // uses only the sign of launchX, and scales launchY by 0.22 for its vertical
                    // drift.
                    double launchX = Math.Abs(vx) >= 900 ? vx : direction * 1650.0;
                    double launchY = fresh ? vy : 0.0;
                    // The fling does its own cleanup, undo step and removal, so nothing below may
                    // run.
                    await EseguiLancioEliminazioneCardAsync(launchX, launchY);
                    return;
                }
            }

            FermaAutoScrollDragCard();

            // The source index is read before the fields are reset just below. A cancelled drag
            // lands back on its own slot.
            int fromIdx   = _dragCardIdx;
            int targetIdx = annulla ? fromIdx : _dragTargetIdx;

            // All drag fields are cleared before the first await, so pointer handlers that run
            // during the animation see no active drag.
            _dragCardIdx      = -1;
            _dragCandidateIdx = -1;
            _dragTargetIdx    = -1;
            _dragInDismissZone = false;
            Cursor = Cursor.Default;
            _dragPointer?.Capture(null);
            _dragPointer = null;
            Interlocked.Increment(ref _dragMorphAnimId); // ferma giunzione spring/slideback se in corso

            // On cancel the gap closes at once. On a drop it stays open, so the card lands into
            // it.
            if (annulla)
            {
                for (int i = 0; i < _rowTransforms.Count; i++)
                {
                    _rowTransforms[i].Y = 0;
                }
            }

            // The landing animation needs the floating card and two valid indices. Without them
            // the method goes straight to cleanup.
            if (_floatingDragCard is not null && fromIdx >= 0 && fromIdx < _coda.Count &&
                targetIdx >= 0 && targetIdx < _coda.Count)
            {
                // The flag is set before the await and cleared in finally, so an exception inside
                // the animation cannot leave drag input blocked.
                _dragLandingInProgress = true;
                try
                {
                    double startX     = Canvas.GetLeft(_floatingDragCard);
                    double startY     = Canvas.GetTop(_floatingDragCard);
                    // The morph progress and the tilt angle are read once. Both run down to 0
                    // together with the position.
                    double startT     = _dragMorphT;
                    double startAngle = _dragTiltRotate?.Angle ?? 0.0;

                    var slotOrigin = QueueCardsPanel.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
                    // The destination matches the placeholder: the panel origin plus 34 px, and
                    // targetIdx × 105 down. If the panel cannot be translated, the card stays
                    // where it is.
                    double destX = slotOrigin.HasValue ? slotOrigin.Value.X + 34.0 : startX;
                    double destY = slotOrigin.HasValue ? slotOrigin.Value.Y + (targetIdx * 105.0) : startY;

                    if (_dragSlotPlaceholder is not null)
                    {
                        _dragSlotPlaceholder.Opacity = 0;
                    }

                    if (_dragDismissOverlay is not null)
                    {
                        _dragDismissOverlay.Opacity = 0;
                    }

                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel is not null)
                    {
                        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                        var ease = new Avalonia.Animation.Easings.CubicEaseOut();

                        // Assestamento animato frame per frame (220 ms) senza bloccare il thread della UI.
                        TimeSpan? firstTs = null;
                        const double durSettle = 220.0;

                        // Each frame works from the time elapsed since the first frame, which
                        // itself renders p = 0, so skipped frames do not stretch the 220 ms.
                        // Example: at 110 ms p = 0.5, CubicEaseOut gives 0.875, so the card is
                        // 87.5 % of the way and t = startT × 0.125.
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

                            double p = Math.Clamp(ms / durSettle, 0, 1.0);
                            double eased = ease.Ease(p);
                            double t = startT * (1.0 - eased);

                            Canvas.SetLeft(_floatingDragCard, startX + ((destX - startX) * eased));
                            Canvas.SetTop(_floatingDragCard,  startY + ((destY - startY) * eased));
                            if (_dragTiltRotate is not null)
                            {
                                _dragTiltRotate.Angle = startAngle * (1.0 - eased);
                            }

                            ApplicaStatoMorphCardDrag(t, new Point(destX, destY));

                            if (p < 1.0)
                            {
                                // Richiede il frame successivo finché l'assestamento non è completo.
                                topLevel.RequestAnimationFrame(OnFrame);
                                return;
                            }
                            // Completing the task resumes the awaiting method after the final
                            // frame has been applied.
                            tcs.TrySetResult(true);
                        }

                        topLevel.RequestAnimationFrame(OnFrame);

                        // Aspetta asincronamente che l'animazione di assestamento sia completata prima di continuare
                        await tcs.Task;
                    }
                    else
                    {
                        // Without a TopLevel no frames can be requested, so the card jumps
                        // straight to its final tilt, morph and position.
                        if (_dragTiltRotate is not null)
                        {
                            _dragTiltRotate.Angle = 0;
                        }

                        ApplicaStatoMorphCardDrag(0, new Point(destX, destY));
                    }
                }
                finally
                {
                    _dragLandingInProgress = false;
                }
            }

            // The overlay goes before the queue changes, so only the cards rebuilt by the sync
            // remain on screen.
            PulisciOverlayDragCard();

            if (!annulla && fromIdx >= 0 && fromIdx < _coda.Count &&
                targetIdx >= 0 && targetIdx < _coda.Count && targetIdx != fromIdx)
            {
                // The undo step is recorded before the list changes, so its snapshot holds the old
                // order. It records the moved item's id and targetIdx as the place to highlight.
                RegistraStatoUndo(UndoCategory.Reorder, $"Riordino \"{_coda[fromIdx].Nome}\"", targetItemId: _coda[fromIdx].Id, fallbackIndex: targetIdx);
                var item = _coda[fromIdx];
                // Example: in A B C D, moving from 0 to 2 removes A to give B C D, and inserting
                // at 2 gives B C A D. A lands in slot 2, where the gap was opened.
                _coda.RemoveAt(fromIdx);
                _coda.Insert(targetIdx, item);
                // Whichever item ends up first has UnisciAlPrecedente cleared.
                if (_coda.Count > 0) _coda[0].UnisciAlPrecedente = false;
                await SincronizzaCodaAsync(false);
                // After a real reorder the method ends here. The manual resets below run only for
                // a cancel or a drop on the same slot.
                return;
            }

            for (int i = 0; i < _rowTransforms.Count; i++)
            {
                _rowTransforms[i].Y = 0;
            }
            for (int i = 0; i < _rowGrids.Count; i++)
            {
                _rowGrids[i].Opacity = 1;
            }
            foreach (var ch in _chainControls)
            {
                if (ch is not null)
                {
                    ch.Opacity = 1;
                }
            }
        }
        catch (Exception ex)
        {
            GestisciEccezioneOperazione("Errore riordino card", ex);
        }
    }
}
