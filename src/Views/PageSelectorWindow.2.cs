using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Input;
using WelnoZa.Core.Models;
using WelnoZa.UI.Services;
using WelnoZa.UI.Views;
using WelnoZa.UI.ViewModels;
using WelnoZa.UI.Controls;
using Avalonia;

namespace WelnoZa.UI.Views
{
    public partial class PageSelectorWindow : AcrylicModalWindow
    {
        private void RicostruisciGrigliaSelettore()
        {
            PageSelectorGridPanel.Children.Clear();
            _pageSelectorCards.Clear();
            double maxLato = CalcolaMaxLatoPaginaSelettore();
            for (int i = 0; i < _vociSelettore.Count; i++)
            {
                // Copy the loop counter so each slot's handlers and buttons keep their own index;
                // the closures would otherwise all share the single `i` variable.
                int slotIdx = i;
                PageSelEntry vp = _vociSelettore[slotIdx];
                // A negative original index marks an inserted blank page.
                bool blank = vp.OrigPageIdx < 0;
                // The bounds check covers an entry whose thumbnail is not in the list. That page
                // gets a null bitmap and the fallback size, without a throw.
                WriteableBitmap? bmp = (!blank && vp.OrigPageIdx < _miniatureSelettore.Count) ? _miniatureSelettore[vp.OrigPageIdx] : null;
                // A side of at least 1 keeps the scale division from dividing by zero. With no
                // bitmap, a fixed portrait size is used instead.
                double pw = bmp != null ? Math.Max(1.0, bmp.PixelSize.Width) : 595.28;
                double ph = bmp != null ? Math.Max(1.0, bmp.PixelSize.Height) : 841.89;
                // With a 90 or 270 degree turn, the visible aspect is the page's height over its
                // width, so the two sides are swapped for layout.
                bool quarterCW = vp.RotationDeg == 90 || vp.RotationDeg == 270;
                double aspectW = quarterCW ? ph : pw;
                double aspectH = quarterCW ? pw : ph;
                // The longer raw side is fitted to `maxLato`, which keeps the aspect. For example,
                // with a 600x800 bitmap and `maxLato` of 160, the scale is 0.2, giving a 120x160
                // sheet.
                double scale = maxLato / Math.Max(pw, ph);
                double imgW = Math.Round(pw * scale);
                double imgH = Math.Round(ph * scale);

                // These transitions make slot shifts glide instead of jumping when the positions
                // change.
                var slotShift = new TranslateTransform(0, 0);
                slotShift.Transitions = new Transitions
                {
                    new DoubleTransition { Property = TranslateTransform.XProperty, Duration = TimeSpan.FromMilliseconds(190), Easing = new CubicEaseOut() },
                    new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(190), Easing = new CubicEaseOut() }
                };

                var slotPanel = new StackPanel
                {
                    Margin = new Thickness(4, 3, 4, 6),
                    Spacing = 2,
                    ClipToBounds = false,
                    ZIndex = 1,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    RenderTransform = slotShift
                };
                // The square is as big as the longer side plus a margin, so the sheet fits in
                // either orientation as it rotates.
                var slotContainer = new Grid
                {
                    Width = maxLato + 12,
                    Height = maxLato + 12,
                    ClipToBounds = false,
                    Background = Brushes.Transparent
                };
                // This is a separate transform from the slot shift, so the pointer-follow offset
                // and the slot shift can animate independently.
                var pageMagnetTx = new TranslateTransform(0, 0);
                pageMagnetTx.Transitions = new Transitions
                {
                    new DoubleTransition { Property = TranslateTransform.XProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseOut() },
                    new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseOut() }
                };
                var pageHoverScale = new ScaleTransform(1, 1);
                pageHoverScale.Transitions = new Transitions
                {
                    new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                    new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() }
                };
                var sheetRotate = new RotateTransform(vp.RotationDeg);
                sheetRotate.Transitions = new Transitions
                {
                    new DoubleTransition { Property = RotateTransform.AngleProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = new CubicEaseOut() }
                };
                // The scale is added before the rotation. The shell's origin is its centre, so
                // both hover zoom and rotation happen around the middle of the sheet.
                var pageSheetTransform = new TransformGroup();
                pageSheetTransform.Children.Add(pageHoverScale);
                pageSheetTransform.Children.Add(sheetRotate);

