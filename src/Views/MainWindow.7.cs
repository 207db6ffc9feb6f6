using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System;
using System.Collections.Generic;

namespace WelnoZa.UI.Views
{
    public partial class MainWindow : Window
    {
        private sealed partial class PreviewZoomPill
        {
            internal void OnPillPointerPressed(object? sender, PointerPressedEventArgs e)
            {
                if (!e.GetCurrentPoint(pillHost).Properties.IsLeftButtonPressed)
                    return;
                pressed = true;
                expanded = false;
                TopLevel? topLevel = TopLevel.GetTopLevel(pillHost);
                // The press point is kept in top-level coordinates, the same space used by the
                // move handler and by expandedLeftInRoot. Pill-local coordinates would drift once
                // the pill resizes on expand.
                pressPosRoot = topLevel != null ? e.GetPosition(topLevel) : e.GetPosition(pillHost);
                // Capture keeps move and release events coming to the pill even after the pointer
                // leaves its bounds while the slider is being dragged.
                e.Pointer.Capture(pillHost);
                // A press that arrives before the last timer has fired stops that timer, so only
                // one hold timer is ever live.
                holdTimer?.Stop();
                // Holding the button for 165 ms opens the slider; a shorter press released earlier
                // is treated as a click.
                holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(165) };
                holdTimer.Tick += OnHoldTimerTick;
                holdTimer.Start();
                e.Handled = true;
            }

            internal void OnHoldTimerTick(object? sender, EventArgs e)
            {
                holdTimer?.Stop();
                holdTimer = null;
                // The timer can fire after release or after a drag has already expanded the pill,
                // so it expands only while the press is still held and not yet expanded.
                if (pressed && !expanded)
                    Expand(true);
            }

            internal void OnPillPointerMoved(object? sender, PointerEventArgs e)
            {
                if (!pressed)
                    return;
                TopLevel? topLevel = TopLevel.GetTopLevel(pillHost);
                Point position = topLevel != null ? e.GetPosition(topLevel) : e.GetPosition(pillHost);
                // The button can be let go without a release event reaching the pill, for example
                // when capture is lost. Seeing no left button on a move ends the press here.
                if (!e.GetCurrentPoint(pillHost).Properties.IsLeftButtonPressed)
                {
                    e.Pointer.Capture(null);
                    EndPress();
                    return;
                }
                // Horizontal drag of 5 px or more opens the slider at once without waiting for the
                // hold timer; vertical movement alone never does.
                if (!expanded && Math.Abs(position.X - pressPosRoot.X) >= 5)
                {
                    holdTimer?.Stop();
                    holdTimer = null;
                    Expand(true);
                    return;
                }
                if (expanded)
                {
                    // While the cursor glide is moving the OS cursor, the pointer positions come
                    // from the glide and not from the user, so they must not drive the zoom.
                    if (cursorGliding)
                    {
                        e.Handled = true;
                        return;
                    }
                    // Map the pointer's X across the expanded track to a zoom between minZoom and
                    // maxZoom; e.g. 60 px into a 200 px track gives fraction 0.3, so with a range
                    // of 1 to 4 the zoom is 1.9. Max(1, …) keeps a zero-width track from dividing
                    // by zero, and the clamp pins the zoom when the pointer leaves the track.
                    double fraction = Math.Clamp((position.X - expandedLeftInRoot) / Math.Max(1, expandedWidth), 0, 1);
                    double zoom = minZoom + fraction * (maxZoom - minZoom);
                    setZoomImmediate(zoom);
                    UpdatePill(getZoom(), true);
                    e.Handled = true;
                }
            }

            internal void OnPillPointerReleased(object? sender, PointerReleasedEventArgs e)
            {
                if (!pressed)
                    return;
                // Read before EndPress, which presumably clears the expanded state.
                bool wasExpanded = expanded;
                e.Pointer.Capture(null);
                EndPress();
                // A quick press with no hold and no drag acts as a click that animates the zoom
                // back to its reset value. A release after expanding keeps the chosen zoom.
                if (!wasExpanded)
                    resetZoomSmooth();
                e.Handled = true;
            }

            internal void OnPillPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
            {
                EndPress();
            }

