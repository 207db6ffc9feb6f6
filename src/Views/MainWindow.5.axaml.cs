using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using WelnoZa.UI.Interop;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
namespace WelnoZa.UI.Views
{
    public partial class MainWindow : Window
    {
        private async Task RimuoviCardConAnimazioneAsync(int idx, ulong itemId, Border cardShadowShell)
        {
            if (idx < 0 || idx >= _coda.Count) return;
            // While this flag is set, clicks on the color switch are ignored, so a card that is
            // being removed cannot change state.
            _eliminazioneCardInCorso = true;
            // The copies drawer is closed first, because it is placed from the card's position and
            // would otherwise stay floating over a card that is disappearing.
            ChiudiDrawerCopie();
            try
            {
                if (idx < _rowGrids.Count)
                {
                    // The row stops taking hits and is raised to ZIndex 30 so that the shrinking
                    // card draws above the rows moving up beneath it.
                    _rowGrids[idx].IsHitTestVisible = false;
                    _rowGrids[idx].ZIndex = 30;
                }
                // Nasconde gli indicatori di connessione adiacenti per evitare
                // la doppia linea verticale durante la scomparsa della card.
                if (idx < _chainControls.Count && _chainControls[idx] != null)
                    _chainControls[idx]!.Opacity = 0;
                if (idx + 1 < _chainControls.Count && _chainControls[idx + 1] != null)
                    _chainControls[idx + 1]!.Opacity = 0;

                // The card shrinks toward the upper-right area of the card, 94% across and 20%
                // down, and ends at 6% scale with zero opacity.
                cardShadowShell.RenderTransformOrigin = new RelativePoint(0.94, 0.20, RelativeUnit.Relative);
                // A fresh ScaleTransform is assigned so that the ScaleX and ScaleY setters in the
                // animation have a transform to act on.
                cardShadowShell.RenderTransform = new ScaleTransform(1.0, 1.0);
                var distrug = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(260),
                    Easing = new CubicEaseIn(),
                    FillMode = FillMode.Forward
                };
                distrug.Children.Add(new KeyFrame { Cue = new Cue(0.0), Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 1.0),
                        new Setter(ScaleTransform.ScaleYProperty, 1.0),
                        new Setter(Visual.OpacityProperty, 1.0)
                    } });
                distrug.Children.Add(new KeyFrame { Cue = new Cue(1.0), Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 0.06),
                        new Setter(ScaleTransform.ScaleYProperty, 0.06),
                        new Setter(Visual.OpacityProperty, 0.0)
                    } });
                // The row transforms after the removed card are set to -105 before the animation
                // runs, so the rows below start sliding up while the card shrinks. This relies on
                // those transforms having their own transitions, and on -105 matching a row's
                // height plus spacing.
                for (int i = idx + 1; i < _rowTransforms.Count; i++) _rowTransforms[i].Y = -105;
                await distrug.RunAsync(cardShadowShell);
                // The name is looked up by Id when the index no longer points at the same item,
                // because the queue may have changed during the awaited animation. "Documento" is
                // used if the item is gone.
                var nome = idx < _coda.Count && _coda[idx].Id == itemId ? _coda[idx].Nome : _coda.FirstOrDefault(x => x.Id == itemId)?.Nome ?? "Documento";
                // The undo entry is recorded before the item leaves the queue, while the entry
                // still exists at its original position.
                RegistraUndoEliminazione($"Rimosso \"{nome}\"", itemId, idx);
                _cardGiaAnimate.Remove(itemId);
                _prevCardLinkStates.Remove(itemId);
                // The queue is removed from by index only when that index still holds the same Id.
                // Otherwise the item is found by Id, and nothing is removed if it is no longer
                // present.
                if (idx < _coda.Count && _coda[idx].Id == itemId) _coda.RemoveAt(idx);
                else
                {
                    var ri = _coda.FindIndex(x => x.Id == itemId);
                    if (ri >= 0) _coda.RemoveAt(ri);
                }
                // The rebuild runs without animations because the card has already been animated
                // out, and the rows were shifted up by hand.
                await SincronizzaCodaAsync(animaAggiunta: false);
            }
            finally
            {
                // The flag is cleared in finally, so a failed animation or sync cannot leave the
                // color switches and other guarded input blocked for good.
                _eliminazioneCardInCorso = false;
            }
        }

        private ColorSwitchVisual CreaSwitcherColoreAnimato(int idx, CodaItemDto item)
        {
            const double swW = 64, swH = 32;
            const double knobW = 22, knobH = 26;
            const double leftOff = 3;
            // This is how far the knob travels: 64 - 22 - 2*3 = 36. At that offset the knob sits
            // 3px from the right edge, just as it sits 3px from the left at zero.
            const double knobTravel = swW - knobW - leftOff * 2;
            var dur = TimeSpan.FromMilliseconds(220);
            bool aColori = item.AColori;

            var swRoot = new Border
            {
                Width = swW, Height = swH, CornerRadius = new CornerRadius(6.5),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1.2, Blur = 4, Color = Color.FromArgb(36, 0, 0, 0) })
            };
            var host = new Grid();
            var swInsetShadow = new BoxShadow { IsInset = true, OffsetX = 0, OffsetY = 1.2, Blur = 3.5, Spread = 0, Color = Color.FromArgb(56, 0, 0, 0) };
            var swInsetLight = new BoxShadows(swInsetShadow, new[] { new BoxShadow { IsInset = true, OffsetX = 0, OffsetY = -0.8, Blur = 2, Spread = 0, Color = Color.FromArgb(28, 255, 255, 255) } });
            var swBgGray = new Border
            {
                CornerRadius = new CornerRadius(6.5),
                BoxShadow = swInsetLight!,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromRgb(168, 172, 180), 0), new GradientStop(Color.FromRgb(86, 90, 98), 1) }
                }
            };
            var swBgBlue = new Border
            {
                CornerRadius = new CornerRadius(6.5), Opacity = aColori ? 1 : 0,
                BoxShadow = swInsetLight!,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromRgb(98, 152, 248), 0), new GradientStop(Color.FromRgb(16, 214, 142), 1) }
                },
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swHighlight = new Border
            {
                CornerRadius = new CornerRadius(6.5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0), 1),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(32, 0, 0, 0), 0),
                        new GradientStop(Color.FromArgb(8, 0, 0, 0), 0.28),
                        new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.65),
                        new GradientStop(Color.FromArgb(14, 0, 0, 0), 1)
                    }
                }
            };
            var swColorText = new TextBlock
            {
                Text = "Color", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(7, 0, 0, 0), Opacity = aColori ? 1 : 0, IsHitTestVisible = false,
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swBwText = new TextBlock
            {
                Text = "B/W", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), Opacity = aColori ? 0 : 1, IsHitTestVisible = false,
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swKnobTransform = new TranslateTransform(aColori ? knobTravel : 0, 0)
            {
                Transitions = new Transitions { new DoubleTransition { Property = TranslateTransform.XProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swKnob = new Border
            {
                Width = knobW, Height = knobH, CornerRadius = new CornerRadius(4.2),
                Background = new SolidColorBrush(Color.FromRgb(246, 248, 252)),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(leftOff, 0, 0, 0),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 3, Color = Color.FromArgb(40, 0, 0, 0) }),
                RenderTransform = swKnobTransform,
                IsHitTestVisible = false
            };
            // The order of the children sets the drawing order. The blue layer fades in over the
            // gray one, the highlight and the labels draw above both, and the knob is drawn last.
            host.Children.Add(swBgGray);
            host.Children.Add(swBgBlue);
            host.Children.Add(swHighlight);
            host.Children.Add(swColorText);
            host.Children.Add(swBwText);
            host.Children.Add(swKnob);
            swRoot.Child = host;

            var visual = new ColorSwitchVisual
            {
                ColorBgLayer = swBgBlue,
                ColorText = swColorText,
                BwText = swBwText,
                KnobTransform = swKnobTransform,
                RootBorder = swRoot
            };
            // The switch is first drawn with the printer's black-and-white-only state. On click,
            // SetState is given false, because clicks are refused when the printer only prints
            // black and white.
            visual.SetState(aColori, _stampanteSoloBw);

            swRoot.PointerPressed += (_, e) =>
            {
                // Clicks are ignored while loading, during the lock animation, while a card is
                // being removed, or when the printer only prints black and white.
                if (_caricamentoAttivo || _animazioneLucchettoInCorso || _eliminazioneCardInCorso || _stampanteSoloBw) return;
                // idx is captured when the switch is built and can be past the end of the queue
                // once items have been removed.
                if (idx >= _coda.Count) return;
                if (!e.GetCurrentPoint(swRoot).Properties.IsLeftButtonPressed) return;
                var nextColor = !_coda[idx].AColori;
                // The undo state is recorded before the flag is flipped, so undo brings back the
                // value that was in place before the click.
                RegistraStatoUndo(
                    UndoCategory.Color,
                    nextColor ? $"A Colori \"{_coda[idx].Nome}\"" : $"B/W \"{_coda[idx].Nome}\"",
                    false, _coda[idx].Id, idx);
                _coda[idx].AColori = nextColor;
                visual.SetState(nextColor, false);
                // Aggiorna solo le opzioni colore dipendenti.
                AggiornaSoloColoriIstantaneo();
                e.Handled = true;
            };
            return visual;
        }

        private void ApriDrawerCopie(int idx, Border anchorCopieHost, TextBox copiesTextBox, Border untransformedCardWrapper, Border cardSurface)
        {
            if (idx < 0 || idx >= _coda.Count) return;

            // When the drawer is already open on the same card, only the anchor and the text box
            // are refreshed, so the opening animation does not play again.
            if (_drawerCopieIdx == idx && CopiesDrawerCanvas.IsVisible)
            {
                // Drawer già aperto sulla stessa card: aggiorna solo anchor e textbox
                _drawerAnchorHost = anchorCopieHost;
                _drawerCopiesTextBox = copiesTextBox;
                return;
            }

            Point anchorGlobal;
            // The position is worked out from the card wrapper, which has no transform, plus the
            // anchor's offset inside the card surface. This leaves out any transform that is
            // animating on the card. Example: a cell at (120,300) with the anchor at (400,10)
            // inside it gives (520,310).
            var pCell = untransformedCardWrapper.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            var pInside = anchorCopieHost.TranslatePoint(new Point(0, 0), cardSurface);
            if (pCell is { } cellPt && pInside is { } insidePt)
            {
                anchorGlobal = new Point(cellPt.X + insidePt.X, cellPt.Y + insidePt.Y);
            }
            else
            {
                // If either translation cannot be found, the anchor's own position is used
                // directly. If that also fails, the drawer is not opened.
                var pFallback = anchorCopieHost.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
                if (pFallback is not { } fbPt) return;
                anchorGlobal = fbPt;
            }

            const double drawerBtnH = 28;
            // The buttons are at least 36 wide, and the anchor is treated as at least 32 high.
            var w = Math.Round(Math.Max(36, anchorCopieHost.Bounds.Width));
            var h = Math.Round(Math.Max(32, anchorCopieHost.Bounds.Height));
            var plusW = w;
            var minusW = w;
            var plusLeft = Math.Round(anchorGlobal.X);
            var top = Math.Round(anchorGlobal.Y);
            // Both buttons start centered on the anchor's height. Example: with h=32, plusTop =
            // top + (32-28)/2 = top + 2.
            var plusTop = Math.Round(top + (h - drawerBtnH) * 0.5);
            // gap is half the anchor's height plus half a button's height, plus 2. Each button
            // therefore ends 2px clear of the anchor. Example: (32+28)/2 + 2 = 32.
            var gap = (h + drawerBtnH) * 0.5 + 2;

            // The hover area covers the anchor and both buttons once they are open, and is padded
            // by StackSidePad.
            _drawerHoverRect = new Rect(
                plusLeft - StackSidePad / 2,
                top - 2 - drawerBtnH - StackSidePad / 2,
                Math.Max(plusW, minusW) + StackSidePad,
                h + (drawerBtnH * 2) + 4 + StackSidePad
            );

            // Cattura click (capture per indice e Id: evita off-by-one)
            var targetItemId = _coda[idx].Id;
            _drawerCopieIdx = idx;
            _drawerAnchorHost = anchorCopieHost;
            _drawerCopiesTextBox = copiesTextBox;

            CopiesDrawerCanvas.Children.Clear();
            CopiesDrawerCanvas.IsVisible = true;

            var plusBtn = new Button
            {
                Width = plusW,
                Height = drawerBtnH,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Content = "+",
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 0)
            };
            plusBtn.Classes.Add("drawer-copies-btn");
            Canvas.SetLeft(plusBtn, plusLeft);
            Canvas.SetTop(plusBtn, plusTop);
            ToolTip.SetTip(plusBtn, "Aumenta copie (+1)");
            plusBtn.Click += (_, e) =>
            {
                // The item is looked up again by its captured Id on every click, because the index
                // can change after reordering or removal. If the item is no longer in the queue,
                // the click does nothing.
                var listIdx = _coda.FindIndex(x => x.Id == targetItemId);
                if (listIdx < 0) return;
                RegistraStatoUndo(UndoCategory.Copies, $"{_coda[listIdx].Nome}: {_coda[listIdx].Copie}+1", false, _coda[listIdx].Id, listIdx);
                _coda[listIdx].Copie++;
                _drawerCopiesTextBox!.Text = _coda[listIdx].Copie.ToString();
                e.Handled = true;
            };

            var minusBtn = new Button
            {
                Width = minusW,
                Height = drawerBtnH,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                Content = "−",
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 0)
            };
            minusBtn.Classes.Add("drawer-copies-btn");
            Canvas.SetLeft(minusBtn, plusLeft);
            Canvas.SetTop(minusBtn, plusTop);
            ToolTip.SetTip(minusBtn, "Riduci copie (-1)");
            minusBtn.Click += (_, e) =>
            {
                var listIdx = _coda.FindIndex(x => x.Id == targetItemId);
                if (listIdx < 0) return;
                RegistraStatoUndo(UndoCategory.Copies, $"{_coda[listIdx].Nome}: {_coda[listIdx].Copie}-1", false, _coda[listIdx].Id, listIdx);
                _coda[listIdx].Copie--;
                _drawerCopiesTextBox!.Text = _coda[listIdx].Copie.ToString();
                e.Handled = true;
            };
            _drawerPlusBtn = plusBtn;
            _drawerMinusBtn = minusBtn;

            CopiesDrawerCanvas.Children.Add(plusBtn);
            CopiesDrawerCanvas.Children.Add(minusBtn);

            // Animazioni di apertura: "+" sale, "−" scende
            var animPlus = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(165),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            // Keyframes per il popup
            var plusFrom = new KeyFrame { Cue = new Cue(0.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, 0.0),
                new Setter(Visual.OpacityProperty, 0.0)
            }};
            var plusTo = new KeyFrame { Cue = new Cue(1.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, -gap),
                new Setter(Visual.OpacityProperty, 1.0)
            }};
            animPlus.Children.Add(plusFrom);
            animPlus.Children.Add(plusTo);

            var animMinus = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(165),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            var minusFrom = new KeyFrame { Cue = new Cue(0.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, 0.0),
                new Setter(Visual.OpacityProperty, 0.0)
            }};
            var minusTo = new KeyFrame { Cue = new Cue(1.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, gap),
                new Setter(Visual.OpacityProperty, 1.0)
            }};
            animMinus.Children.Add(minusFrom);
            animMinus.Children.Add(minusTo);

            // The animations run without being awaited, so the method returns at once and the two
            // buttons open side by side.
            _ = animPlus.RunAsync(plusBtn);
            _ = animMinus.RunAsync(minusBtn);
        }
    }
}