                var pageShadowShell = new Border
                {
                    Width = imgW,
                    Height = imgH,
                    CornerRadius = new CornerRadius(4.0),
                    ClipToBounds = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.White,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = pageSheetTransform
                };

                // This inner border clips the content to the rounded corners. The outer shell
                // stays unclipped so that its transforms are not cut off.
                var pageClip = new Border
                {
                    Width = imgW,
                    Height = imgH,
                    CornerRadius = new CornerRadius(4.0),
                    ClipToBounds = true,
                    Background = Brushes.White
                };

                Image? pageImage = null;
                Control pageContentHost;
                if (blank)
                {
                    // Pagina bianca: un foglio neutro con etichetta, niente file da leggere.
                    var blankSheet = new Border
                    {
                        Width = imgW,
                        Height = imgH,
                        Background = new SolidColorBrush(Color.FromRgb(250, 251, 254))
                    };
                    blankSheet.Child = new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "Pagina", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(120, 130, 145)), HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = "Bianca", FontSize = 11.5, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(_owner.OttieniColoreAccentoTema()), HorizontalAlignment = HorizontalAlignment.Center }
                        }
                    };
                    pageContentHost = blankSheet;
                }
                else
                {
                    pageImage = new Image
                    {
                        Source = bmp,
                        Width = imgW,
                        Height = imgH,
                        Stretch = Stretch.Fill,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    pageContentHost = new Grid { Width = imgW, Height = imgH, Background = Brushes.White, Children = { pageImage } };
                }

                // The veil and overlay are not hit-testable, so presses and hovers pass through
                // them to the slot panel.
                var deselectedVeil = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(128, 16, 22, 34)),
                    IsHitTestVisible = false
                };

                var pageBorderOverlay = new Border
                {
                    CornerRadius = new CornerRadius(4.0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(1.0),
                    IsHitTestVisible = false
                };

                var miniTools = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 5, 0, 0),
                    Spacing = 4,
                    Opacity = 0,
                    ZIndex = 8,
                    Transitions = new Transitions
                    {
                        new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(130) }
                    }
                };

                if (!blank)
                {
                    miniTools.Children.Add(CreaMiniRotButton("↺", "Ruota di 90° in senso antiorario", false, () =>
                    {
                        PageSelEntry voceAttuale = _vociSelettore[slotIdx];
                        // Adding 270 modulo 360 turns a quarter turn back and keeps the angle in
                        // 0..270. For example, 0 becomes 270 and 90 becomes 0. The entry is reread
                        // from the list at click time, not taken from the captured `vp`, so
                        // repeated clicks build on the current angle.
                        _vociSelettore[slotIdx] = voceAttuale with { RotationDeg = ((voceAttuale.RotationDeg + 270) % 360) };
                        // The grid is rebuilt because the aspect, badge, label and rotate
                        // transform are all derived from the entry while the grid is built.
                        RicostruisciGrigliaSelettore();
                    }));
                    miniTools.Children.Add(CreaMiniRotButton("↻", "Ruota di 90° in senso orario", false, () =>
                    {
                        PageSelEntry voceAttuale = _vociSelettore[slotIdx];
                        _vociSelettore[slotIdx] = voceAttuale with { RotationDeg = ((voceAttuale.RotationDeg + 90) % 360) };
                        RicostruisciGrigliaSelettore();
                    }));
                }
                if (blank)
                {
                    // Le pagine bianche si possono solo togliere.
                    miniTools.Children.Add(CreaMiniRotButton("✕", "Rimuovi pagina bianca", true, () =>
                    {
                        // Removing the entry shifts every later slot down by one, so every
                        // captured `slotIdx` is now stale. The full rebuild right after is what
                        // gives the handlers correct indices again.
                        _vociSelettore.RemoveAt(slotIdx);
                        RicostruisciGrigliaSelettore();
                    }));
                }

                var imageHost = new Grid();
                imageHost.Children.Add(pageContentHost);
                imageHost.Children.Add(deselectedVeil);
                imageHost.Children.Add(pageBorderOverlay);

                Border? rotationBadge = null;
                TextBlock? rotationBadgeText = null;
                if (!blank)
                {
                    rotationBadgeText = new TextBlock
                    {
                        Text = $"{vp.RotationDeg}°",
                        FontSize = 9.5,
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White
                    };
                    rotationBadge = new Border
                    {
                        CornerRadius = new CornerRadius(5.0),
                        Padding = new Thickness(5, 1.5),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 8, 8),
                        Background = new SolidColorBrush(Color.FromArgb(228, 0, 103, 192)),
                        IsVisible = vp.RotationDeg != 0,
                        IsHitTestVisible = false,
                        ZIndex = 9,
                        Child = rotationBadgeText
                    };
                }

                pageClip.Child = imageHost;
                pageShadowShell.Child = pageClip;
                var pageShell = new Grid { ClipToBounds = false };
                pageShell.Children.Add(pageShadowShell);
                // This margin replaces the 5 set in the initializer.
                miniTools.Margin = new Thickness(0, 10, 0, 0);
                pageShell.Children.Add(miniTools);
                if (rotationBadge != null)
                {
                    pageShell.Children.Add(rotationBadge);
                }

                var pageMagnetWrap = new Border
                {
                    ClipToBounds = false,
                    Background = Brushes.Transparent,
                    RenderTransform = pageMagnetTx,
                    Child = pageShell
                };
                slotContainer.Children.Add(pageMagnetWrap);

                // The original number is shown only when a page has moved. For example, slot index
                // 2 holding original page index 4 reads "#3 (Pag. 5)".
                string pagLabel = blank ? $"#{slotIdx + 1} • Bianca"
                    : (slotIdx != vp.OrigPageIdx) ? $"#{slotIdx + 1} (Pag. {vp.OrigPageIdx + 1})" : $"Pag. {vp.OrigPageIdx + 1}";

                var lblPag = new TextBlock
                {
                    Text = pagLabel,
                    FontSize = 11.0,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var lblPagPill = new Border
                {
                    CornerRadius = new CornerRadius(9.0),
                    Padding = new Thickness(10, 2.5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0),
                    Child = lblPag
                };

                // Each slot has its own hover flag. The enter and exit handlers share it with
                // `AggiornaAspetto`, which is called once here to set the starting look.
                bool isHoveringPage = false;
                void AggiornaAspetto() => AggiornaAspettoPaginaSelettore(slotIdx, isHoveringPage, pageHoverScale, deselectedVeil, pageBorderOverlay, miniTools, lblPag, lblPagPill);
                AggiornaAspetto();

                // Cards are added in slot order, so a card's position in `_pageSelectorCards`
                // equals its `SlotIndex`.
                _pageSelectorCards.Add(new PageSelectorCardVisual
                {
                    SlotIndex = slotIdx,
                    RawWidth = pw,
                    RawHeight = ph,
                    AspectWidth = aspectW,
                    AspectHeight = aspectH,
                    ItemPanel = slotPanel,
                    SlotShiftTx = slotShift,
                    SlotContainer = slotContainer,
                    PageShadowShell = pageShadowShell,
                    PageClip = pageClip,
                    PageContentHost = pageContentHost,
                    PageImage = pageImage,
                    SheetRotateTx = sheetRotate,
                    VisualAngle = vp.RotationDeg,
                    RotationBadge = rotationBadge,
                    RotationBadgeText = rotationBadgeText,
                    RefreshAppearance = AggiornaAspetto
                });

                slotPanel.Children.Add(slotContainer);
                slotPanel.Children.Add(lblPagPill);

                slotPanel.PointerEntered += (_, e) =>
                {
                    isHoveringPage = true;
                    AggiornaAspetto();
                };
                slotPanel.PointerMoved += (_, e) => AggiornaMagnetePaginaSelettore(slotIdx, slotContainer, pageMagnetTx, e);
                slotPanel.PointerExited += (_, e) =>
                {
                    isHoveringPage = false;
                    AggiornaAspetto();
                };
                // The press position is taken relative to `PageSelectorModal`, the same element
                // that captures the pointer, so all later drag positions share one coordinate
                // space.
                slotPanel.PointerPressed += (_, e) => AvviaAttesaHoldPaginaSelettore(slotIdx, e.GetPosition(PageSelectorModal), e.Pointer);
                PageSelectorGridPanel.Children.Add(slotPanel);
            }
            // The sizes are updated once, after every slot has been added.
            AggiornaDimensioniGrigliaSelettoreInPlace();
        }

        /// <summary>
        /// Any hold or drag is cancelled before the bitmaps are disposed and the cards cleared.
        /// </summary>
        private void PulisciMiniatureSelettore()
        {
            AnnullaHoldEDragPaginaSelettore();
            _pageSelectorCards.Clear();
            // The thumbnails are disposed here and then dropped from the list, so they must not be
            // used afterwards.
            foreach (WriteableBitmap b in _miniatureSelettore) b.Dispose();
            _miniatureSelettore.Clear();
        }

        private void AvviaAttesaHoldPaginaSelettore(int slotIdx, Point posInModal, IPointer pointer)
        {
            // Any earlier hold timer, capture or drag is cancelled first, so only one press is
            // pending at a time.
            AnnullaHoldEDragPaginaSelettore();
            _psHoldSlotIdx = slotIdx;
            _psPressPos = posInModal;
            _psLastPointerPos = posInModal;
            _psDragPointer = pointer;
            // Capturing on the modal keeps move and release events arriving even after the pointer
            // leaves the slot.
            pointer.Capture(PageSelectorModal);
            // The drag starts only if the press is held for 210 ms. The timer stops itself on its
            // first tick, so it fires once.
            _psHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(210) };
            _psHoldTimer.Tick += (_, __) =>
            {
                _psHoldTimer?.Stop();
                _psHoldTimer = null;
                // The tick does nothing if the hold was cancelled, a drag is already running, or
                // the modal was hidden before the delay passed.
                if (_psHoldSlotIdx >= 0 && _psDragSlotIdx < 0 && PageSelectorModal.IsVisible)
                {
                    // The drag starts from the latest pointer position, not the press point, so
                    // movement during the hold is kept.
                    IniziaDragPaginaSelettore(_psHoldSlotIdx, _psLastPointerPos);
                }
            };
            _psHoldTimer.Start();
        }

        private void ResetSpostamentiPagineSelettore()
        {
            foreach (PageSelectorCardVisual v in _pageSelectorCards)
            {
                v.SlotShiftTx.X = 0;
                v.SlotShiftTx.Y = 0;
            }
        }

        /// <summary>
        /// Every hold and drag field goes back to its idle value, -1 or null. This can be called
        /// when nothing is pending, and the press and cleanup paths both call it.
        /// </summary>
        private void AnnullaHoldEDragPaginaSelettore()
        {
            _psHoldTimer?.Stop();
            _psHoldTimer = null;
            // Capture is released before the pointer reference is dropped; otherwise the modal
            // could keep receiving that pointer's events.
            _psDragPointer?.Capture(null);
            _psDragPointer = null;
            _psHoldSlotIdx = -1;
            _psDragSlotIdx = -1;
            _psDragTargetIdx = -1;
            _psDragLanding = false;
            _psFloatingPage = null;
            _psSlotPlaceholder = null;
            _psFloatingScale = null;
            _psFloatingTilt = null;
            _psVelSamples.Clear();
            _psRestItemOrigins.Clear();
            _psRestShellOrigins.Clear();
            _psRestShellSizes.Clear();
            // Slot shifts from a drag are reset to zero, so the cards animate back to their
            // places.
            ResetSpostamentiPagineSelettore();
            PageSelectorDragOverlayCanvas.Children.Clear();
            PageSelectorDragOverlayCanvas.IsVisible = false;
            this.Cursor = Cursor.Default;
        }
    }
}