            internal void OnPillPointerWheelChanged(object? sender, PointerWheelEventArgs e)
            {
                // Only the sign of the wheel delta is used, so each notch moves the zoom by
                // exactly wheelStep whatever its size.
                double step = e.Delta.Y > 0 ? wheelStep : e.Delta.Y < 0 ? -wheelStep : 0;
                if (Math.Abs(step) > 0.001)
                {
                    setZoomImmediate(Math.Clamp(getZoom() + step, minZoom, maxZoom));
                    UpdatePill(getZoom(), expanded);
                    e.Handled = true;
                }
            }
        }

        private sealed class CursorGlide
        {
            public int startSx;
            public int startSy;
            public TopLevel topLevel = null!;
            public PixelPoint endScreen;
            public int glideId;
            public TimeSpan? firstTs;
            public CubicEaseOut ease = null!;
            public PreviewZoomPill pill = null!;

            internal void Step(TimeSpan ts)
            {
                // The glide stops as soon as a newer glide starts (the id changes) or the press or
                // expansion ends, and it clears cursorGliding so moves drive the zoom again.
                if (glideId != pill.cursorGlideAnimId || !pill.pressed || !pill.expanded)
                {
                    pill.cursorGliding = false;
                    return;
                }
                // Time is measured from the first frame this glide sees, so the 165 ms run starts
                // when rendering starts and not when the glide was queued.
                firstTs ??= ts;
                double progress = Math.Clamp((ts - firstTs.Value).TotalMilliseconds / 165d, 0, 1);
                double eased = ease.Ease(progress);
                // Screen pixels are integers, so the eased position is rounded to the nearest
                // pixel.
                int x = (int)Math.Round(startSx + (endScreen.X - startSx) * eased);
                int y = (int)Math.Round(startSy + (endScreen.Y - startSy) * eased);
                Win32Cursor.TrySetCursorPos(x, y);
                if (progress < 1)
                {
                    topLevel.RequestAnimationFrame(Step);
                    return;
                }
                pill.cursorGliding = false;
            }
        }

        private sealed class PreviewZoomAnimation
        {
            public int animId;
            public MainWindow owner = null!;
            public TimeSpan? firstTs;
            public double dur;
            public double startZoom;
            public double dist;
            public CubicEaseOut ease = null!;
            public TopLevel topLevel = null!;

            internal void Step(TimeSpan ts)
            {
                // Each new zoom animation increments _previewZoomAnimId, and an older one stops
                // here on its next frame so two animations never write the zoom together.
                if (animId != owner._previewZoomAnimId)
                    return;
                firstTs ??= ts;
                double progress = Math.Clamp((ts - firstTs.Value).TotalMilliseconds / dur, 0, 1);
                owner.ImpostaZoomAnteprima(startZoom + dist * ease.Ease(progress));
                if (progress < 1)
                    topLevel.RequestAnimationFrame(Step);
            }
        }

        private sealed class PreviewZoomPanAnimation
        {
            public int animId;
            public MainWindow owner = null!;
            public TimeSpan? firstTs;
            public double dur;
            public CubicEaseOut ease = null!;
            public double startZoom;
            public double clampedTarget;
            public double startPanX;
            public double endPanX;
            public double startPanY;
            public double endPanY;
            public TopLevel topLevel = null!;

