using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using WelnoZa.PB;
using WelnoZa.UI.Controls;
using WelnoZa.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow
{
    // =========================================================================
    // SELETTORE DI PAGINE
    // =========================================================================

    private void RicostruisciGrigliaSelettore()
    {
        // Returns early if the grid part is not available yet, so building before the named
        // controls exist has no effect.
        if (PageSelectorGridPanel == null) return;

        PageSelectorScrollViewer.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        PageSelectorScrollViewer.Padding = default;

        PageSelectorGridPanel.Children.Clear();

        for (int i = 0; i < _vociSelettore.Count; i++)
        {
            // Copies the loop variable so each slot's closures keep their own index. Because the
            // index is positional, any change to the entry list must rebuild the grid, otherwise
            // the closures point at the wrong entry.
            int slotIdx = i;
            PageSelEntry voce = _vociSelettore[i];
            // OrigIdx is zero-based, while the label and file name use one-based page numbers.
            int pagReale = voce.OrigIdx + 1;

            string? nomeCustomizzato = voce.PathDocumento != null && _nomiPagineCustomPerPath.TryGetValue(voce.PathDocumento, out Dictionary<int, string>? mapa) && mapa.TryGetValue(voce.OrigIdx, out string? nom) ? nom : null;
            // A custom name is shown only when it is not blank and differs from the page number
            // after trimming. Otherwise the number is shown.
            string displayName = (!string.IsNullOrWhiteSpace(nomeCustomizzato) && nomeCustomizzato.Trim() != pagReale.ToString()) ? nomeCustomizzato.Trim() : pagReale.ToString();

            string suffissoVirt = "";
            if (voce.PathDocumento != null)
            {
                // A per-document custom name takes priority over a draft label. Neither one is
                // used if it only repeats the page number.
                if (_nomiPagineCustomPerPath.TryGetValue(voce.PathDocumento, out var pagineProg) && pagineProg.TryGetValue(voce.OrigIdx, out var nomePers) && !string.IsNullOrWhiteSpace(nomePers) && nomePers.Trim() != pagReale.ToString()) suffissoVirt = $"_{nomePers.Trim()}";
                else if (_etichettePagineBozza.TryGetValue(voce.OrigIdx + 1, out var etPers) && !string.IsNullOrWhiteSpace(etPers) && etPers.Trim() != pagReale.ToString()) suffissoVirt = $"_{etPers.Trim()}";
            }

            // The page number is padded to two digits. For example, page 3 with the custom name
            // "Cover" gives "<base>_vr_03_Cover".
            string nomeVirtuale = $"{_baseNormalizzato}_vr_{pagReale:D2}{suffissoVirt}";

            StackPanel itemPanel;
            Control pageContentHost;
            Border deselectedVeil;
            TranslateTransform shimmerTx;
            LinearGradientBrush shimmerBrush;
            Grid slotContainer;
            TranslateTransform pageMagnetTx;
            Border pageShadowShell;
            Border pageBorderOverlay;
            Border lblPagPill;
            TextBlock lblPag;
            StackPanel miniTools;
            ScaleTransform pageHoverScale;
            bool isHoveringPage = false;

            var pageContainerStack = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    (_arrapPakMode ? (Control)new Border
                    {
                        // In landscape the box is rotated 90 degrees, so its width and height
                        // describe the page before that rotation is applied.
                        Width = _ideStampato ? 124 : 72, Height = _ideStampato ? 88 : 130,
                        CornerRadius = new CornerRadius(4),
                        RenderTransform = new RotateTransform(_ideStampato ? 90 : 0),
                        Child = new Viewbox
                        {
                            Stretch = Stretch.Uniform,
                            Child = CostruisciMiniRecap(pagReale, nomeVirtuale, "#10B981", true)
                        }
                    } : new Viewbox
                    {
                        Stretch = Stretch.Uniform,
                        MaxHeight = 130,
                        Child = CostruisciAnteprimaSelettore(pagReale, AppConstants.DPI_HI_RES, 0, _ideStampato, nomeVirtuale, false)
                    }).WithName("PageContentHost").Out(out pageContentHost),

                    new Border
                    {
                        Background = new SolidColorBrush(Avalonia.Media.Color.Parse((this.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark) ? "#aaddee" : "#31b981"), 1),
                        Opacity = 0,
                        IsVisible = false,
                        IsHitTestVisible = false
                    }.WithName("DeselectedVeil").Out(out deselectedVeil),

                    new Border
                    {
                        OpacityMask = new LinearGradientBrush
                        {
                            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                            GradientStops =
                            {
                                new GradientStop { Offset = 0, Color = Avalonia.Media.Color.FromArgb(0, 0, 0, 0) },
                                new GradientStop { Offset = 0.5, Color = Avalonia.Media.Color.FromArgb(255, 0, 0, 0) },
                                new GradientStop { Offset = 1, Color = Avalonia.Media.Color.FromArgb(0, 0, 0, 0) }
                            }
                        },
                        Child = new Ellipse
                        {
                            Width = 240, Height = 280,
                            Margin = new Thickness(-80, -70, 0, 0),
                            Fill = new RadialGradientBrush
                            {
                                GradientStops =
                                {
                                    new GradientStop { Offset = 0, Color = Colors.White },
                                    new GradientStop { Offset = 1, Color = Avalonia.Media.Color.FromArgb(0, 255, 255, 255) }
                                }
                            },
                            RenderTransform = new RotateTransform(35),
                            IsHitTestVisible = false
                        }.WithName("SelectionLightSweep")
                    }.WithName("SelectionLightSweepGlobalHost")
                }
            }.AsMidAirTacticalNode().WithName($"PageTacticalCarrier_{i}");

            var pageContainer = new Grid();
            pageContainer.Children.Add(pageContainerStack);
            // Runs after the stack has been placed in its container Grid.
            ConfiguraBordiPinguiniPittogrammi(pageContainerStack, leftHanger: false, topHanger: true);

            // Starts the shimmer gradient shifted 300 px off to the left, so its bright band is
            // not visible until it is moved.
            shimmerTx = new TranslateTransform { X = -300 };
            shimmerBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                Transform = shimmerTx,
                GradientStops =
                {
                    new GradientStop { Offset = 0.0, Color = Avalonia.Media.Color.FromArgb(0, 255, 255, 255) },
                    new GradientStop { Offset = 0.45, Color = Avalonia.Media.Color.FromArgb(0, 255, 255, 255) },
                    new GradientStop { Offset = 0.5, Color = Avalonia.Media.Color.FromArgb(55, 255, 255, 255) },
                    new GradientStop { Offset = 0.55, Color = Avalonia.Media.Color.FromArgb(0, 255, 255, 255) },
                    new GradientStop { Offset = 1.0, Color = Avalonia.Media.Color.FromArgb(0, 255, 255, 255) }
                }
            };
            var pageShimmerVeil = new Border
            {
                Background = shimmerBrush,
                Opacity = 0,
                ClipToBounds = true
            }.WithName("PageShimmerVeil");

            pageMagnetTx = new TranslateTransform { X = 0, Y = 0 };
            pageHoverScale = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };

            lblPag = new TextBlock
            {
                Text = displayName,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            lblPagPill = new Border
            {
                Width = 76, Height = 28,
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10),
                Child = lblPag
            }.WithName("PageMiniCapsule_NoGaps");

            // Transform order matters: the page is rotated first, then scaled for hover, then
            // shifted by the magnet offset. The offset is therefore applied last, after rotation
            // and scaling.
            var pageComposite = new Panel
            {
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform { Angle = _ideStampato ? 90 : 0 },
                        pageHoverScale,
                        pageMagnetTx
                    }
                },
                Children =
                {
                    new Border
                    {
                        Width = _ideStampato ? 124 : 72,
                        Height = _ideStampato ? 72 : 130,
                        CornerRadius = new CornerRadius(4),
                        Background = Brushes.Transparent,
                        ClipToBounds = true,
                        Child = new Grid
                        {
                            Children = { pageContainer, pageShimmerVeil }
                        }
                    }.WithName("PageShadowShell").Out(out pageShadowShell),

                    new Border
                    {
                        Width = _ideStampato ? 124 : 72,
                        Height = _ideStampato ? 72 : 130,
                        CornerRadius = new CornerRadius(3),
                        BorderThickness = new Thickness(1.8),
                        Background = Brushes.Transparent,
                        IsHitTestVisible = false
                    }.WithName("PageBorderOverlayANTIRINGING").Out(out pageBorderOverlay),

                    lblPagPill,

                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 5, 0, 0),
                        Spacing = -8,
                        Opacity = 0,
                        Children =
                        {
                            CreaButtonRuotaFisicoOrb("rotateleft", 1, () => RuotaPaginaInPlace(slotIdx, -90)),
                            CreaButtonRuotaFisicoOrb("rotateright", 1, () => RuotaPaginaInPlace(slotIdx, 90)),
                            CreaButtonRuotaFisicoOrb("FuocoTrash", 7, () =>
                            {
                                // Removes the entry and rebuilds at once, because every other
                                // slot's captured index becomes stale after a removal.
                                _vociSelettore.RemoveAt(slotIdx);
                                RicostruisciGrigliaSelettore();
                                AggiornaIconeModalePagine();
                            })
                        }
                    }.WithName("PageMiniTools").Out(out miniTools)
                }
            };

            slotContainer = new Grid { Children = { pageComposite } };

            itemPanel = new StackPanel { Children = { slotContainer } };
            itemPanel.HorizontalAlignment = HorizontalAlignment.Center;
            itemPanel.VerticalAlignment = VerticalAlignment.Top;

            void AggiornaLookPaginaSelettore()
            {
                // Guards against a stale index when the entry list has shrunk since this slot was
                // built.
                bool isSel = slotIdx < _vociSelettore.Count && _vociSelettore[slotIdx].Selected;

                bool dark = (this.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);
                Avalonia.Media.Color accentCol = _owner.OttieniColoreAccentoTema();
                IBrush activeNavyAccent = new SolidColorBrush(accentCol);
                IBrush idleSlateOutline = dark ? new SolidColorBrush(Avalonia.Media.Color.FromArgb(70, 255, 255, 255)) : new SolidColorBrush(Avalonia.Media.Color.FromArgb(42, 15, 23, 42));

                pageContentHost.Opacity = isSel ? 1.0 : 0.62;
                deselectedVeil.IsVisible = !isSel;

                // Selected pages get an accent-tinted double shadow and unselected pages a neutral
                // one. Both kinds grow slightly while hovered.
                pageShadowShell.BoxShadow = isSel ? (isHoveringPage ? new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 19, Spread = 2.0, Color = Avalonia.Media.Color.FromArgb(148, accentCol.R, accentCol.G, accentCol.B) }, new[] { new BoxShadow { OffsetX = 0, OffsetY = 1.5, Blur = 9, Spread = 0.5, Color = Avalonia.Media.Color.FromArgb(98, 36, 152, 248) } }) : new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 14, Spread = 1.0, Color = Avalonia.Media.Color.FromArgb(118, accentCol.R, accentCol.G, accentCol.B) }, new[] { new BoxShadow { OffsetX = 0, OffsetY = 1.5, Blur = 7, Spread = 0.3, Color = Avalonia.Media.Color.FromArgb(74, 36, 152, 248) } })) : (isHoveringPage ? new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 4.5, Blur = 15, Spread = 0.7, Color = Avalonia.Media.Color.FromArgb(124, 15, 23, 42) }) : new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 12, Spread = 0.5, Color = Avalonia.Media.Color.FromArgb(104, 15, 23, 42) }));

                pageBorderOverlay.BorderBrush = isSel ? activeNavyAccent : idleSlateOutline;

                if (isSel)
                {
                    lblPagPill.Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(dark ? (byte)46 : (byte)30, accentCol.R, accentCol.G, accentCol.B));
                    lblPag.Foreground = activeNavyAccent;
                    lblPag.FontWeight = Avalonia.Media.FontWeight.Bold;
                }
                else
                {
                    lblPagPill.Background = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(32, 182, 188, 198) : Avalonia.Media.Color.FromArgb(24, 92, 100, 112), 1);
                    lblPag.Foreground = new SolidColorBrush(dark ? Avalonia.Media.Color.FromRgb(166, 172, 182) : Avalonia.Media.Color.FromRgb(104, 112, 124), 1);
                    lblPag.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                }
            }

            itemPanel.PointerEntered += (s2, e2) =>
            {
                // Hover effects are suppressed during a drag or a landing, so other slots do not
                // animate under the floating page.
                if (_psDragSlotIdx >= 0 || _psDragLanding) return;
                isHoveringPage = true;
                miniTools.Opacity = 1.0;

                pageHoverScale.ScaleX = 1.045;
                pageHoverScale.ScaleY = 1.045;
                itemPanel.ZIndex = 20;
                AggiornaLookPaginaSelettore();
            };

            itemPanel.PointerMoved += (s2, e2) =>
            {
                if (_psDragSlotIdx >= 0 || _psDragLanding) return;
                Point pos = e2.GetPosition(slotContainer);
                // Floors the size at 1 to avoid dividing by zero before layout has run.
                double cx = Math.Max(1, slotContainer.Bounds.Width);
                double cy = Math.Max(1, slotContainer.Bounds.Height);
                // Maps the pointer to the range -1..1 around the slot's centre, giving a pull of
                // at most 4.5 px. For example, a pointer at three quarters of the width gives
                // normX = 0.5, a 2.25 px shift.
                double normX = Math.Clamp((pos.X - (cx * 0.5)) / (cx * 0.5), -1, 1);
                double normY = Math.Clamp((pos.Y - (cy * 0.5)) / (cy * 0.5), -1, 1);
                pageMagnetTx.X = normX * 4.5;
                pageMagnetTx.Y = normY * 4.5;
            };

            // Resets all hover state without checking for a drag, so leaving a slot always clears
            // its tilt and zoom.
            itemPanel.PointerExited += (s2, e2) =>
            {
                isHoveringPage = false;
                miniTools.Opacity = 0;
                pageHoverScale.ScaleX = 1.0;
                pageHoverScale.ScaleY = 1.0;
                pageMagnetTx.X = 0;
                pageMagnetTx.Y = 0;
                itemPanel.ZIndex = 1;
                AggiornaLookPaginaSelettore();
            };

            itemPanel.PointerPressed += (s2, e2) =>
            {
                // Already-handled presses, such as those from the mini tool buttons, do not start
                // a hold.
                if (e2.Handled || _psDragLanding) return;
                var point = e2.GetCurrentPoint(itemPanel);
                if (!point.Properties.IsLeftButtonPressed) return;

                if (slotIdx >= _vociSelettore.Count) return;

                // Clears the hover visuals before the hold starts, so the page that gets picked up
                // is not still scaled or offset.
                isHoveringPage = false;
                miniTools.Opacity = 0;

                pageHoverScale.ScaleX = 1.0;
                pageHoverScale.ScaleY = 1.0;
                pageMagnetTx.X = 0;
                pageMagnetTx.Y = 0;
                itemPanel.ZIndex = 1;
                // The start position is taken relative to the modal, the same space the floating
                // page's canvas coordinates are measured in.
                Point posizioneInizio = e2.GetPosition(PageSelectorModal);
                AvviaAttesaHoldPaginaSelettore(slotIdx, posizioneInizio, e2.Pointer);
                e2.Handled = true;
            };

            PageSelectorGridPanel.Children.Add(itemPanel);
            AggiornaLookPaginaSelettore();
        }

        // Called once after the loop, so it also runs when there are no entries.
        AggiornaIconeModalePagine();
    }

    // =========================================================================
    // MECCANICA DI DRAG & DROP MANUALE (SELETTORE PAGINE)
    // =========================================================================

    private async void TerminaDragHoldPaginaSelettore(int slotIdx, Point posizioneRilascio)
    {
        // Ignores a release that arrives while a landing tween is already running, or that belongs
        // to a slot other than the one being dragged, so a stale or duplicate release cannot start
        // a second tween or reset another drag.
        if (_psDragLanding || _psDragSlotIdx != slotIdx) return;

        if (_psFloatingPage != null)
        {
            // Offsets the release point so the floating page lands with its top-left corner 24 px
            // left of and 34 px above the pointer.
            double destX = posizioneRilascio.X - 24.0;
            double destY = posizioneRilascio.Y - 34.0;
            // Sets the landing flag before the first await, so pointer handlers on every slot
            // ignore hover and press input until the tween ends and the grid has been rebuilt.
            _psDragLanding = true;
            // Stops the hold timer so a pending hold cannot fire while the page is gliding home.
            _psDragHoldTimer?.Stop();

            var topLevel = TopLevel.GetTopLevel(this)!;
            double startX = Canvas.GetLeft(_psFloatingPage);
            double startY = Canvas.GetTop(_psFloatingPage);
            // Captures the current tilt so the tween can unwind it to zero as the page lands.
            double startAngle = _psFloatingTilt?.Angle ?? 0;

            var tcs = new TaskCompletionSource<bool>();
            TimeSpan? firstTs = null;
            var ease = new CubicEaseOut();

            // Per-frame step of a 200 ms cubic ease-out. The first frame's timestamp becomes time
            // zero, so elapsed time is measured from the first rendered frame rather than from the
            // call. For example, 100 ms in gives progress 0.5 and k = 0.875, which places the page
            // seven eighths of the way to the destination with an eighth of the tilt left.
            void Tick(TimeSpan ts)
            {
                // If the floating page was removed elsewhere mid-tween, completes the task instead
                // of touching a null control, so the awaiting code still continues.
                if (_psFloatingPage == null) { tcs.TrySetResult(true); return; }
                firstTs ??= ts;
                double elapsed = (ts - firstTs.Value).TotalMilliseconds;
                double progress = Math.Clamp(elapsed / 200.0, 0, 1);
                double k = ease.Ease(progress);

                Canvas.SetLeft(_psFloatingPage, startX + ((destX - startX) * k));
                Canvas.SetTop(_psFloatingPage, startY + ((destY - startY) * k));
                if (_psFloatingTilt != null)
                {
                    _psFloatingTilt.Angle = startAngle * (1 - k);
                }

                // Re-requests a frame until progress reaches 1. The clamp guarantees the last
                // frame lands exactly on the destination and the task then completes.
                if (progress < 1) topLevel.RequestAnimationFrame(Tick);
                else tcs.TrySetResult(true);
            }
            topLevel.RequestAnimationFrame(Tick);
            // Awaiting here keeps the tween on the UI thread without blocking it. Everything below
            // runs only after the final frame.
            await tcs.Task;

            // Ripuliamo il fantasma solo ora, a tween completato
            PageSelectorModal.Children.Remove(_psFloatingPage);
            _psFloatingPage = null;

            // Rebuilds the grid from the current entry list, so the landed page takes its slot
            // from the data and not from the moving visual.
            RicostruisciGrigliaSelettore();

            // Cleared only after the rebuild, so the new slots' handlers see no landing in
            // progress until they are all in place.
            _psDragLanding = false;
        }

        // After a rebuild this index refers to the new child at that position, and it assumes
        // slotIdx is still within range of the grid's children.
        if (PageSelectorGridPanel.Children[slotIdx] is Control restoredContainer)
        {
            restoredContainer.Margin = new Thickness(0);
            restoredContainer.ZIndex = 0;
        }

        if (_psDraggedSlot != null)
        {
            _psDraggedSlot.Opacity = _psDragOriginalOpacity;
            _psDraggedSlot = null;
        }

        // Resetting to -1 re-enables hover and pointer-move handling in every slot, since those
        // handlers skip work while a slot index is set.
        _psDragSlotIdx = -1;
        _psFloatingSnapIdx = -1;
    }
}
