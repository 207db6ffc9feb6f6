using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using WelnoZa.UI.ViewModels;
using WelnoZa.UI.Interop;
using AvaRect = Avalonia.Rect;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Animates a locked-to-sheet document's pages into one group, then refreshes the queue from
    /// the core; when the animation cannot run it falls back to a plain SincronizzaCodaAsync.
    /// </summary>
    private async Task ApplicaCambioConAnimazioneLucchettoAsync(int docIdx, bool mantieniDrawerCopie)
    {
        // Re-entry guard: a second call while the flag is set returns at once and does not even
        // sync, so the running call's final refresh is the only one.
        if (_animazioneLucchettoInCorso)
            return;
        if (docIdx < 0 || docIdx >= _coda.Count)
            return;
        var targetDoc = _coda[docIdx];
        // Only a document locked to sheet end with more than one copy gets the animation; every
        // other change goes straight to the sync.
        bool animabile = targetDoc.BloccaFineFoglio && targetDoc.Copie > 1;
        if (!animabile)
        {
            await SincronizzaCodaAsync(mantieniDrawerCopie);
            return;
        }

        var groupedPies = _galleryDirectItems
            .Select((item, orderIdx) => (Item: item, OrderIdx: orderIdx))
            .Where(t => t.Item.DocIndices.Contains(docIdx))
            .ToList();
        // The group needs double-sided printing and at least two ungrouped pages for this
        // document; groupedPies[0] and [1] are indexed below, so a count under 2 must return here.
        if (!_fronteRetro || groupedPies.Count == 0 || groupedPies[0].Item.IsGrouped || groupedPies.Count < 2)
        {
            await SincronizzaCodaAsync(mantieniDrawerCopie);
            return;
        }

        // Set before any await so that the finally block always clears it, even if a step below
        // throws.
        _animazioneLucchettoInCorso = true;
        foreach (var entry in _galleryEntries.Values)
        {
            entry.IsHovered = false;
            entry.MagnetTx.X = 0;
            entry.MagnetTx.Y = 0;
        }

        // Storing the current signature before the rebuild keeps a later refresh from rebuilding
        // the queue cards again in the middle of the animation.
        _lastQueueCardStructureSignature = CalcolaFirmaStrutturaCard(_coda);
        RicostruisciCardCoda();
        AggiornaIconeToolbarDinamiche();

        try
        {
            // The core sync runs on a worker thread from a copy of the queue and the current pages
            // per sheet, so later edits to _coda do not race with it; _coreLock serializes core
            // access.
            var snapshot = _coda.ToList();
            int ppf = _paginePerFoglio;
            var statoTask = Task.Run(async () =>
            {
                await _coreLock.WaitAsync();
                try { return _core.SyncQueue(snapshot, ppf); }
                finally { _coreLock.Release(); }
            });

            double w = CalcolaThumbW();
            double pitch = w + 24;
            // Final group width: left padding of 20, two page slots, two inner gaps and the badge
            // column. With w = 100 the pitch is 124 and targetW = 268 + 2 * GroupInnerSpacing +
            // BadgeColWidth.
            double targetW = 20 + pitch + GroupInnerSpacing + pitch + GroupInnerSpacing + BadgeColWidth;

            var firstPieNullable = groupedPies[0].Item.Control.TranslatePoint(new Point(0, 0), GalleryScrollHostGrid);
            var secondPieNullable = groupedPies[1].Item.Control.TranslatePoint(new Point(0, 0), GalleryScrollHostGrid);
            var lastOrderIdx = groupedPies[^1].OrderIdx;
            var lastPieNullable = groupedPies[^1].Item.Control.TranslatePoint(new Point(0, 0), GalleryScrollHostGrid);
            // If any page is not in the visual tree under the host grid there is nothing to
            // animate, but the core result is still applied so the state stays current.
            if (firstPieNullable is null || secondPieNullable is null || lastPieNullable is null)
            {
                AggiornaStatoDaCore(await statoTask, mantieniDrawerCopie);
                return;
            }
            var firstPie = firstPieNullable.Value;
            var secondPie = secondPieNullable.Value;
            var lastPie = lastPieNullable.Value;

            // Blocco fisso orizzontale: la prima pagina del gruppo resta nell'identica
            // posizione X per tutta l'animazione (no spostamenti a destra).
            double targetX = firstPie.X;

            // Larghezza iniziale del gruppo: abbastanza da contenere tutte le pagine
            // ancora da raggruppare (quelle dopo il target).
            double lastPieRightEdge = lastPie.X + ((Visual)groupedPies[^1].Item.Control).Bounds.Width;
            // Wide enough for every page still to be gathered, yet never under 65% of the final
            // width, so the backdrop does not start too narrow when the pages are close together.
            double neededW = Math.Max(targetW * 0.65, lastPieRightEdge - targetX);

            // Scroll orizzontale dinamico: la galleria scrolla in modo morbido per tenere
            // il gruppo centrato nella viewport durante l'animazione.
            double viewportW = GalleryScrollViewer.Viewport.Width;
            double totalW = GalleryScrollViewer.Extent.Width;
            // Only scrolls when the content is wider than the viewport. The extent is reduced by
            // the width the group will give up, so the clamp uses the scroll limit after the
            // collapse.
            if (viewportW > 1 && totalW > viewportW + 1)
            {
                double neededEnd = Math.Max(0, neededW - targetW);
                double newTotalW = Math.Max(viewportW, totalW - neededEnd);
                double maxScrollX = Math.Max(0, newTotalW - viewportW);
                double desiredCenterX = targetX + targetW * 0.5;
                double finalScrollX = Math.Clamp(desiredCenterX - viewportW * 0.5, 0, maxScrollX);
                AvviaScrollGalleriaMorbido(finalScrollX, 1380);
            }

            // Centro X di destinazione di ciascuna pagina del gruppo.
            double firstCenterX = targetX + GroupPadX + pitch * 0.5;
            // Second page centre: the group's left edge, its padding, one full slot, the inner gap
            // and half a slot.
            double secondCenterX = targetX + GroupPadX + pitch + GroupInnerSpacing + pitch * 0.5;

            // Centro X attuale delle due pagine del foglio e spostamento orizzontale necessario.
            double firstPieCenterX = firstPie.X + ((Visual)groupedPies[0].Item.Control).Bounds.Width * 0.5;
            double secondPieCenterX = secondPie.X + ((Visual)groupedPies[1].Item.Control).Bounds.Width * 0.5;
            double deltaCenterX = firstCenterX - firstPieCenterX;
            double deltaSecondX = secondCenterX - secondPieCenterX;

            // At least 104 tall, so the badge and backdrop keep a usable height for short
            // thumbnails.
            double badgeH = Math.Max(104, ((Visual)groupedPies[0].Item.Control).Bounds.Height);
            double badgeDelta = badgeH + StackSidePad;

            double cardTopY = firstPie.Y - 6; // stessa altezza dello sfondo viola: top allineato alle frecce prev/next

            var docSnapshot = _coda[docIdx];
            int pagineVirtuali = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
            // Sheet number for the badge: selected pages divided by the pages on one sheet,
            // doubled for double-sided printing, rounded up, and never below 1. For example, 5
            // pages at 2 per side double-sided give ceil(5/4) = 2.
            int foglioNum = Math.Max(1, (int)Math.Ceiling((double)Math.Max(1, docSnapshot.PagineSelezionateCount) / pagineVirtuali));
            int copieNum = docSnapshot.Copie;

            const double pitchY = 6;
            const double pitchX = 11;

            // Four fake copy sheets per page: two offset 11 to either side at 72% opacity and two
            // offset 6 at 90%.
            var magnaStackData = new[]
            {
                (Dx: -pitchX, Dy: StackSidePad, Op: 0.72),
                (Dx: -pitchY, Dy: pitchY, Op: 0.9),
                (Dx: pitchX, Dy: StackSidePad, Op: 0.72),
                (Dx: pitchY, Dy: pitchY, Op: 0.9)
            };

            var orderedTargetCenters = new[]
            {
                firstCenterX,
                secondCenterX
            };
            var currentPieCenters = new[]
            {
                firstPieCenterX,
                secondPieCenterX
            };
            var stackDx = new[] { -11d, 11d, -6d, 6d };

            // Leftovers from an earlier run are removed so that old overlays do not stack on top
            // of the new ones.
            GalleryAnimBackdropCanvas.Children.Clear();
            GalleryAnimOverlayCanvas.Children.Clear();

            var durazioneMagnet = TimeSpan.FromMilliseconds(1500);
            var easeAnim = new CubicEaseInOut();
            var tasks = new List<Task>();

            // ── Backdrop viola animato: parte dalla prima posizione del gruppo e si adatta alla larghezza finale ──
            {
              double groupLeftX = firstPie.X;
              var backdropDiv = new Border
              {
                  Width = neededW,
                  Height = badgeDelta,
                  CornerRadius = new CornerRadius(9),
                  Background = new SolidColorBrush(Color.FromArgb(28, 0, 103, 192)),
                  BorderBrush = new SolidColorBrush(Color.FromArgb(130, 0, 103, 192)),
                  BorderThickness = new Thickness(GroupBorderStroke),
                  Opacity = 0
              };
              Canvas.SetLeft(backdropDiv, groupLeftX);
              Canvas.SetTop(backdropDiv, cardTopY);
              GalleryAnimBackdropCanvas.Children.Add(backdropDiv);

              tasks.Add(new Animation
              {
                  Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                  Children =
                  {
                      new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(WidthProperty, neededW), new Setter(Visual.OpacityProperty, 0.0) } },
                      new KeyFrame { Cue = new Cue(0.35), Setters = { new Setter(Visual.OpacityProperty, 0.92) } },
                      new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(WidthProperty, targetW), new Setter(Visual.OpacityProperty, 1.0) } }
                  }
              }.RunAsync(backdropDiv));
            }
            // Puts the two moving pages above the stacks and the fading pages, whose z-index is at
            // most 14.
            groupedPies[0].Item.Control.ZIndex = 24;
            groupedPies[1].Item.Control.ZIndex = 24;
            // A fresh TranslateTransform is needed because the X animations target
            // TranslateTransform.XProperty.
            groupedPies[0].Item.Control.RenderTransform = new TranslateTransform(0, 0);
            groupedPies[1].Item.Control.RenderTransform = new TranslateTransform(0, 0);

            // ── Move first pie (translation X only) ──
            tasks.Add(new Animation
            {
                Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0.0) } },
                             new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, deltaCenterX) } } }
            }.RunAsync(groupedPies[0].Item.Control));

            // ── Move second pie (translation X only) ──
            tasks.Add(new Animation
            {
                Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0.0) } },
                             new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, deltaSecondX) } } }
            }.RunAsync(groupedPies[1].Item.Control));

            // ── Build 4 stack copies at each pie position, animate strictly X ──
            var anchorTop = firstPie.Y + (((Visual)groupedPies[0].Item.Control).Bounds.Height - GalleryThumbH);

            foreach (var pc in currentPieCenters)
            {
                // Picks which page's shift this stack follows by comparing its centre with the
                // first page's centre.
                var tx = Math.Abs(pc - firstPieCenterX) < 0.1 ? deltaCenterX : deltaSecondX;
                foreach (var s in magnaStackData)
                {
                    var stackH = Math.Max(40, GalleryThumbH - s.Dy);
                    var si = new Border
                    {
                        Width = w, Height = stackH, CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush(Color.FromRgb(248, 250, 253)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(75, 0, 103, 192)),
                        BorderThickness = new Thickness(1),
                        BoxShadow = new BoxShadows(new() { OffsetY = 1.5, Blur = 4, Color = Color.FromArgb(26, 0, 0, 0) }),
                        Opacity = 0, RenderTransform = new TranslateTransform(0, 0)
                    };
                    // Taller stack offsets make the sheet shorter (by Dy) and push it down by half
                    // of Dy, so its centre stays on the page's centre line.
                    Canvas.SetLeft(si, pc - w * 0.5); Canvas.SetTop(si, anchorTop + s.Dy * 0.5);
                    GalleryAnimBackdropCanvas.Children.Add(si);
                    tasks.Add(new Animation
                    {
                        Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                        Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0.0), new Setter(Visual.OpacityProperty, 0.0) } },
                                     new KeyFrame { Cue = new Cue(0.45), Setters = { new Setter(Visual.OpacityProperty, s.Op * 0.65) } },
                                     new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, tx + s.Dx), new Setter(Visual.OpacityProperty, s.Op) } } }
                    }.RunAsync(si));
                }
            }

            // ── Old stacked pages: slide from original grid position and fade out ──
            for (int oi = 2; oi < groupedPies.Count; oi++)
            {
                var oldPc = groupedPies[oi].Item.Control;
                // Extra pages take turns between the two target centres, even indexes to the first
                // and odd ones to the second, then spread across the stack offsets.
                var targetCenter = orderedTargetCenters[oi % orderedTargetCenters.Length];
                var opNlNullable = oldPc.TranslatePoint(new Point(0, 0), GalleryScrollHostGrid);
                if (opNlNullable is null) continue;
                var opNl = opNlNullable.Value;
                var oldCenter = opNl.X + ((Visual)oldPc).Bounds.Width * 0.5;
                var dx = targetCenter + stackDx[(oi - 2) % stackDx.Length] - oldCenter;
                if (groupedPies[oi].Item.FaceIndices.Count > 0)
                {
                    var id = groupedPies[oi].Item.FaceIndices[0];
                    if (_galleryEntries.TryGetValue(id, out var oldEntry))
                        oldEntry.LabelPill.Opacity = 0;
                }
                ((Visual)oldPc).ZIndex = Math.Max(2, 16 - oi);
                oldPc.RenderTransform = new TranslateTransform(0, 0);
                tasks.Add(new Animation
                {
                    Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                    Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0.0), new Setter(Visual.OpacityProperty, 1.0) } },
                                 new KeyFrame { Cue = new Cue(0.75), Setters = { new Setter(Visual.OpacityProperty, 0.55) } },
                                 new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, dx), new Setter(Visual.OpacityProperty, 0.0) } } }
                }.RunAsync(oldPc));
            }

            double badgeX = firstPie.X + GroupPadX + pitch + GroupInnerSpacing + pitch + GroupInnerSpacing;
            // The badge uses a spring easing, so its scale can overshoot before it settles at 1.
            var gb = CreaBadgeColonnaGruppo(copieNum, true, foglioNum);
            var gbPresenter = new Border
            {
                Width = BadgeColWidth, Height = badgeH,
                Opacity = 0, RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = new ScaleTransform { ScaleX = 0.72, ScaleY = 0.72 },
                Child = gb
            };
            Canvas.SetLeft(gbPresenter, badgeX); Canvas.SetTop(gbPresenter, firstPie.Y);
            GalleryAnimOverlayCanvas.Children.Add(gbPresenter);
            tasks.Add(new Animation
            {
                Duration = durazioneMagnet, Easing = new InterpolatingSpringEasing(5, 3, 5.05), FillMode = FillMode.Forward,
                Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, 0.0), new Setter(ScaleTransform.ScaleXProperty, 0.72), new Setter(ScaleTransform.ScaleYProperty, 0.72) } },
                             new KeyFrame { Cue = new Cue(0.35), Setters = { new Setter(Visual.OpacityProperty, 0.0) } },
                             new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 1.0), new Setter(ScaleTransform.ScaleXProperty, 1.0), new Setter(ScaleTransform.ScaleYProperty, 1.0) } } }
            }.RunAsync(gbPresenter));

            // ── Shift cards AFTER the group pair to fill gap ──
            if (lastOrderIdx + 1 < _galleryDirectItems.Count)
            {
                var nextItemNullable = _galleryDirectItems[lastOrderIdx + 1].Control.TranslatePoint(new Point(0, 0), GalleryScrollHostGrid);
                if (nextItemNullable is not null)
                {
                    var nextItem = nextItemNullable.Value;
                    // Cards after the group slide left so they start one panel spacing after the
                    // final group width.
                    double deltaNext = firstPie.X + targetW + GalleryPanelSpacing - nextItem.X;
                    if (Math.Abs(deltaNext) > 0.5)
                    {
                        for (int j = lastOrderIdx + 1; j < _galleryDirectItems.Count; j++)
                        {
                            var ctrl = _galleryDirectItems[j].Control;
                            ctrl.RenderTransform = new TranslateTransform(0, 0);
                            tasks.Add(new Animation
                            {
                                Duration = durazioneMagnet, Easing = easeAnim, FillMode = FillMode.Forward,
                                Children = { new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(TranslateTransform.XProperty, 0.0) } },
                                             new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(TranslateTransform.XProperty, deltaNext) } } }
                            }.RunAsync(ctrl));
                        }
                    }
                }
            }

            // Each animation ends on its last frame (FillMode.Forward), so the view holds still
            // until the rebuild below.
            await Task.WhenAll(tasks);

            var stato = await statoTask;
            GalleryAnimBackdropCanvas.Children.Clear();
            GalleryAnimOverlayCanvas.Children.Clear();
            // Keeps this document's sheet selected after the rebuild. When no page matches, the
            // selection stays where it was.
            int facciataIdx = stato.InfoFacciate.FindIndex(inf => FacciataContieneFile(inf, docIdx));
            if (facciataIdx >= 0)
                _paginaCorrenteIdx = facciataIdx;
            // Clearing the signature forces a full gallery rebuild, which drops the transforms and
            // z-indexes set during the animation.
            _lastGallerySignature = string.Empty;
            AggiornaStatoDaCore(stato, mantieniDrawerCopie);
            CentraMiniaturaSelezionata(_paginaCorrenteIdx, 360);
        }
        finally
        {
            // The overlay canvases are also cleared on the early return and when an error is
            // thrown, and the guard flag is released in every case.
            GalleryAnimBackdropCanvas.Children.Clear();
            GalleryAnimOverlayCanvas.Children.Clear();
            _animazioneLucchettoInCorso = false;
        }
    }

    /// <summary>
    /// The lock-to-sheet gallery animation is running; queue and gallery input waits for it.
    /// </summary>
    private bool _animazioneLucchettoInCorso;
}
