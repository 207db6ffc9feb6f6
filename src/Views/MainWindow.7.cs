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
        private sealed class CursorGlide
        {
            public int startSx;
            public int startSy;
            public TopLevel topLevel = null!;
            public PixelPoint endScreen;
            public int glideId;
            public TimeSpan? firstTs;
            public CubicEaseOut ease = null!;
            public ZoomPillGestureState pill = null!;

            internal void Step(TimeSpan ts)
            {
                // The glide stops as soon as a newer glide starts (the id changes) or the press or
                // expansion ends, and it clears CursorGliding so moves drive the zoom again.
                if (glideId != pill.CursorGlideAnimId || !pill.Pressed || !pill.Expanded)
                {
                    pill.CursorGliding = false;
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
                pill.CursorGliding = false;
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