            internal void Step(TimeSpan ts)
            {
                if (animId != owner._previewZoomAnimId)
                    return;
                firstTs ??= ts;
                double progress = Math.Clamp((ts - firstTs.Value).TotalMilliseconds / dur, 0, 1);
                double eased = ease.Ease(progress);
                owner._previewZoom = startZoom + (clampedTarget - startZoom) * eased;
                owner._previewScaleTx.ScaleX = owner._previewZoom;
                owner._previewScaleTx.ScaleY = owner._previewZoom;
                double panX = startPanX + (endPanX - startPanX) * eased;
                double panY = startPanY + (endPanY - startPanY) * eased;
                // At or near 1x the sheet fits the view, so the pan is forced to exactly zero
                // rather than interpolated. This avoids a leftover offset from rounding near the
                // end of the ease.
                if (owner._previewZoom <= 1.005)
                {
                    owner._previewPanX = 0;
                    owner._previewPanY = 0;
                    owner._previewPanTx.X = 0;
                    owner._previewPanTx.Y = 0;
                }
                else
                {
                    owner.ImpostaPanAnteprima(panX, panY);
                }
                owner.AggiornaSliderZoomAnteprima();
                // Above 1.02x the sheet can be panned, so the cursor shows a move shape; at or
                // below it the hand cursor is shown.
                owner.PreviewSheetShell.Cursor = owner._previewZoom > 1.02
                    ? new Cursor(StandardCursorType.SizeAll)
                    : new Cursor(StandardCursorType.Hand);
                if (progress < 1)
                {
                    topLevel.RequestAnimationFrame(Step);
                    return;
                }
                // The zoomed tiles are scheduled only once the animation ends, not on each frame.
                owner.PianificaTileZoomAnteprima();
            }
        }

        private sealed class QueueCardsScope
        {
            public MainWindow owner = null!;
            public HashSet<ulong> activeCardIds = null!;

            /// <summary>
            /// A card whose id is missing from the active set belongs to an older build of the
            /// queue.
            /// </summary>
            internal bool IsInactiveCard(ulong id)
            {
                return !activeCardIds.Contains(id);
            }
        }

        private sealed partial class QueueCardHandlers
        {
            public int idx;
            public ScaleTransform iconScale = null!;
            public Border iconHitBox = null!;
            public ScaleTransform cardHoverScale = null!;
            public TranslateTransform cardMagnetTx = null!;
            public Border cardShadowShell = null!;
            public BoxShadows shadowBase;
            public Grid rowGrid = null!;
            public BoxShadows shadowHover;
            public Border dragZone = null!;
            public Border cardSurface = null!;
            public CodaItemDto item = null!;
            public TextBox copieTextBox = null!;
            public Border copieHost = null!;
            public Border cardSlideWrapper = null!;
            public QueueCardsScope scope = null!;

            internal async void OnLinkClick(object? sender, RoutedEventArgs e)
            {
                MainWindow owner = scope.owner;
                // The sheet-lock animation works on the current queue; changing links while it
                // runs is ignored.
                if (owner._animazioneLucchettoInCorso)
                    return;
                bool link = !owner._coda[idx].UnisciAlPrecedente;
                // The undo state is taken before any flag changes, so undo restores the links and
                // locks as they were before.
                owner.RegistraStatoUndo(UndoCategory.LinksAndLocks,
                    link ? $"Collega \"{owner._coda[idx].Nome}\"" : $"Scollega \"{owner._coda[idx].Nome}\"",
                    false, owner._coda[idx].Id, idx);
                owner._coda[idx].UnisciAlPrecedente = link;
                // A linked item cannot end its own sheet, and neither can the item before it, or
                // the link could never join them. Both locks are cleared.
                if (link)
                {
                    owner._coda[idx].BloccaFineFoglio = false;
                    if (idx - 1 >= 0)
                        owner._coda[idx - 1].BloccaFineFoglio = false;
                }
                await owner.SincronizzaCodaAsync(false);
            }

            internal void OnIconPointerEntered(object? sender, PointerEventArgs e)
            {
                iconScale.ScaleX = 1.11;
                iconScale.ScaleY = 1.11;
            }

            internal void OnIconPointerExited(object? sender, PointerEventArgs e)
            {
                iconScale.ScaleX = 1;
                iconScale.ScaleY = 1;
            }

            internal void OnIconPointerPressed(object? sender, PointerPressedEventArgs e)
            {
                if (!e.GetCurrentPoint(iconHitBox).Properties.IsLeftButtonPressed)
                    return;
                iconScale.ScaleX = 0.89;
                iconScale.ScaleY = 0.89;
                e.Handled = true;
            }

