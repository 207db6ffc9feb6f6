/*
 * Builds the carousel thumbnail for one sheet face and keeps every thumbnail's highlight in step
 * with the current page and the pointer. CreaElementoCarosello stacks a label pill, shadow and
 * glow borders, optional side cards, the image with an optional crease grid, an accent overlay and
 * a side badge inside a wrapper that drifts toward the pointer. It then registers a
 * GalleryThumbEntry in _galleryEntries under the face index. Pointer handlers set IsHovered and
 * call AggiornaStatoAttivoCarosello, which restyles all registered entries from
 * _paginaCorrenteIdx, hover and theme. A click sets _paginaCorrenteIdx and calls
 * AggiornaAnteprimaCorrente(true).
 */
using System;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the wrapper control for face idx, where thumbW and thumbH size the thumbnail
        /// itself. With mostraStackLati, side cards are added and the layout grid is widened by
        /// StackSidePad on each side. The initial scale, shadow and overlay state depends on
        /// whether idx is the current page; AggiornaStatoAttivoCarosello later replaces these with
        /// theme-coloured values.
        /// </summary>
        private Control CreaElementoCarosello(int idx, double thumbW, double thumbH, bool mostraStackLati)
        {
            // Indices beyond _infoFacciate have no face info, so the fallbacks below apply.
            InfoFacciataDto? info = idx < _infoFacciate.Count ? _infoFacciate[idx] : null;
            // Because ?? binds looser than &&, face info wins when present; otherwise the side
            // comes from _fronteRetro and parity. For example, idx 3 with _fronteRetro true is a
            // back side, and any idx is a front side when _fronteRetro is false.
            bool isRetro = info?.IsRetro ?? _fronteRetro && (idx % 2 == 1);
            string etichetta = FormattaEtichettaCarosello(idx, info);
            bool isCorrente = idx == _paginaCorrenteIdx;

            // 1.28 is the same current-page scale that AggiornaStatoAttivoCarosello applies, so a
            // freshly built thumbnail already matches the refreshed state.
            var scaleTx = new ScaleTransform(isCorrente ? 1.28 : 1.0, isCorrente ? 1.28 : 1.0);
            // The 140 ms transitions on X and Y ease the pointer drift and the reset to zero
            // instead of snapping.
            var magnetTx = new TranslateTransform(0, 0)
            {
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = TranslateTransform.XProperty,
                        Duration = TimeSpan.FromMilliseconds(140),
                        Easing = new CubicEaseOut()
                    },
                    new DoubleTransition
                    {
                        Property = TranslateTransform.YProperty,
                        Duration = TimeSpan.FromMilliseconds(140),
                        Easing = new CubicEaseOut()
                    }
                }
            };

            var root = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom, Cursor = new Cursor(StandardCursorType.Hand) };
            root.ClipToBounds = false;
            root.Opacity = 1.0;
            // Scaling from the bottom centre makes an enlarged thumbnail grow upward and sideways
            // while staying anchored to the bottom-aligned row.
            root.RenderTransformOrigin = new RelativePoint(0.5, 1.0, RelativeUnit.Relative);
            root.RenderTransform = scaleTx;

            var labelText = new TextBlock { Text = etichetta, FontSize = 10, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            var labelPill = new Border
            {
                Child = labelText,
                Padding = new Thickness(9, 2),
                CornerRadius = new CornerRadius(9),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(labelPill);

            // Extra horizontal room is reserved only when side cards are drawn.
            double sidePad = mostraStackLati ? StackSidePad : 0;

            // The padded width plus ClipToBounds false lets the side cards, offset up to 11 px,
            // and the shadows extend past the thumbnail without being cut.
            var topGrid = new Grid { Width = thumbW + sidePad * 2, Height = thumbH, ClipToBounds = false };

            // The plain drop shadow is shown only for non-current faces; the glow border below is
            // its exact opacity complement.
            var normalShadowBorder = new Border
            {
                Width = thumbW,
                Height = thumbH,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                Opacity = isCorrente ? 0 : 1,
                IsHitTestVisible = false,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 0,
                    OffsetY = 3.5,
                    Blur = 12,
                    Spread = 0.5,
                    Color = Color.FromArgb(104, 15, 23, 42)
                })
            };
            topGrid.Children.Add(normalShadowBorder);

            // The glow shadow colours here are only the initial look; AggiornaStatoAttivoCarosello
            // rebuilds them from the themed front or back colour.
            var activeGlowBorder = new Border
            {
                Width = thumbW,
                Height = thumbH,
                CornerRadius = new CornerRadius(4.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                Opacity = isCorrente ? 1 : 0,
                IsHitTestVisible = false,
                BoxShadow = new BoxShadows(
                    new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 3.5,
                        Blur = 19,
                        Spread = 2,
                        Color = Color.FromArgb(148, 0, 103, 192)
                    },
                    new[] { new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 1.5,
                        Blur = 9,
                        Spread = 0.5,
                        Color = Color.FromArgb(98, 36, 152, 248)
                    } })
            };
            topGrid.Children.Add(activeGlowBorder);

            // Subtle "card stack" sides (without touching magnetic hover wrapper).
            if (mostraStackLati)
            {
                // Outer cards (±11 px) are added before inner ones (±6 px), so the inner, more
                // opaque cards sit above them. All four are added before thumbBorder, so they peek
                // out from behind it.
                var sideSpecs = new[]
                {
                    new { Offset = -11.0, Trim = 12.0, Opacity = 0.72 },
                    new { Offset = -6.0, Trim = 6.0, Opacity = 0.90 },
                    new { Offset = 11.0, Trim = 12.0, Opacity = 0.72 },
                    new { Offset = 6.0, Trim = 6.0, Opacity = 0.90 }
                };

                foreach (var spec in sideSpecs)
                {
                    // Cards are shorter than the thumbnail by Trim but never below 40 px. For
                    // example, thumbH 100 with Trim 12 gives 88, while thumbH 45 gives 40.
                    var side = new Border
                    {
                        Width = thumbW,
                        Height = Math.Max(40, thumbH - spec.Trim),
                        CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush(Color.FromRgb(248, 250, 253)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(75, 0, 103, 192)),
                        BorderThickness = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        BoxShadow = new BoxShadows(new BoxShadow
                        {
                            OffsetY = 1.5,
                            Blur = 4,
                            Color = Color.FromArgb(26, 0, 0, 0)
                        }),
                        Opacity = spec.Opacity,
                        RenderTransform = new TranslateTransform(spec.Offset, 0),
                        IsHitTestVisible = false
                    };

                    topGrid.Children.Add(side);
                }
            }

            var imgGrid = new Grid { Width = thumbW, Height = thumbH };
            var img = new Image(){ Stretch = Stretch.Uniform };
            imgGrid.Children.Add(img);

            // Griglia incisioni (solo N-up > 1) — linee discontinue salmone stile blocco note
            // Copre solo l'area della foto (non i bordi bianchi del Border)
            if (_paginePerFoglio > 1)
            {
                // Only the column and row counts of the pages-per-sheet grid are used to place the
                // crease lines.
                var (ppfCols, ppfRows, _) = OttieniGrigliaPpf(_paginePerFoglio);
                var creaseBrush = new SolidColorBrush(Color.FromRgb(205, 80, 75));
                var creaseCanvas = new Canvas
                {
                    Width = thumbW,
                    Height = thumbH,
                    IsHitTestVisible = false
                };
                for (int i = 1; i < ppfCols; i++)
                {
                    // Vertical creases split the width evenly. For example, thumbW 90 with 3
                    // columns puts lines at x 30 and 60, inset 2 px from the top and bottom edges.
                    double x = i * thumbW / ppfCols;
                    creaseCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                    {
                        StartPoint = new Point(x, 2), EndPoint = new Point(x, thumbH - 2),
                        Stroke = creaseBrush, StrokeThickness = 0.85,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 }
                    });
                }
                for (int i = 1; i < ppfRows; i++)
                {
                    // Horizontal creases follow the same rule on the height, inset 2 px from the
                    // left and right edges.
                    double y = i * thumbH / ppfRows;
                    creaseCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                    {
                        StartPoint = new Point(2, y), EndPoint = new Point(thumbW - 2, y),
                        Stroke = creaseBrush, StrokeThickness = 0.85,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 }
                    });
                }
                imgGrid.Children.Add(creaseCanvas);
            }

            // Tag carries the face index. ClipToBounds keeps the image and crease lines inside the
            // rounded corners.
            var thumbBorder = new Border
            {
                Tag = idx,
                Width = thumbW,
                Height = thumbH,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(4),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(42, 15, 23, 42)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = imgGrid
            };
            topGrid.Children.Add(thumbBorder);

            // The accent frame is drawn above the image. It is not hit-testable, so presses still
            // reach the wrapper.
            var activeBorderOverlay = new Border
            {
                Width = thumbW,
                Height = thumbH,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                BorderBrush = new SolidColorBrush(OttieniColoreAccentoBase()),
                BorderThickness = new Thickness(isCorrente ? 1.0 : 0),
                Opacity = isCorrente ? 1 : 0,
                IsHitTestVisible = false
            };
            topGrid.Children.Add(activeBorderOverlay);

            // Back sides use the secondary colour and front sides the accent colour, matching the
            // label colouring in AggiornaStatoAttivoCarosello.
            var sideBadgeColor = isRetro ? OttieniColoreSecondarioBase() : OttieniColoreAccentoBase();
            // The fill is the side colour blended with white through LerpColor at 0.90, with alpha
            // 242. The outline uses the unblended side colour at alpha 145.
            var sideBadge = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(5.5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0),
                Background = new SolidColorBrush(Color.FromArgb(242, LerpColor(sideBadgeColor, Colors.White, 0.90).R, LerpColor(sideBadgeColor, Colors.White, 0.90).G, LerpColor(sideBadgeColor, Colors.White, 0.90).B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(145, sideBadgeColor.R, sideBadgeColor.G, sideBadgeColor.B)),
                BorderThickness = new Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 4, Color = Color.FromArgb(48, 15, 23, 42) }),
                Child = CreaIconaLatoFoglio(isRetro, 13)
            };
            // The tooltip text tells front and back apart for users who do not read the icon.
            ToolTip.SetTip(sideBadge, isRetro ? "Lato RETRO del foglio" : "Lato FRONTE del foglio");

            // A centred overlay the size of the thumbnail makes the badge's top-right alignment
            // refer to the thumbnail corner rather than the padded grid.
            var thumbOverlay = new Grid { Width = thumbW, Height = thumbH, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            thumbOverlay.Children.Add(sideBadge);
            topGrid.Children.Add(thumbOverlay);

            root.Children.Add(topGrid);
            // The transparent background makes the whole wrapper area receive pointer events. The
            // wrapper carries the drift transform while root carries the scale, so the two combine
            // without overwriting each other.
            var magnetWrapper = new Border
            {
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Bottom,
                ClipToBounds = false,
                Cursor = new Cursor(StandardCursorType.Hand),
                RenderTransform = magnetTx,
                Child = root
            };

            // The entry keeps every part that AggiornaStatoAttivoCarosello restyles, plus the side
            // and whether the face has sheet repetitions.
            var entry = new GalleryThumbEntry
            {
                FaceIdx = idx,
                RootControl = magnetWrapper,
                ScaleTx = scaleTx,
                MagnetTx = magnetTx,
                ThumbBorder = thumbBorder,
                NormalShadowBorder = normalShadowBorder,
                ActiveGlowBorder = activeGlowBorder,
                ActiveBorderOverlay = activeBorderOverlay,
                ThumbImage = img,
                LabelPill = labelPill,
                LabelText = labelText,
                IsRetro = isRetro,
                HasRipetizioni = info?.RipetizioniFoglio != null
            };
            // The indexer replaces any earlier entry for the same face, so rebuilding a thumbnail
            // supersedes the old one.
            _galleryEntries[idx] = entry;

            // Hover is ignored during the lock animation or while loading, so no thumbnail changes
            // state then.
            magnetWrapper.PointerEntered += (_, _) =>
            {
                if (_animazioneLucchettoInCorso || _caricamentoAttivo)
                    return;

                entry.IsHovered = true;
                AggiornaStatoAttivoCarosello();
            };

            magnetWrapper.PointerMoved += (_, e) =>
            {
                if (_animazioneLucchettoInCorso || _caricamentoAttivo)
                    return;

                // The pointer position is mapped to -1..1 around the wrapper centre. Max(1, …)
                // avoids dividing by zero before layout has given the wrapper a size.
                var p = e.GetPosition(magnetWrapper);
                double w = Math.Max(1, magnetWrapper.Bounds.Width);
                double h = Math.Max(1, magnetWrapper.Bounds.Height);
                double nx = (p.X - w * 0.5) / (w * 0.5);
                double ny = (p.Y - h * 0.5) / (h * 0.5);
                nx = Math.Clamp(nx, -1, 1);
                ny = Math.Clamp(ny, -1, 1);

                // The drift is at most 4.5 px horizontally and 2.5 px vertically. For example,
                // width 100 with pointer X 75 gives nx 0.5 and a 2.25 px shift.
                magnetTx.X = nx * 4.5;
                magnetTx.Y = ny * 2.5;
            };

            // Exit does not check the busy flags, so hover and drift are always cleared even if
            // they were set before a lock or load began.
            magnetWrapper.PointerExited += (_, _) =>
            {
                entry.IsHovered = false;
                magnetTx.X = 0;
                magnetTx.Y = 0;
                AggiornaStatoAttivoCarosello();
            };

            // Only the lock animation blocks selection; a click during loading still changes the
            // current page and refreshes the preview.
            magnetWrapper.PointerPressed += (_, _) =>
            {
                if (_animazioneLucchettoInCorso)
                    return;

                _paginaCorrenteIdx = idx;
                AggiornaAnteprimaCorrente(true);
            };

            return magnetWrapper;
        }

        /// <summary>
        /// Restyles every registered thumbnail from _paginaCorrenteIdx, the single hovered entry
        /// and the theme. The current face is scaled 1.28, glowing and framed; a hovered face gets
        /// 1.05; all others return to the plain shadowed look.
        /// </summary>
        private void AggiornaStatoAttivoCarosello()
        {
            bool dark = ActualThemeVariant == ThemeVariant.Dark;
            var colorAccent = OttieniColoreAccentoTema();
            var colorSec = OttieniColoreSecondarioTema();
            // In dark theme a faint white edge replaces the light theme's translucent dark border
            // on inactive thumbnails.
            var inactiveBorderBrush = dark
                ? new SolidColorBrush(Color.FromArgb(70, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(42, 15, 23, 42));

            // Only the first hovered entry counts; with none hovered, hoveredIdx is null and no
            // group is raised.
            int? hoveredIdx = _galleryEntries.Values.FirstOrDefault(e => e.IsHovered)?.FaceIdx;

            // Coppie fronte/retro: entrambe le miniature della stessa coppia sotto il cursore
            // passano in primo piano, visivamente unite.
            foreach (var item in _galleryDirectItems)
            {
                // A direct item can hold several face indices, such as a front/back pair. Z-order
                // is set per item so the whole group lifts together: 50 for the current page, 30
                // for hover and 1 otherwise.
                bool isCorrenteItem = item.FaceIndices.Contains(_paginaCorrenteIdx);
                bool isHoverItem = hoveredIdx.HasValue && item.FaceIndices.Contains(hoveredIdx.Value);
                item.Control.ZIndex = isCorrenteItem ? 50 : (isHoverItem ? 30 : 1);
            }

            foreach (var entry in _galleryEntries.Values)
            {
                bool isCorrente = entry.FaceIdx == _paginaCorrenteIdx;

                // Current beats hover, so a hovered current face stays at 1.28.
                double scale = isCorrente ? 1.28 : (entry.IsHovered ? 1.05 : 1.0);
                var baseColor = entry.IsRetro ? colorSec : colorAccent;
                // Themed colours drive label text, glow and frames, while the pill tint below uses
                // the base colours.
                var baseBrush = new SolidColorBrush(baseColor);

                entry.ScaleTx.ScaleX = scale;
                entry.ScaleTx.ScaleY = scale;

                // Opacity is reset to 1 on every pass and z-order mirrors the item ordering for
                // each individual thumbnail.
                entry.RootControl.Opacity = 1;
                entry.RootControl.ZIndex = isCorrente ? 50 : (entry.IsHovered ? 30 : 1);

                entry.LabelText.FontWeight = FontWeight.Bold;
                entry.LabelText.Foreground = baseBrush;

                if (isCorrente)
                {
                    entry.NormalShadowBorder.Opacity = 0;
                    // The glow keeps the geometry set at creation, but both shadows are recoloured
                    // with the face's themed colour at alphas 148 and 98.
                    entry.ActiveGlowBorder.BoxShadow = new BoxShadows(
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 3.5,
                            Blur = 19,
                            Spread = 2,
                            Color = Color.FromArgb(148, baseColor.R, baseColor.G, baseColor.B)
                        },
                        new[] { new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 1.5,
                            Blur = 9,
                            Spread = 0.5,
                            Color = Color.FromArgb(98, baseColor.R, baseColor.G, baseColor.B)
                        } });
                    entry.ActiveGlowBorder.Opacity = 1;
                    entry.ActiveBorderOverlay.BorderBrush = baseBrush;
                    entry.ActiveBorderOverlay.BorderThickness = new Thickness(1);
                    entry.ActiveBorderOverlay.Opacity = 1;
                    // The thumbnail's own border is hidden because the accent overlay draws the
                    // frame for the current face.
                    entry.ThumbBorder.BorderBrush = Brushes.Transparent;

                    var labelSourceColor = entry.IsRetro ? OttieniColoreSecondarioBase() : OttieniColoreAccentoBase();
                    var pillBase = dark ? Color.FromRgb(22, 26, 36) : Colors.White;
                    // The pill is tinted more strongly in dark theme (0.36 over a dark base) than
                    // in light theme (0.16 over white), so it stays visible on both.
                    var pillTint = dark ? 0.36 : 0.16;
                    var pillColor = LerpColor(pillBase, labelSourceColor, pillTint);
                    entry.LabelPill.Background = new SolidColorBrush(pillColor);
                    entry.LabelPill.BorderBrush = new SolidColorBrush(Color.FromArgb(180, baseColor.R, baseColor.G, baseColor.B));
                    entry.LabelPill.BorderThickness = new Thickness(1);
                }
                else
                {
                    // Inactive faces revert to the plain shadow with no glow and no accent frame.
                    entry.NormalShadowBorder.Opacity = 1;
                    entry.ActiveGlowBorder.Opacity = 0;
                    entry.ActiveBorderOverlay.BorderThickness = new Thickness(0);
                    entry.ActiveBorderOverlay.Opacity = 0;
                    entry.ThumbBorder.BorderBrush = inactiveBorderBrush;
                    // Inactive pills get a faint wash of the side colour with no outline, using
                    // alpha 44 in dark theme and 30 in light theme.
                    entry.LabelPill.Background = new SolidColorBrush(Color.FromArgb(dark ? (byte)44 : (byte)30, baseColor.R, baseColor.G, baseColor.B));
                    entry.LabelPill.BorderBrush = Brushes.Transparent;
                    entry.LabelPill.BorderThickness = new Thickness(0);

                }
            }
        }
    }
}
