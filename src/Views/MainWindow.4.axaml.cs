using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Views;

namespace WelnoZa.UI.Views
{
    public partial class MainWindow
    {
        private void RicostruisciCardCoda()
        {
            // Every card is rebuilt from _coda. All per-row caches are cleared first, so no entry
            // points at a control from the previous build.
            QueueCardsPanel.Children.Clear();
            _rowGrids.Clear();
            _rowCardSurfaces.Clear();
            _rowCardShimmers.Clear();
            // The hovered copies index refers to the old rows. It is reset because the pointer may
            // no longer be over any copies box.
            _hoveredCopiesCardIdx = -1;
            _rowTransforms.Clear();
            _chainControls.Clear();
            _colorSwitches.Clear();
            _copiesTextBoxes.Clear();
            var colorControlNeutral = OttieniColoreControlloNeutro();
            var isDarkTheme = ActualThemeVariant == ThemeVariant.Dark;
            var baseControlColor = isDarkTheme
                ? Color.FromRgb(20, 24, 34)
                : Colors.White;
            // Background behind the copies box: a translucent dark gradient in dark theme, a
            // translucent white one in light theme.
            IBrush switchHostBackgroundBrush = isDarkTheme
                ? new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(76, 20, 24, 34), 0),
                        new GradientStop(Color.FromArgb(54, 14, 18, 26), 1)
                    }
                }
                : new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(86, 255, 255, 255), 0),
                        new GradientStop(Color.FromArgb(54, 255, 255, 255), 1)
                    }
                };
            // Red tint shared by every card's delete icon.
            var deleteAccentColor = Color.FromRgb(200, 20, 30);
            // Every card's handlers share one scope: this window and the ids of this build.
            var scope = new QueueCardsScope { owner = this, activeCardIds = new HashSet<ulong>(_coda.Select(x => x.Id)) };

            for (int i = 0; i < _coda.Count; i++)
            {
                var item = _coda[i];
                var (colorA, colorB) = OttieniGradienteCard(item.Nome);
                // The card's events go to one handler object; the controls it acts on are set
                // once they are built, below.
                var handlers = new QueueCardHandlers { idx = i, item = item, scope = scope };
                // colorMid is 55% of the way from colorA to colorB. It tints the coloured card
                // shadows.
                var colorMid = LerpColor(colorA, colorB, 0.55);
                // colorEnd is colorB blended toward the base control colour, 32% in dark theme and
                // 28% in light. It tints the action icons and decides the text contrast.
                var colorEnd = LerpColor(colorB, baseControlColor, isDarkTheme ? 0.32 : 0.28);
                // Copies text is dark or white, chosen from colorEnd against the theme base
                // colour, so the number stays readable on any card gradient.
                IBrush htmlTextColorBrush = NativeCore.ComputeContrastMode(colorEnd, OttieniColoreBaseTema()) == IconContrastMode.Dark
                    ? new SolidColorBrush(Color.FromRgb(24, 30, 42))
                    : Brushes.White;
                var cardHoverScale = new ScaleTransform(1, 1)
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Duration = TimeSpan.FromMilliseconds(180),
                            Easing = new CubicEaseOut()
                        },
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Duration = TimeSpan.FromMilliseconds(180),
                            Easing = new CubicEaseOut()
                        }
                    }
                };

                // Column 0 is the 34-wide chain column, column 1 the card. The bottom margin
                // spaces the rows apart.
                var rowGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("34,*"),
                    Margin = new Thickness(0, 0, 0, GroupPadX),
                    ClipToBounds = false,
                    ZIndex = 1,
                    RenderTransform = new TranslateTransform
                    {
                        Transitions = new Transitions
                        {
                            new DoubleTransition
                            {
                                Property = TranslateTransform.YProperty,
                                Duration = TimeSpan.FromMilliseconds(210),
                                Easing = new CubicEaseOut()
                            }
                        }
                    }
                };
                // _rowGrids, _rowTransforms, _rowCardSurfaces and _rowCardShimmers get exactly one
                // entry per queue item, in queue order. Code that indexes them by row relies on
                // that alignment.
                _rowGrids.Add(rowGrid);
                // The cast is valid because RenderTransform was just set to a TranslateTransform
                // above.
                _rowTransforms.Add((TranslateTransform)rowGrid.RenderTransform!);

                // A top link needs a previous item. For item 0 the flag is ignored, so the first
                // card never shows a top link.
                bool hasTop = i > 0 && item.UnisciAlPrecedente;
                // A bottom link belongs to this card when the next item merges into it. The last
                // card never has one.
                bool hasBottom = i + 1 < _coda.Count && _coda[i + 1].UnisciAlPrecedente;
                // The per-id link state from the previous rebuild decides which chain and glow
                // animations play. An id with no entry counts as unlinked, so a linked item seen
                // for the first time animates as newly linked.
                bool hadPrev = _prevCardLinkStates.TryGetValue(item.Id, out var prevState);
                bool justLinkedTop = hasTop && (!hadPrev || !prevState.Top);
                bool justLinkedBottom = hasBottom && (!hadPrev || !prevState.Bottom);
                // Unlinked flags are true only when the stored state was linked and the current
                // one is not. They keep the glow overlay alive for one more build so it can
                // animate out.
                bool justUnlinkedTop = !hasTop && hadPrev && prevState.Top;
                bool justUnlinkedBottom = !hasBottom && hadPrev && prevState.Bottom;

                var linkActiveAccentColor = OttieniColoreAccentoTema();
                Control? chainCol = null;
                // Only cards after the first get a chain column. _chainControls still gets null
                // for row 0, so it stays index-aligned with _rowGrids.
                if (i > 0)
                {
                    bool itemConnected = item.UnisciAlPrecedente;
                    // The chain column is 34 wide and 113 tall. It is shifted up by 61.5 so its
                    // path reaches from the middle of the previous card to the middle of this one,
                    // with the toggle button between the two segments.
                    var chainCanvas = new Grid
                    {
                        Width = 34,
                        Height = 113,
                        Margin = new Thickness(0, -61.5, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Transitions = new Avalonia.Animation.Transitions
                        {
                            new Avalonia.Animation.DoubleTransition
                            {
                                Property = Avalonia.Visual.OpacityProperty,
                                Duration = TimeSpan.FromMilliseconds(150)
                            }
                        }
                    };

                    if (itemConnected)
                    {
                        var chainStroke = new SolidColorBrush(linkActiveAccentColor, 1.0);

                        var chainPath = new Avalonia.Controls.Shapes.Path
                        {
                            Stroke = chainStroke,
                            StrokeThickness = 1.9,
                            StrokeLineCap = PenLineCap.Round,
                            StrokeJoin = PenLineJoin.Round,
                            Data = Avalonia.Media.Geometry.Parse("M 34,4 L 24,4 Q 16,4 16,12 L 16,42 M 16,71 L 16,101 Q 16,109 24,109 L 34,109"),
                            IsHitTestVisible = false
                        };
                        // Only a link made since the last rebuild fades in. Links that already
                        // existed are drawn at full opacity straight away.
                        if (justLinkedTop)
                        {
                            // Opacity starts at 0 so the path does not flash at full strength
                            // before the animation's first frame.
                            chainPath.Opacity = 0;
                            var fadeInChain = new Avalonia.Animation.Animation
                            {
                                Duration = TimeSpan.FromMilliseconds(320),
                                Easing = new CubicEaseOut(),
                                FillMode = FillMode.Forward,
                                Children =
                                {
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) } },
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1.0) } }
                                }
                            };
                            // The animation is not awaited. The rebuild goes on while it runs, and
                            // FillMode.Forward holds the final opacity.
                            fadeInChain.RunAsync(chainPath);
                        }
                        chainCanvas.Children.Add(chainPath);
                    }
                    else
                    {
                        var chainStroke = new SolidColorBrush(Color.FromArgb(135, 92, 102, 118), 1.0);

                        chainCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                        {
                            StartPoint = new Avalonia.Point(GalleryPanelSpacing, StackSidePad),
                            EndPoint = new Avalonia.Point(GalleryPanelSpacing, 42),
                            Stroke = chainStroke,
                            StrokeThickness = 1.35,
                            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double>(3.0, 3.0),
                            IsHitTestVisible = false
                        });
                        chainCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                        {
                            StartPoint = new Avalonia.Point(GalleryPanelSpacing, 71),
                            EndPoint = new Avalonia.Point(GalleryPanelSpacing, 101),
                            Stroke = chainStroke,
                            StrokeThickness = 1.35,
                            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double>(3.0, 3.0),
                            IsHitTestVisible = false
                        });
                        // Just after an unlink, the solid accent path is drawn over the dashed
                        // lines and faded out. The break reads as a transition rather than an
                        // instant swap.
                        if (justUnlinkedTop)
                        {
                            var fadeOutBreak = new Avalonia.Animation.Animation
                            {
                                Duration = TimeSpan.FromMilliseconds(340),
                                Easing = new CubicEaseInOut(),
                                FillMode = FillMode.Forward,
                                Children =
                                {
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1.0) } },
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) } }
                                }
                            };
                            var breakPath = new Avalonia.Controls.Shapes.Path
                            {
                                Stroke = new SolidColorBrush(linkActiveAccentColor, 1.0),
                                StrokeThickness = 1.9,
                                StrokeLineCap = PenLineCap.Round,
                                StrokeJoin = PenLineJoin.Round,
                                Data = Avalonia.Media.Geometry.Parse("M 34,4 L 24,4 Q 16,4 16,12 L 16,42 M 16,71 L 16,101 Q 16,109 24,109 L 34,109"),
                                IsHitTestVisible = false
                            };
                            chainCanvas.Children.Add(breakPath);
                            fadeOutBreak.RunAsync(breakPath);
                        }
                    }

                    var linkToggleButton = new Button
                    {
                        Width = 28,
                        Height = 28,
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(2, 0, 0, 0),
                        Content = itemConnected ? CreaIconaAdattiva("Link Icon", 15, 19, linkActiveAccentColor, false, "⛓") : CreaIconaAdattiva("unlink icon", 15, 15, colorControlNeutral, false, "✂")
                    };
                    linkToggleButton.Classes.Add(itemConnected ? "link-active-btn" : "fluent-glass");
                    ToolTip.SetTip(linkToggleButton, itemConnected ? "Scollega dal documento precedente" : "Unisci al documento precedente");
                    linkToggleButton.Click += handlers.OnLinkClick;
                    linkToggleButton.PointerEntered += handlers.OnLinkButtonPointerEntered;
                    chainCanvas.Children.Add(linkToggleButton);

                    Grid.SetColumn(chainCanvas, 0);
                    rowGrid.Children.Add(chainCanvas);
                    chainCol = chainCanvas;
                }
                // Always one entry per row, null when there is no chain, so index i matches the
                // other per-row lists.
                _chainControls.Add(chainCol);

                // The card gets its own X/Y transform, separate from the row transform, so both
                // offsets can apply together.
                var cardVerticalMagnetTransform = new TranslateTransform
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
                // The base and hover shadow sets are built for every card. Only the base set is
                // applied here, unless a highlight replaces it.
                var shadowBase = new BoxShadows(
                    new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 4,
                        Blur = GroupInnerSpacing,
                        Spread = 0,
                        Color = Color.FromArgb(118, colorMid.R, colorMid.G, colorMid.B)
                    },
                    new[]
                    {
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 2,
                            Blur = 6,
                            Spread = 0,
                            Color = Color.FromArgb(32, 0, 0, 0)
                        }
                    });
                var shadowHover = new BoxShadows(
                    new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 7,
                        Blur = 20,
                        Spread = 1.2,
                        Color = Color.FromArgb(165, colorMid.R, colorMid.G, colorMid.B)
                    },
                    new[]
                    {
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 3,
                            Blur = 8,
                            Spread = 0,
                            Color = Color.FromArgb(42, 0, 0, 0)
                        }
                    });

                var cardSlideWrapper = new Border { ClipToBounds = false };
                // The shadow shell is not clipped, so the box shadow and the hover scale can draw
                // outside the card. The inner surface clips the content to the rounded corners.
                var cardShadowShell = new Border
                {
                    Height = 95,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = false,
                    BoxShadow = shadowBase,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = cardHoverScale
                };
                // The error highlight wins over the undo pulse. When both ids match, only the
                // error styling shows.
                bool isErrorHighlight = _errorHighlightedItemId.HasValue && item.Id == _errorHighlightedItemId.Value;
                bool isUndoPulseHighlight = !isErrorHighlight && _undoPulseItemId.HasValue && item.Id == _undoPulseItemId.Value;
                if (isErrorHighlight)
                {
                    cardShadowShell.BorderBrush = Brushes.White;
                    cardShadowShell.BorderThickness = new Thickness(1.6);
                    cardShadowShell.BoxShadow = new BoxShadows(
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 0,
                            Blur = 18,
                            Spread = 2.4,
                            Color = Color.FromArgb(220, 255, 56, 76)
                        },
                        new[]
                        {
                            new BoxShadow
                            {
                                OffsetX = 0,
                                OffsetY = 3,
                                Blur = GroupPadX,
                                Color = Color.FromArgb(160, 0, 0, 0)
                            }
                        });
                }
                else if (isUndoPulseHighlight)
                {
                    // "Ripristina" feedback: an accent-colored halo pulses around the item that came back.
                    var pulseAccent = OttieniColoreAccentoTema();
                    cardShadowShell.BoxShadow = new BoxShadows(
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 0,
                            Blur = 18,
                            Spread = 2,
                            Color = Color.FromArgb(205, pulseAccent.R, pulseAccent.G, pulseAccent.B)
                        },
                        new[]
                        {
                            new BoxShadow
                            {
                                OffsetX = 0,
                                OffsetY = 3,
                                Blur = 8,
                                Color = Color.FromArgb(65, 0, 0, 0)
                            }
                        });
                }
                var cardSurface = new Border
                {
                    Height = 95,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    BorderBrush = isErrorHighlight ? new SolidColorBrush(Color.FromRgb(255, 50, 70)) : isUndoPulseHighlight ? new SolidColorBrush(Colors.White) : Brushes.Transparent,
                    BorderThickness = isErrorHighlight ? new Thickness(2.4) : isUndoPulseHighlight ? new Thickness(2) : new Thickness(0),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(colorA, 0),
                            new GradientStop(colorB, 1)
                        }
                    }
                };

                var cardInnerRoot = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("94,*")
                };
                var fileIconControl = CreaIconaFileEsterna(item.Nome, 84, 100);

                var iconScale = new ScaleTransform(1, 1)
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Duration = TimeSpan.FromMilliseconds(130),
                            Easing = new CubicEaseOut()
                        },
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Duration = TimeSpan.FromMilliseconds(130),
                            Easing = new CubicEaseOut()
                        }
                    }
                };
                var iconHitBox = new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(6, GroupPadX, 0, -20),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    RenderTransformOrigin = new RelativePoint(0.5, 1.0, RelativeUnit.Relative),
                    RenderTransform = iconScale,
                    Child = fileIconControl
                };
                ToolTip.SetTip(iconHitBox, "Mostra la prima pagina di questo documento");
                iconHitBox.PointerEntered += handlers.OnIconPointerEntered;
                iconHitBox.PointerExited += handlers.OnIconPointerExited;
                // Press is marked handled, so the drag zone and card interactions do not start a
                // reorder from the icon. The preview opens on release.
                iconHitBox.PointerPressed += handlers.OnIconPointerPressed;
                iconHitBox.PointerReleased += handlers.OnIconPointerReleased;
                Grid.SetColumn(iconHitBox, 0);
                cardInnerRoot.Children.Add(iconHitBox);

                var textAndTopRow = new Grid
                {
                    Margin = new Thickness(4, 8, 8, 8),
                    RowDefinitions = new RowDefinitions("Auto,Auto,*")
                };
                var dragZone = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Margin = new Thickness(-4, -8, 42, 4)
                };
                Grid.SetRow(dragZone, 0);
                // It spans the name row and the subtitle row, so the whole upper text area can
                // start a drag.
                Grid.SetRowSpan(dragZone, 2);
                ToolTip.SetTip(dragZone, "Trascina per riordinare nella coda • Slide rapido a destra/sinistra per rimuovere");

                dragZone.PointerExited += handlers.OnDragZonePointerExited;
                dragZone.PointerPressed += handlers.OnDragZonePointerPressed;

                textAndTopRow.Children.Add(dragZone);

                var fileNameAndDeleteRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                var fileNameText = new TextBlock
                {
                    Text = item.Nome,
                    FontSize = GroupInnerSpacing,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    IsHitTestVisible = false
                };
                Grid.SetColumn(fileNameText, 0);
                fileNameAndDeleteRow.Children.Add(fileNameText);

                var deleteButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = CreaIconaAdattiva("cancella_card", 15, 15, deleteAccentColor, false, "✕")
                };
                deleteButton.Classes.Add("card-acrylic-danger");
                ToolTip.SetTip(deleteButton, "Rimuovi file dalla coda");
                deleteButton.PointerEntered += (sender, _) => ((Button)sender!).Opacity = 1.0;
                deleteButton.PointerEntered += handlers.OnRemoveButtonPointerEntered;
                deleteButton.Click += handlers.OnRemoveClick;
                Grid.SetColumn(deleteButton, 1);
                fileNameAndDeleteRow.Children.Add(deleteButton);
                Grid.SetRow(fileNameAndDeleteRow, 0);
                textAndTopRow.Children.Add(fileNameAndDeleteRow);

                var subtitleText = new TextBlock
                {
                    Text = $"Pag. ({item.PagineSelezionateCount}/{item.NumPagine})  •  {item.IntervalloPagine}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)),
                    Margin = new Thickness(0, -4, 0, 0),
                    IsHitTestVisible = false
                };
                Grid.SetRow(subtitleText, 1);
                textAndTopRow.Children.Add(subtitleText);

                var bottomActionRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Spacing = 6
                };

                var selectPageButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = CreaIconaAdattiva("seleziona_pagine", 17, 17, colorEnd, false, "📄")
                };
                selectPageButton.Classes.Add("card-acrylic");
                ToolTip.SetTip(selectPageButton, "Seleziona pagine da stampare");
                selectPageButton.Click += handlers.OnPageSelectorClick;
                bottomActionRow.Children.Add(selectPageButton);

                var copiesTextBox = new TextBox
                {
                    Text = $"{item.Copie}",
                    Foreground = htmlTextColorBrush,
                    CaretBrush = htmlTextColorBrush,
                    Width = 36,
                    Height = 32,
                    MaxLength = 3
                };
                copiesTextBox.Classes.Add("card-acrylic-copies");
                // Text boxes are keyed by item id and overwritten on each rebuild, so the map
                // holds only the current boxes.
                _copiesTextBoxes[item.Id] = copiesTextBox;
                // All text is selected on focus, so typing replaces the count instead of appending
                // to it.
                copiesTextBox.GotFocus += handlers.OnCopiesGotFocus;
                // Enter commits the value right away, and leaving the box commits it too.
                // Escape instead reverts the edit for this item.
                copiesTextBox.KeyDown += handlers.OnCopiesKeyDown;
                copiesTextBox.LostFocus += handlers.OnCopiesLostFocus;

                var copiesBoxHost = new Border
                {
                    Width = 36,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Background = switchHostBackgroundBrush,
                    BorderThickness = new Thickness(0),
                    BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 2, Blur = 6, Color = Color.FromArgb(38, 0, 0, 0) }),
                    Child = copiesTextBox
                };
                ToolTip.SetTip(copiesBoxHost, "Numero copie (digita direttamente, scorri con rotellina o usa +/-)");
                // Hovering the box records it for the wheel and opens the +/- drawer.
                copiesBoxHost.PointerEntered += handlers.OnCopiesPointerEntered;
                copiesBoxHost.PointerExited += handlers.OnCopiesPointerExited;
                bottomActionRow.Children.Add(copiesBoxHost);

                var colorSwitcher = CreaSwitcherColoreAnimato(i, item);
                // Colour switchers are keyed by item id like the copies boxes, and replaced on
                // each rebuild.
                _colorSwitches[item.Id] = colorSwitcher;
                bottomActionRow.Children.Add(colorSwitcher.RootBorder);

                bool blockSheetEnd = item.BloccaFineFoglio;
                var lockButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = blockSheetEnd
                        ? CreaIconaAdattiva("lucchetto_chiuso", GalleryPanelSpacing, GalleryPanelSpacing, colorEnd, false, "🔒")
                        : CreaIconaAdattiva("lucchetto_aperto", GalleryPanelSpacing, GalleryPanelSpacing, colorEnd, false, "🔓")
                };
                lockButton.Classes.Add("card-acrylic");
                ToolTip.SetTip(lockButton, blockSheetEnd
                    ? "Lucchetto chiuso: i fogli restano raggruppati e le copie ripetono la stampa"
                    : "Lucchetto aperto: flusso continuo delle pagine sui fogli");
                lockButton.Click += handlers.OnLockClick;
                lockButton.PointerEntered += handlers.OnLockButtonPointerEntered;
                bottomActionRow.Children.Add(lockButton);

                var topRowBottomPadding = new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(-4, 0, -8, -8),
                    Padding = new Thickness(4, 2, 8, 8),
                    Child = bottomActionRow
                };
                Grid.SetRow(topRowBottomPadding, 2);
                textAndTopRow.Children.Add(topRowBottomPadding);

                Grid.SetColumn(textAndTopRow, 1);
                cardInnerRoot.Children.Add(textAndTopRow);

                // The extra clipped overlay grid is built only when a glow line is needed. That
                // covers current links and links dropped since the last build, so the fade-out
                // still has a host.
                if (hasTop | hasBottom | justUnlinkedTop | justUnlinkedBottom)
                {
                    var innerOverlayCanvas = new Grid { ClipToBounds = true };
                    // The ZIndex keeps the card content under the glow lines, which use ZIndex 2.
                    cardInnerRoot.ZIndex = 1;
                    innerOverlayCanvas.Children.Add(cardInnerRoot);

                    IBrush? glowTopBrush = this.TryFindResource("Win11CardLinkGlowTopBrush", ActualThemeVariant, out var glowTopResource)
                        ? glowTopResource as IBrush
                        : null;
                    IBrush? glowBottomBrush = this.TryFindResource("Win11CardLinkGlowBottomBrush", ActualThemeVariant, out var glowBottomResource)
                        ? glowBottomResource as IBrush
                        : null;

                    // A glow line is added only when the theme resource resolves to a brush. If
                    // the resource is missing, the card shows no glow and nothing else changes.
                    if ((hasTop || justUnlinkedTop) && glowTopBrush != null)
                    {
                        var topGlowLine = new Border { Background = glowTopBrush, IsHitTestVisible = false, ZIndex = 2 };
                        // The top glow scales from the top edge and the bottom glow from the
                        // bottom edge, so each grows from the side where the link is.
                        topGlowLine.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
                        innerOverlayCanvas.Children.Add(topGlowLine);
                        if (justLinkedTop)
                        {
                            AnimaGlowLink(topGlowLine, true);
                        }
                        else if (justUnlinkedTop)
                        {
                            AnimaGlowLink(topGlowLine, false);
                        }
                    }
                    if ((hasBottom || justUnlinkedBottom) && glowBottomBrush != null)
                    {
                        var bottomGlowLine = new Border { Background = glowBottomBrush, IsHitTestVisible = false, ZIndex = 2 };
                        bottomGlowLine.RenderTransformOrigin = new RelativePoint(0, 1, RelativeUnit.Relative);
                        innerOverlayCanvas.Children.Add(bottomGlowLine);
                        if (justLinkedBottom)
                        {
                            AnimaGlowLink(bottomGlowLine, true);
                        }
                        else if (justUnlinkedBottom)
                        {
                            AnimaGlowLink(bottomGlowLine, false);
                        }
                    }
                    cardSurface.Child = innerOverlayCanvas;
                }
                else
                {
                    cardSurface.Child = cardInnerRoot;
                }

                // The sheen bar starts at x -160, to the left of the card and clipped away, so it
                // is hidden until something moves SheenTx.
                var cardSheenTransform = new TranslateTransform(-160, 0);
                var cardSheenSkew = new TransformGroup
                {
                    Children =
                    {
                        new SkewTransform(-22, 0),
                        cardSheenTransform
                    }
                };
                // Skewed sweep bar of the card sheen.
                var cardSheenBar = new Border
                {
                    Width = 118,
                    Height = 135,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -20, 0, -20),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0.0, 0.35, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1.0, 0.65, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                            new GradientStop(Color.FromArgb(72, 255, 255, 255), 0.32),
                            new GradientStop(Color.FromArgb(210, 255, 255, 255), 0.5),
                            new GradientStop(Color.FromArgb(72, 255, 255, 255), 0.68),
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                        }
                    },
                    IsHitTestVisible = false,
                    RenderTransform = cardSheenSkew
                };

                // Soft diagonal glow behind the sweep bar, clipped to the card like the bar.
                var cardSheenAmbient = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    IsHitTestVisible = false,
                    Opacity = 0.0
                };
                cardSheenAmbient.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(62, 255, 255, 255), 0.0),
                        new GradientStop(Color.FromArgb(14, 255, 255, 255), 0.52),
                        new GradientStop(Color.FromArgb(44, 255, 255, 255), 1.0)
                    }
                };
                var cardSheenHost = new Grid
                {
                    ClipToBounds = true,
                    IsHitTestVisible = false
                };
                cardSheenHost.Children.Add(cardSheenAmbient);
                cardSheenHost.Children.Add(cardSheenBar);

                var cardSheenOverlay = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Opacity = 0.0,
                    IsHitTestVisible = false,
                    ZIndex = 10,
                    Child = cardSheenHost
                };

                // The shimmer record is inactive with zeroed boost times. The overlay and the
                // ambient glow both start at opacity 0, so the card shows no sheen until it is
                // activated.
                _rowCardShimmers.Add(new CardShimmerVisual
                {
                    ItemId = item.Id,
                    RootHost = cardSheenOverlay,
                    SheenBar = cardSheenBar,
                    AmbientGlow = cardSheenAmbient,
                    SheenTx = cardSheenTransform,
                    IsActive = false,
                    BoostStartMs = 0,
                    BoostUntilMs = 0
                });

                var sheenClipHost = new Grid
                {
                    ClipToBounds = true
                };
                // The card content is moved out of cardSurface into sheenClipHost, so the sheen
                // overlay and the error badge stack above it in the same clipped grid.
                // cardSurface.Child is cleared first because a control can have only one visual
                // parent.
                var underlyingCardContentControl = cardSurface.Child;
                cardSurface.Child = null;
                if (underlyingCardContentControl != null)
                    sheenClipHost.Children.Add(underlyingCardContentControl);
                sheenClipHost.Children.Add(cardSheenOverlay);
                if (isErrorHighlight)
                {
                    sheenClipHost.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 1.5),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(8, 6, 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(236, 224, 36, 56)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(180, 255, 190, 196)),
                        BorderThickness = new Thickness(1),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = "⚠ Errore file",
                            FontSize = 9.5,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White
                        }
                    });
                }
                // Set last, after the content was detached and reparented into sheenClipHost.
                cardSurface.Child = sheenClipHost;
                // The link state is saved per item id only after the card is built, so the next
                // rebuild compares against this pass. This is how justLinked and justUnlinked fire
                // once per change rather than on every rebuild.
                _prevCardLinkStates[item.Id] = (hasTop, hasBottom);

                _rowCardSurfaces.Add(cardSurface);

                cardShadowShell.Child = cardSurface;
                var cardVerticalMagnetHost = new Border
                {
                    ClipToBounds = false,
                    RenderTransform = cardVerticalMagnetTransform,
                    Child = cardShadowShell
                };
                cardSlideWrapper.Child = cardVerticalMagnetHost;

                handlers.iconScale = iconScale;
                handlers.iconHitBox = iconHitBox;
                handlers.cardHoverScale = cardHoverScale;
                handlers.cardMagnetTx = cardVerticalMagnetTransform;
                handlers.cardShadowShell = cardShadowShell;
                // The shadow the card returns to after hover: the error or undo-pulse halo when set.
                handlers.shadowBase = cardShadowShell.BoxShadow;
                handlers.shadowHover = shadowHover;
                handlers.rowGrid = rowGrid;
                handlers.dragZone = dragZone;
                handlers.cardSurface = cardSurface;
                handlers.copieTextBox = copiesTextBox;
                handlers.copieHost = copiesBoxHost;
                handlers.cardSlideWrapper = cardSlideWrapper;
                // Hover scales the card, lifts its shadow and pulls it a little toward the pointer.
                cardShadowShell.PointerEntered += handlers.OnCardPointerEntered;
                cardShadowShell.PointerMoved += handlers.OnCardPointerMoved;
                cardShadowShell.PointerExited += handlers.OnCardPointerExited;

                // Entry animation - slide in from the left
                if (!_cardGiaAnimate.Contains(item.Id))
                {
                    _cardGiaAnimate.Add(item.Id);
                    // The start offset is applied before the animation runs, so the first frame
                    // does not show the card at its final place.
                    cardSlideWrapper.RenderTransform = new TranslateTransform(-380, 0);
                    var fromLeftTimeline = new Avalonia.Animation.Animation
                    {
                        Duration = TimeSpan.FromMilliseconds(420),
                        Easing = new QuarticEaseOut(),
                        FillMode = FillMode.Forward,
                        Children =
                        {
                            new KeyFrame
                            {
                                Cue = new Avalonia.Animation.Cue(0.0),
                                Setters = { new Setter(TranslateTransform.XProperty, -380.0) }
                            },
                            new KeyFrame
                            {
                                Cue = new Avalonia.Animation.Cue(1.0),
                                Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                            }
                        }
                    };
                    fromLeftTimeline.RunAsync(cardSlideWrapper);
                }

                Grid.SetColumn(cardSlideWrapper, 1);
                rowGrid.Children.Add(cardSlideWrapper);
                QueueCardsPanel.Children.Add(rowGrid);
            }

            // Link states of items no longer in the queue are dropped, so the map does not grow
            // with removed items. If an id comes back later, it is treated as never seen.
            var activeCardIntegerIds = scope.activeCardIds;
            // The keys are copied with ToList before removing, because removing from a dictionary
            // while enumerating its keys would throw.
            foreach (var missingCardId in _prevCardLinkStates.Keys.Where(id => !activeCardIntegerIds.Contains(id)).ToList())
                _prevCardLinkStates.Remove(missingCardId);
        }

        /// <summary>
        /// Set while a frame for the card sheen is requested, so a second call does not start a
        /// second frame chain.
        /// </summary>
        private bool _shimmerFrameRichiesto;

        /// <summary>
        /// Grows a link glow line out of the edge its RenderTransformOrigin names (comparsa) or
        /// shrinks it back into it, fading with the scale.
        /// </summary>
        private void AnimaGlowLink(Border glow, bool comparsa)
        {
            double da = comparsa ? 0.0 : 1.0;
            double a = comparsa ? 1.0 : 0.0;
            glow.Opacity = da;
            glow.RenderTransform = new ScaleTransform(1.0, da);
            var glowAnim = new Avalonia.Animation.Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                Easing = comparsa ? new CubicEaseOut() : new CubicEaseIn(),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(ScaleTransform.ScaleYProperty, da), new Setter(Avalonia.Visual.OpacityProperty, da) } },
                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(ScaleTransform.ScaleYProperty, a), new Setter(Avalonia.Visual.OpacityProperty, a) } }
                }
            };
            glowAnim.RunAsync(glow);
        }

        /// <summary>
        /// A face shows document docIdx when one of its cells holds it; faces without cell lists
        /// name their documents in FileSinistra and FileDestra.
        /// </summary>
        private static bool FacciataContieneFile(InfoFacciataDto info, int docIdx)
        {
            if (info.FileCelle is { Count: > 0 })
                return info.FileCelle.Contains(docIdx);
            return info.FileSinistra == docIdx || info.FileDestra == docIdx;
        }

        /// <summary>
        /// Marks with the soft card glow the documents on the current face; with scorri the queue
        /// scrolls to the first of them, and with anima that card also flashes.
        /// </summary>
        private void AggiornaEvidenziazioneCardDaFacciata(bool scorri, bool anima)
        {
            InfoFacciataDto? info = _paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count
                ? _infoFacciate[_paginaCorrenteIdx]
                : null;
            int primaCard = -1;
            for (int i = 0; i < _rowCardShimmers.Count; i++)
            {
                bool attiva = info != null && FacciataContieneFile(info, i);
                _rowCardShimmers[i].IsActive = attiva;
                if (attiva && primaCard < 0)
                    primaCard = i;
            }
            AggiornaShimmerCard();
            if (scorri && primaCard >= 0)
            {
                if (anima)
                    ScorriEEvidenziaCardInCoda(primaCard);
                else
                    CentraCardNellaCoda(primaCard);
            }
        }

        /// <summary>
        /// Scrolls the queue smoothly so card idx sits in the middle of the viewport, as far as
        /// the scroll range allows.
        /// </summary>
        private void CentraCardNellaCoda(int idx)
        {
            if (idx < 0 || idx >= _rowGrids.Count)
                return;
            double maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
            if (maxOffset <= 1d)
                return;
            // The row's top in viewport coordinates; before layout the 105 px row pitch stands in.
            double rowTop = _rowGrids[idx].TranslatePoint(new Point(0, 0), QueueScrollViewer)?.Y
                ?? idx * 105.0 - QueueScrollViewer.Offset.Y;
            double target = Math.Clamp(QueueScrollViewer.Offset.Y + rowTop + 47.5 - QueueScrollViewer.Viewport.Height * 0.5, 0, maxOffset);
            double delta = Math.Abs(target - QueueScrollViewer.Offset.Y);
            AvviaScrollCodaMorbido(target, Math.Clamp(340d + (delta * 0.35d), 360d, 680d));
        }

        /// <summary>
        /// Brings card idx into view and sweeps its sheen across it once.
        /// </summary>
        private void ScorriEEvidenziaCardInCoda(int idx)
        {
            CentraCardNellaCoda(idx);
            if (idx < 0 || idx >= _rowCardShimmers.Count)
                return;
            var shimmer = _rowCardShimmers[idx];
            shimmer.BoostStartMs = _shimmerClock.Elapsed.TotalMilliseconds;
            shimmer.BoostUntilMs = shimmer.BoostStartMs + 900;
            AggiornaShimmerCard();
        }

        /// <summary>
        /// Draws every card's sheen: active cards keep the ambient glow, a card inside its boost
        /// window has the bar sweep across it. Frames are requested only while a sweep runs.
        /// </summary>
        private void AggiornaShimmerCard()
        {
            double now = _shimmerClock.Elapsed.TotalMilliseconds;
            bool sweepInCorso = false;
            foreach (var shimmer in _rowCardShimmers)
            {
                bool boost = now < shimmer.BoostUntilMs;
                double p = boost ? Math.Clamp((now - shimmer.BoostStartMs) / (shimmer.BoostUntilMs - shimmer.BoostStartMs), 0, 1) : 0;
                sweepInCorso |= boost;
                shimmer.RootHost.Opacity = shimmer.IsActive || boost ? 1.0 : 0.0;
                shimmer.AmbientGlow.Opacity = boost ? 1.0 - 0.4 * p : shimmer.IsActive ? 0.6 : 0.0;
                // The bar parks at -160, left of the card, and crosses to past its right edge.
                shimmer.SheenTx.X = boost ? -160 + p * (shimmer.RootHost.Bounds.Width + 200) : -160;
            }
            if (sweepInCorso && !_shimmerFrameRichiesto && !_windowClosing && TopLevel.GetTopLevel(this) is { } topLevel)
            {
                _shimmerFrameRichiesto = true;
                topLevel.RequestAnimationFrame(_ =>
                {
                    _shimmerFrameRichiesto = false;
                    AggiornaShimmerCard();
                });
            }
        }
    }
}