            internal void OnIconPointerReleased(object? sender, PointerReleasedEventArgs e)
            {
                // After release the icon returns to its hover size only if the pointer is still
                // over it.
                iconScale.ScaleX = iconHitBox.IsPointerOver ? 1.11 : 1;
                iconScale.ScaleY = iconHitBox.IsPointerOver ? 1.11 : 1;
                // Jump the preview to the first sheet that contains this item; if no sheet holds
                // it, the preview stays where it is.
                int sheetIdx = scope.owner._infoFacciate.FindIndex(inf => FacciataContieneFile(inf, idx));
                if (sheetIdx >= 0)
                {
                    scope.owner._paginaCorrenteIdx = sheetIdx;
                    scope.owner.AggiornaAnteprimaCorrente(true);
                }
                e.Handled = true;
            }

            internal void ResetCardHover()
            {
                cardHoverScale.ScaleX = 1;
                cardHoverScale.ScaleY = 1;
                cardMagnetTx.X = 0;
                cardMagnetTx.Y = 0;
                cardShadowShell.BoxShadow = shadowBase;
                rowGrid.ZIndex = 1;
            }

            internal void OnCardPointerEntered(object? sender, PointerEventArgs e)
            {
                MainWindow owner = scope.owner;
                // Hover effects are skipped during loading, the lock animation, a card drag, or
                // while a copies drawer is open, so they don't fight those states.
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || owner._dragCardIdx >= 0 || owner._drawerCopieIdx >= 0)
                    return;
                cardHoverScale.ScaleX = 1.028;
                cardHoverScale.ScaleY = 1.028;
                cardShadowShell.BoxShadow = shadowHover;
                rowGrid.ZIndex = 20;
            }

            internal void OnCardPointerMoved(object? sender, PointerEventArgs e)
            {
                MainWindow owner = scope.owner;
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || owner._dragCardIdx >= 0 || owner._drawerCopieIdx >= 0)
                    return;
                Point position = e.GetPosition(cardShadowShell);
                double width = Math.Max(1, cardShadowShell.Bounds.Width);
                double height = Math.Max(1, cardShadowShell.Bounds.Height);
                // Pointer offset from the card centre in the range -1 to 1 on each axis. At the
                // right edge X is 1, which moves the card 5.5 px; at the bottom edge Y moves it
                // 3.5 px.
                double offsetX = Math.Clamp((position.X - width * 0.5) / (width * 0.5), -1, 1);
                double offsetY = Math.Clamp((position.Y - height * 0.5) / (height * 0.5), -1, 1);
                cardMagnetTx.X = offsetX * 5.5;
                cardMagnetTx.Y = offsetY * 3.5;
            }

            internal void OnCardPointerExited(object? sender, PointerEventArgs e)
            {
                ResetCardHover();
            }

            internal void OnDragZonePointerPressed(object? sender, PointerPressedEventArgs e)
            {
                MainWindow owner = scope.owner;
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || owner._dragLandingInProgress || owner._eliminazioneCardInCorso)
                    return;
                PointerPointProperties properties = e.GetCurrentPoint(dragZone).Properties;
                if (properties.IsRightButtonPressed)
                {
                    ResetCardHover();
                    owner.MostraMenuContestoCard(cardSurface, idx);
                    e.Handled = true;
                    return;
                }
                if (!properties.IsLeftButtonPressed)
                    return;
                ResetCardHover();
                // Only a drag candidate is recorded here; the drag itself depends on movement from
                // _dragStartPoint, which is measured in workspace coordinates.
                owner._dragCandidateIdx = idx;
                owner._dragStartPoint = e.GetPosition(owner.MainWorkspaceLayer);
                owner._dragPointer = e.Pointer;
            }

            internal void OnDragZonePointerExited(object? sender, PointerEventArgs e)
            {
                ResetCardHover();
            }

            internal async void OnRemoveClick(object? sender, RoutedEventArgs e)
            {
                MainWindow owner = scope.owner;
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || owner._eliminazioneCardInCorso || owner._dragLandingInProgress)
                    return;
                await owner.RimuoviCardConAnimazioneAsync(idx, item.Id, cardShadowShell);
            }

            internal void OnRemoveButtonPointerEntered(object? sender, PointerEventArgs e)
            {
                ResetCardHover();
            }

            internal async void OnPageSelectorClick(object? sender, RoutedEventArgs e)
            {
                await scope.owner.ApriSelettorePagineAsync(idx);
            }

            internal void OnCopiesGotFocus(object? sender, FocusChangedEventArgs e)
            {
                copieTextBox.SelectAll();
            }

            internal async void OnCopiesKeyDown(object? sender, KeyEventArgs ke)
            {
                MainWindow owner = scope.owner;
                if (ke.Key == Key.Enter)
                {
                    await CommitCopiesAsync();
                    owner.Focus();
                    ke.Handled = true;
                }
                else if (ke.Key == Key.Escape)
                {
                    // The index is checked because the queue may have shrunk since this card was
                    // built.
                    if (idx < owner._coda.Count)
                        copieTextBox.Text = $"{owner._coda[idx].Copie}";
                    owner.Focus();
                    ke.Handled = true;
                }
            }

            internal async void OnCopiesLostFocus(object? sender, FocusChangedEventArgs e)
            {
                await CommitCopiesAsync();
            }

            internal void OnCopiesPointerEntered(object? sender, PointerEventArgs e)
            {
                MainWindow owner = scope.owner;
                // The hovered index is recorded even when the drawer can't open.
                owner._hoveredCopiesCardIdx = idx;
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || owner._dragCardIdx >= 0 || owner._modalDialogOpen || owner.WelcomeOverlay.IsVisible)
                    return;
                ResetCardHover();
                owner.ApriDrawerCopie(idx, copieHost, copieTextBox, cardSlideWrapper, cardSurface);
            }

            internal void OnCopiesPointerExited(object? sender, PointerEventArgs e)
            {
                if (scope.owner._hoveredCopiesCardIdx == idx)
                    scope.owner._hoveredCopiesCardIdx = -1;
            }

            internal async void OnLockClick(object? sender, RoutedEventArgs e)
            {
                MainWindow owner = scope.owner;
                if (owner._caricamentoAttivo || owner._animazioneLucchettoInCorso || idx >= owner._coda.Count)
                    return;
                // Locking the sheet end breaks both links across the boundary: this item's link to
                // the previous item, and the next item's link to this one.
                bool lockEnd = !owner._coda[idx].BloccaFineFoglio;
                owner.RegistraStatoUndo(UndoCategory.LinksAndLocks,
                    lockEnd ? $"Blocco fine foglio \"{owner._coda[idx].Nome}\"" : $"Sblocco \"{owner._coda[idx].Nome}\"",
                    false, owner._coda[idx].Id, idx);
                owner._coda[idx].BloccaFineFoglio = lockEnd;
                if (lockEnd)
                {
                    owner._coda[idx].UnisciAlPrecedente = false;
                    if (idx + 1 < owner._coda.Count)
                        owner._coda[idx + 1].UnisciAlPrecedente = false;
                }
                await owner.ApplicaCambioConAnimazioneLucchettoAsync(idx, false);
            }

            internal void OnLockButtonPointerEntered(object? sender, PointerEventArgs e)
            {
                ResetCardHover();
            }

            internal void OnLinkButtonPointerEntered(object? sender, PointerEventArgs e)
            {
                ResetCardHover();
            }

            /// <summary>
            /// Takes the typed count into the queue (at least 1; MaxLength keeps it under 1000). Text
            /// that is not a number puts the current count back. An unchanged count does nothing,
            /// so the Enter commit and the LostFocus that follows it record one undo step.
            /// </summary>
            internal async Task CommitCopiesAsync()
            {
                MainWindow owner = scope.owner;
                // The card may belong to an older build whose index now holds another item.
                if (idx >= owner._coda.Count || owner._coda[idx].Id != item.Id)
                    return;
                CodaItemDto target = owner._coda[idx];
                if (!int.TryParse(copieTextBox.Text, out int copie))
                {
                    copieTextBox.Text = $"{target.Copie}";
                    return;
                }
                copie = Math.Max(1, copie);
                copieTextBox.Text = $"{copie}";
                if (copie == target.Copie)
                    return;
                owner.RegistraStatoUndo(UndoCategory.Copies, $"{target.Nome}: {target.Copie}→{copie}", false, target.Id, idx);
                target.Copie = copie;
                await owner.ApplicaCambioConAnimazioneLucchettoAsync(idx, true);
            }
        }
    }
}
