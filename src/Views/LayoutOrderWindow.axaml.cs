/*
 * Hosts a modal editor that lets the user choose which page of the file goes into each position of
 * the printed sheet, and also the back side when printing is double-sided. The constructor copies
 * the print settings and a starting order into a draft list. The list is indexed by slot: front
 * slots come first, back slots follow, and each value is a zero-based page number. Each change to
 * the draft or to the flip direction ends in RicostruisciFogliModaleDisposizione, which throws
 * away every sheet control and rebuilds it from the current state. The user edits the draft by
 * typing numbers, by clicking slots in order while click mode is on, or by choosing a preset.
 * Confirmed and the Result properties expose the outcome once the window closes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace WelnoZa.UI.Views;

/// <summary>
/// Finestra di configurazione manuale della disposizione pagine sul foglio.
/// Permette di riassegnare il posizionamento delle pagine del file nelle posizioni del foglio,
/// mostrando per ogni posizione quale pagina si trova sul lato opposto.
/// </summary>
public partial class LayoutOrderWindow : AcrylicModalWindow
{
    /// <summary>
    /// Supplies theme colours, icons, text brushes and its own bounds for sizing. Only the full
    /// constructor assigns it.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// Impostazioni riprese dal motore di stampa al momento di aprire la finestra: quante pagine
    /// stanno su un foglio, se la stampa sia fronte e retro e di quale formato sia il foglio.
    /// Restano fisse mentre l'utente modifica la disposizione.
    /// </summary>
    private readonly int _paginePerFoglio = 2;
    private readonly bool _fronteRetro = true;
    private readonly string _formatoCarta = "A4";
    /// <summary>
    /// In booklet mode the flip direction is forced to horizontal, and the flip edges and badge do
    /// not react to clicks.
    /// </summary>
    private readonly bool _modalitaOpuscolo;

    /// <summary>
    /// Bozza della mappatura sequenziale posizione → numero pagina. E' la cosa che resta quando
    /// l'utente preme "Applica".
    /// </summary>
    private List<int> _draftOrdineSlot = new();
    /// <summary>
    /// Stato temporaneo del ribaltamento fino alla conferma con "Applica".
    /// </summary>
    private bool _draftRibaltamentoVerticale;
    /// <summary>
    /// Set to true only by the Applica button. Annulla and Esc set it to false, and any other way
    /// of closing leaves it at its default false.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Returns a new list on each read, so changes the receiver makes to it never reach the draft.
    /// </summary>
    public List<int> ResultOrdineSlot => new(_draftOrdineSlot);
    public bool ResultRibaltamentoVerticale => _draftRibaltamentoVerticale;

    /// <summary>
    /// Modalita' di assegnazione rapida tramite click: l'utente clicca i riquadri nell'ordine
    /// in cui le pagine devono apparire (1 al primo click, 2 al secondo, e così via) anziché
    /// inserire i numeri a tastiera uno per uno.
    /// </summary>
    private bool _layoutClickAssignMode;
    /// <summary>
    /// Zero-based page number that the next click in click mode will place. It advances by one per
    /// accepted click and is reset to 0 whenever the mode starts or ends.
    /// </summary>
    private int _layoutNextClickSeq;
    /// <summary>
    /// Slots already numbered in the current click round. A second click on one of them is ignored,
    /// and the cell is drawn with the accent border and tint.
    /// </summary>
    private readonly HashSet<int> _layoutAssignedSlotsInClickMode = new();

    /// <summary>
    /// Ricostruisce le schede Fronte e Retro del foglio con i riquadri delle posizioni
    /// e i comandi di ribaltamento.
    /// </summary>
    private void RicostruisciFogliModaleDisposizione()
    {
        // This method rebuilds from scratch each time it runs, so no control survives between
        // calls. Every handler that changes state must call it again for the change to show.
        LayoutSheetsHostPanel.Children.Clear();
        // The column and row counts drive both the cell grid and the mirroring arithmetic in
        // SlotOpposto.
        var (cols, rows, isLandscape) = MainWindow.OttieniGrigliaPpf(_paginePerFoglio);
        // Back slots follow front slots, so with 4 pages per sheet in duplex the draft has 8
        // entries, indexed 0–3 for the front and 4–7 for the back.
        int totSlots = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
        // Duplex sheets start narrower because two cards and the flip badge sit side by side.
        double sheetW = _fronteRetro
            ? (isLandscape ? 320 : 244)
            : (isLandscape ? 420 : 300);
        // Height is derived from width with a fixed ratio. For example, a portrait duplex sheet of
        // width 244 gives round(244 × 1.41427…) = 345.
        double sheetH = isLandscape
            ? Math.Round(sheetW * 0.7070757462376319)
            : Math.Round(sheetW * 1.4142756349952963);

        // Caps the sheet height to the window minus 280, but never below 210. With Height 655 the
        // cap is 375. A single-sided portrait sheet of 300×424 is then scaled by 375/424 ≈ 0.884
        // to 265×375, which keeps its proportions.
        double maxH = Math.Max(210, this.Height - 280);
        if (sheetH > maxH)
        {
            double ratio = maxH / sheetH;
            sheetH = Math.Round(maxH);
            sheetW = Math.Round(sheetW * ratio);
        }

        // Dimensioni numero di pagina: generose anche nelle griglie dense, ridotte solo dove necessario per la leggibilita'.
        double fontSizeNum = _paginePerFoglio switch
        {
            1 => 34.0,
            2 => 28.0,
            4 => 22.0,
            6 => 19.0,
            8 => 16.5,
            9 => 16.5,
            _ => 13.5
        };

        // Dark theme uses a stronger alpha for the header and badge tints.
        bool isDark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        var accentCol = _owner.OttieniColoreAccentoTema();
        var retroCol = _owner.OttieniColoreSecondarioTema();
        var accentBrush = new SolidColorBrush(accentCol);
        var retroBrush = new SolidColorBrush(retroCol);
        // These dictionaries collect cells and badges from both cards while they are built. Hover
        // handlers only look them up when the pointer moves, so a front cell can find a back cell
        // that is created later in the same rebuild.
        var cellBordersBySlot = new Dictionary<int, Border>();
        var cellCrossBadgesBySlot = new Dictionary<int, Border>();

        // Draws two opposed arrows as a path. The vertical variant points up and down, the
        // horizontal one left and right.
        static Control CreaIconaFrecceRibaltamento(bool verticale, IBrush stroke, double size, double thickness)
        {
            var path = new Path { Width = size, Height = size, Stretch = Stretch.Uniform, Stroke = stroke, StrokeThickness = thickness, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            path.Data = Geometry.Parse(verticale
                ? "M 5,13 L 5,3 M 2.5,5.5 L 5,3 L 7.5,5.5 M 11,3 L 11,13 M 8.5,10.5 L 11,13 L 13.5,10.5"
                : "M 3,5 L 13,5 M 10.5,2.5 L 13,5 L 10.5,7.5 M 13,11 L 3,11 M 5.5,8.5 L 3,11 L 5.5,13.5");
            return path;
        }

        // Maps a slot to the slot on the other face of the paper. It mirrors the column for a
        // horizontal flip or the row for a vertical flip, then moves to the other side's range.
        // With 4 pages in a 2×2 grid, front slot 1 (row 0, column 1) becomes back slot 4 under a
        // horizontal flip and back slot 7 under a vertical flip. The mapping is its own inverse,
        // so back slot 4 returns 1.
        int SlotOpposto(int slotPos)
        {
            bool isRetro = slotPos >= _paginePerFoglio;
            int localIdx = isRetro ? slotPos - _paginePerFoglio : slotPos;

            int localRow = localIdx / cols;
            int localCol = localIdx % cols;

            // A vertical flip keeps the column and mirrors the row. A horizontal flip keeps the
            // row and mirrors the column.
            int mirroredLocalRow = _draftRibaltamentoVerticale ? (rows - 1 - localRow) : localRow;
            int mirroredLocalCol = _draftRibaltamentoVerticale ? localCol : (cols - 1 - localCol);

            int mirroredLocalIdx = mirroredLocalRow * cols + mirroredLocalCol;
            // A front index maps into the back range by adding the pages per sheet. A back index
            // maps to the bare local index on the front.
            if (!isRetro) return _paginePerFoglio + mirroredLocalIdx;
            else return mirroredLocalIdx;
        }

        // Changes the draft flip direction from the edges or the badge. The request is ignored in
        // booklet mode, in single-sided mode, or when the direction is already the requested one.
        void AggiornaRibaltamento(bool verticale)
        {
            if (_modalitaOpuscolo || !_fronteRetro) return;
            if (_draftRibaltamentoVerticale == verticale) return;

            bool oldVert = _draftRibaltamentoVerticale;
            _draftRibaltamentoVerticale = verticale;

            // The default and mirrored presets both depend on the flip direction, so they are
            // regenerated for the old direction to recognise an untouched preset.
            var predefOld = MainWindow.GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, oldVert);
            var retroOld = MainWindow.GeneraOrdineSlotRetroSpecchiato(_paginePerFoglio, _fronteRetro, oldVert);

            // Adatta automaticamente l'ordine in memoria se si trovava sulla versione esatta predefinita
            if (_draftOrdineSlot.SequenceEqual(predefOld))
                _draftOrdineSlot = MainWindow.GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _draftRibaltamentoVerticale);
            else if (_draftOrdineSlot.SequenceEqual(retroOld))
                _draftOrdineSlot = MainWindow.GeneraOrdineSlotRetroSpecchiato(_paginePerFoglio, _fronteRetro, _draftRibaltamentoVerticale);

            // A draft that matched neither preset is kept as it is. Only the flip, and with it the
            // opposite-page pairing, changes. The rebuild then redraws the sheets.
            RicostruisciFogliModaleDisposizione();
        }

        // Builds the folded top-left corner shown on Zona 1 of each sheet. It displays the page
        // number that lies behind this zone on the other side of the paper.
        Control CreaAngoloPiegato(bool isRetroSheet, int oppPageNum)
        {
            // The corner and its font shrink as the grid gets denser. For example, 6 pages per
            // sheet give a 32-pixel corner with a 10-point number.
            double cornerSize = _paginePerFoglio <= 2 ? 44.0 :
                                _paginePerFoglio <= 4 ? 38.0 :
                                _paginePerFoglio <= 6 ? 32.0 :
                                _paginePerFoglio <= 9 ? 27.0 : 22.0;

            double fontSizeCorner = _paginePerFoglio <= 2 ? 12.5 :
                                    _paginePerFoglio <= 4 ? 11.0 :
                                    _paginePerFoglio <= 6 ? 10.0 :
                                    _paginePerFoglio <= 9 ? 9.0 : 8.0;

            double c = cornerSize;

            // The corner shows a page from the other face, so it takes that face's colour: accent
            // on the back card, secondary on the front card.
            var secBase = isRetroSheet ? _owner.OttieniColoreAccentoBase() : _owner.OttieniColoreSecondarioBase();
            var foldColor = MainWindow.LerpColor(secBase, Colors.White, 0.84);
            var lineColor = MainWindow.LerpColor(secBase, Colors.White, 0.48);

            // The canvas is clipped to a c×c square. ZIndex 12 keeps it above the cell's input box
            // in the same grid.
            var root = new Canvas { Width = c, Height = c, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true, ZIndex = 12 };
            // The triangle (0,0)-(c,0)-(0,c) fills the corner. A translucent dark triangle follows
            // as a shadow, and then the lighter fold is drawn on top.
            root.Children.Add(new Polygon { Points = new AvaloniaList<Avalonia.Point> { new Avalonia.Point(0, 0), new Avalonia.Point(c, 0), new Avalonia.Point(0, c) }, Fill = new SolidColorBrush(secBase), IsHitTestVisible = false });
            root.Children.Add(new Polygon { Points = new AvaloniaList<Avalonia.Point> { new Avalonia.Point(c, 0), new Avalonia.Point(0, c), new Avalonia.Point(c * 0.86, c * 0.86) }, Fill = new SolidColorBrush(Color.FromArgb(46, 15, 23, 42)), IsHitTestVisible = false });

            var foldPoly = new Polygon
            {
                Points = new AvaloniaList<Avalonia.Point> { new Avalonia.Point(c, 0), new Avalonia.Point(0, c), new Avalonia.Point(c * 0.74, c * 0.74) },
                Fill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Colors.White, 0.0), new GradientStop(foldColor, 1.0) } },
                Stroke = new SolidColorBrush(lineColor), StrokeThickness = 0.85, IsHitTestVisible = false
            };
            root.Children.Add(foldPoly);

            // Numero della pagina del lato opposto nell'angolo piegato
            var num = new TextBlock { Text = $"{oppPageNum}", FontSize = fontSizeCorner, FontWeight = FontWeight.Bold, Foreground = Brushes.White, IsHitTestVisible = false };
            // The number sits near the top-left of the square, inside the solid triangle rather
            // than on the fold.
            Canvas.SetLeft(num, c * 0.14);
            Canvas.SetTop(num, c * 0.08);
            root.Children.Add(num);

            // The tooltip names a mirrored row for vertical flipping and a mirrored column for
            // horizontal flipping, matching SlotOpposto.
            string orient = _draftRibaltamentoVerticale ? "riga opposta" : "colonna opposta";
            ToolTip.SetTip(root, isRetroSheet
                ? $"Angolo piegato: dietro a questa Zona 1 (sul FRONTE, {orient}) c'è la pagina {oppPageNum}"
                : $"Angolo piegato: dietro a questa Zona 1 (sul RETRO, {orient}) c'è la pagina {oppPageNum}");

            return root;
        }

        // Builds one sheet card with a header, a white sheet frame holding a grid of cells and, in
        // duplex, clickable flip edges. The back card uses slots offset by the pages per sheet.
        Control CreaSheetCard(bool isRetro)
        {
            var card = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };

            // The header pill is tinted with the side's colour at low alpha and labels the side
            // with the paper format.
            var header = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(isRetro ? Color.FromArgb(isDark ? (byte)46 : (byte)30, retroCol.R, retroCol.G, retroCol.B) : Color.FromArgb(isDark ? (byte)46 : (byte)30, accentCol.R, accentCol.G, accentCol.B)),
                Child = new TextBlock { Text = isRetro ? "RETRO (" + _formatoCarta + ")" : "FRONTE (" + _formatoCarta + ")", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = isRetro ? retroBrush : accentBrush }
            };
            card.Children.Add(header);

            var sheetFrameBorder = new Border
            {
                Width = sheetW, Height = sheetH, CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
                Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(55, 15, 23, 42)), BorderThickness = new Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 6, Blur = 20, Color = Color.FromArgb(42, 0, 0, 0) })
            };

            // Star-sized rows and columns split the sheet evenly, one cell per position.
            var innerGrid = new Grid();
            for (int c = 0; c < cols; c++) innerGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            for (int r = 0; r < rows; r++) innerGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

            // Back cells start at index _paginePerFoglio in the draft, so p counts positions
            // within the face and localSlot indexes the draft.
            int slotStartOffset = isRetro ? _paginePerFoglio : 0;

            for (int p = 0; p < _paginePerFoglio; p++)
            {
                int localSlot = slotStartOffset + p;
                // The value is shown one-based. If the draft is shorter than the slot index, the
                // slot's own index is used, so slot 3 shows page 4.
                int paginaSequenzaFile = (localSlot < _draftOrdineSlot.Count ? _draftOrdineSlot[localSlot] : localSlot) + 1;
                // Only in click mode is a cell drawn as already assigned.
                bool isClickAssigned = _layoutClickAssignMode && _layoutAssignedSlotsInClickMode.Contains(localSlot);

                var secBase = _owner.OttieniColoreSecondarioBase();
                var accBase = _owner.OttieniColoreAccentoBase();
                // The idle border colour depends on the side: secondary at alpha 105 for the back,
                // accent at alpha 95 for the front. PointerExited reproduces these values when
                // restoring the opposite cell.
                var borderColorFlat = isRetro ? Color.FromArgb(105, secBase.R, secBase.G, secBase.B) : Color.FromArgb(95, accBase.R, accBase.G, accBase.B);
                var borderBrushFlat = new SolidColorBrush(borderColorFlat);
                var cellBrush = isClickAssigned ? new SolidColorBrush(Color.FromArgb(46, accBase.R, accBase.G, accBase.B)) : new SolidColorBrush(Color.FromRgb(244, 247, 252));

                var cellBorder = new Border
                {
                    Margin = new Thickness(_paginePerFoglio >= 9 ? 3 : 4),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Background = cellBrush,
                    BorderBrush = isClickAssigned ? accentBrush : borderBrushFlat,
                    BorderThickness = new Thickness(isClickAssigned ? 2 : 1.2),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The cell is registered so the opposite cell's hover handlers can restyle it.
                cellBordersBySlot[localSlot] = cellBorder;

                var overlayStack = new Grid();

                // Zone labels are dropped above 6 pages per sheet, where cells are too small.
                if (_paginePerFoglio <= 6)
                {
                    // In duplex, Zona 1 carries the folded corner at top-left, so its label moves
                    // to the right to avoid overlapping it.
                    bool alignRight = _fronteRetro && p == 0;
                    overlayStack.Children.Add(new TextBlock
                    {
                        Text = $"Zona {(p + 1)}", FontSize = 9.5, FontWeight = FontWeight.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromArgb(145, 92, 100, 112)),
                        HorizontalAlignment = alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = alignRight ? new Thickness(0, 4, 6, 0) : new Thickness(6, 4, 0, 0),
                        IsHitTestVisible = false
                    });
                }

                // Only the first position of each face gets the folded corner.
                if (_fronteRetro && p == 0)
                {
                    int oppSlotTarget = SlotOpposto(localSlot);
                    int opposizioneSequenza = (oppSlotTarget < _draftOrdineSlot.Count ? _draftOrdineSlot[oppSlotTarget] : oppSlotTarget) + 1;
                    overlayStack.Children.Add(CreaAngoloPiegato(isRetro, opposizioneSequenza));
                }

                // Pannello cross-reference interattivo: quando il mouse passa sopra una pagina,
                // evidenzia la propria opposta sull'altra facciata secondo il ribaltamento in uso.
                if (_fronteRetro)
                {
                    // The page behind this cell is resolved at build time with the same fallback
                    // as the cell's own number. The badge therefore goes stale only until the next
                    // rebuild.
                    int oppSlotTarget = SlotOpposto(localSlot);
                    int opposizioneSequenza = (oppSlotTarget < _draftOrdineSlot.Count ? _draftOrdineSlot[oppSlotTarget] : oppSlotTarget) + 1;

                    // The badge starts invisible and is shown only when the pointer is over the
                    // opposite cell.
                    var opposizioneBadge = new Border
                    {
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1.5),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 4),
                        Background = new SolidColorBrush(isRetro ? _owner.OttieniColoreSecondarioBase() : _owner.OttieniColoreAccentoBase()),
                        Opacity = 0,
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = $"Dietro #{opposizioneSequenza}",
                            FontSize = _paginePerFoglio >= 9 ? 7.5 : 8.5,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White
                        }
                    };
                    // The badge is registered so the opposite cell's handlers can show and hide
                    // it.
                    cellCrossBadgesBySlot[localSlot] = opposizioneBadge;
                    overlayStack.Children.Add(opposizioneBadge);

                    // Hovering a cell restyles the opposite cell in this cell's side colour and
                    // shows that cell's badge. Both are located by oppSlotTarget, captured for
                    // this cell.
                    cellBorder.PointerEntered += (_, _) =>
                    {
                        if (cellBordersBySlot.TryGetValue(oppSlotTarget, out var oppBorder))
                        {
                            oppBorder.BorderBrush = isRetro ? accentBrush : retroBrush;
                            oppBorder.BorderThickness = new Thickness(2.4);
                            oppBorder.Background = new SolidColorBrush(isRetro ? Color.FromArgb(44, accBase.R, accBase.G, accBase.B) : Color.FromArgb(44, secBase.R, secBase.G, secBase.B));
                        }
                        if (cellCrossBadgesBySlot.TryGetValue(oppSlotTarget, out var oppBadge))
                            oppBadge.Opacity = 1;
                    };
                    // Leaving the cell restores the opposite cell to its normal look. If that cell
                    // is assigned in click mode, it gets the accent border and tint again.
                    cellBorder.PointerExited += (_, _) =>
                    {
                        if (cellBordersBySlot.TryGetValue(oppSlotTarget, out var oppBorder))
                        {
                            bool oppAssigned = _layoutClickAssignMode && _layoutAssignedSlotsInClickMode.Contains(oppSlotTarget);
                            // The side test is inverted because the colours belong to the opposite
                            // cell, which lies on the other face.
                            var oppBorderColor = !isRetro ? Color.FromArgb(105, secBase.R, secBase.G, secBase.B) : Color.FromArgb(95, accBase.R, accBase.G, accBase.B);
                            oppBorder.BorderBrush = oppAssigned ? accentBrush : new SolidColorBrush(oppBorderColor);
                            oppBorder.BorderThickness = new Thickness(oppAssigned ? 2 : 1.2);
                            oppBorder.Background = oppAssigned ? new SolidColorBrush(Color.FromArgb(46, accBase.R, accBase.G, accBase.B)) : new SolidColorBrush(Color.FromRgb(244, 247, 252));
                        }
                        if (cellCrossBadgesBySlot.TryGetValue(oppSlotTarget, out var oppBadge))
                            oppBadge.Opacity = 0;
                    };
                }

                // Click mode shows a read-only number, or a dot for unassigned cells, instead of
                // an input box.
                if (_layoutClickAssignMode)
                {
                    var seqLabel = new TextBlock { Text = isClickAssigned ? $"{paginaSequenzaFile}" : "·", FontSize = fontSizeNum, FontWeight = FontWeight.Bold, Foreground = isClickAssigned ? accentBrush : new SolidColorBrush(Color.FromArgb(110, 92, 100, 112)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
                    overlayStack.Children.Add(seqLabel);

                    cellBorder.PointerPressed += (_, e) =>
                    {
                        // Only a left-button press counts, and a slot already numbered in this
                        // round is ignored.
                        if (!e.GetCurrentPoint(cellBorder).Properties.IsLeftButtonPressed) return;
                        if (_layoutAssignedSlotsInClickMode.Contains(localSlot)) return;

                        // Places the next page here. Any other slot that holds it receives this
                        // slot's old page, so the draft stays a permutation. For example, if slot
                        // 0 holds page 0 and slot 2 is clicked first, slots 0 and 2 swap values.
                        int targetSeq = _layoutNextClickSeq;
                        int conflictSlot = _draftOrdineSlot.IndexOf(targetSeq);
                        if (conflictSlot >= 0 && conflictSlot != localSlot)
                        {
                            (_draftOrdineSlot[localSlot], _draftOrdineSlot[conflictSlot]) = (_draftOrdineSlot[conflictSlot], _draftOrdineSlot[localSlot]);
                        }
                        else _draftOrdineSlot[localSlot] = targetSeq;

                        // Marks the slot as done and advances the counter.
                        _layoutAssignedSlotsInClickMode.Add(localSlot);
                        _layoutNextClickSeq++;

                        // Once every slot has been clicked, the mode ends. The completion message
                        // is set after TerminaModalitaClickDisposizione because that call
                        // overwrites the status text.
                        if (_layoutNextClickSeq >= totSlots)
                        {
                            TerminaModalitaClickDisposizione();
                            TxtStatoDisposizione.Text = "Sequenza completa! Premi 'Applica' per aggiornare anteprima e stampa.";
                        }
                        else AggiornaAspettoTastoClickDisposizione();
                        // The rebuild shows the new number. After the last click it brings back
                        // the input boxes.
                        RicostruisciFogliModaleDisposizione();
                        e.Handled = true;
                    };
                }
                else
                {
                    // MaxLength 2 limits typed values to two digits. The range check below then
                    // rejects anything above the slot count.
                    var tb = new TextBox
                    {
                        Text = $"{paginaSequenzaFile}",
                        FontSize = fontSizeNum,
                        Foreground = new SolidColorBrush(Color.FromRgb(24, 30, 42)),
                        CaretBrush = accentBrush,
                        MaxLength = 2,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    tb.Classes.Add("layout-slot-input");

                    // The tooltip gives the one-based position on this face and the valid page
                    // range.
                    ToolTip.SetTip(tb, $"Posizione {p + 1} ({(isRetro ? "Retro" : "Fronte")}): inserisci un numero da 1 a {totSlots}");

                    // Selecting all on focus lets a new number replace the old one with a single
                    // keystroke.
                    tb.GotFocus += (_, _) => tb.SelectAll();
                    // Enter and losing focus both commit the typed value.
                    tb.KeyDown += (_, ke) => { if (ke.Key == Key.Enter) { InterpretaValoreTastiera(); ke.Handled = true; } };
                    tb.LostFocus += (_, _) => InterpretaValoreTastiera();

                    void InterpretaValoreTastiera()
                    {
                        // A value outside 1..totSlots, or one that is not a number, puts back the
                        // slot's current number. A valid new value is swapped with the slot that
                        // already holds it; for example, typing 3 moves page index 2 here and
                        // sends this slot's old page to that slot. An unchanged value does
                        // nothing.
                        if (int.TryParse(tb.Text?.Trim(), out int chosenNum) && chosenNum >= 1 && chosenNum <= totSlots)
                        {
                            int targetSeq = chosenNum - 1;
                            if (_draftOrdineSlot[localSlot] != targetSeq)
                            {
                                int conflictSlot = _draftOrdineSlot.IndexOf(targetSeq);
                                if (conflictSlot >= 0)
                                    (_draftOrdineSlot[localSlot], _draftOrdineSlot[conflictSlot]) = (_draftOrdineSlot[conflictSlot], _draftOrdineSlot[localSlot]);
                                else _draftOrdineSlot[localSlot] = targetSeq;
                                // Rebuilding discards this box together with every other cell, so
                                // both swapped slots show their new numbers.
                                RicostruisciFogliModaleDisposizione();
                            }
                        }
                        else tb.Text = $"{_draftOrdineSlot[localSlot] + 1}";
                    }
                    overlayStack.Children.Add(tb);
                }

                cellBorder.Child = overlayStack;
                // Positions fill the grid row by row: p % cols gives the column and p / cols gives
                // the row.
                Grid.SetColumn(cellBorder, p % cols);
                Grid.SetRow(cellBorder, p / cols);
                innerGrid.Children.Add(cellBorder);
            }

            sheetFrameBorder.Child = innerGrid;

            if (_fronteRetro)
            {
                // A 3×3 grid leaves a 16-pixel strip on each side of the sheet, and the four edge
                // cells host the flip zones.
                var framedSheet = new Grid { ColumnDefinitions = new ColumnDefinitions("16,Auto,16"), RowDefinitions = new RowDefinitions("16,Auto,16"), HorizontalAlignment = HorizontalAlignment.Center, ClipToBounds = false };
                Grid.SetRow(sheetFrameBorder, 1); Grid.SetColumn(sheetFrameBorder, 1);
                framedSheet.Children.Add(sheetFrameBorder);

                var primaryFlipBrush = new SolidColorBrush(_owner.OttieniColoreAccentoBase());
                // In booklet mode the edges only display the active flip and cannot be clicked.
                bool canSwitchFlip = !_modalitaOpuscolo;

                // A horizontal flip binds the front's right edge to the back's left edge. A
                // vertical flip binds the front's top edge to the back's bottom edge. Each card
                // lights only its own bound edge.
                bool isRightEdgeActive = !_draftRibaltamentoVerticale && !isRetro;
                bool isLeftEdgeActive = !_draftRibaltamentoVerticale && isRetro;
                bool isTopEdgeActive = _draftRibaltamentoVerticale && !isRetro;
                bool isBottomEdgeActive = _draftRibaltamentoVerticale && isRetro;

                // Bordo Superiore (colonna centrale)
                CreaFlipZone(0, 1, true, isTopEdgeActive, primaryFlipBrush, canSwitchFlip);
                // Bordo Inferiore (colonna centrale)
                CreaFlipZone(2, 1, true, isBottomEdgeActive, primaryFlipBrush, canSwitchFlip);
                // Bordo Sinistro (riga centrale)
                CreaFlipZone(1, 0, false, isLeftEdgeActive, primaryFlipBrush, canSwitchFlip);
                // Bordo Destro (riga centrale)
                CreaFlipZone(1, 2, false, isRightEdgeActive, primaryFlipBrush, canSwitchFlip);

                // Builds one edge strip. The bar and arrow are always created; the active edge
                // shows them, and an inactive clickable edge shows them only while hovered.
                void CreaFlipZone(int gridRow, int gridCol, bool isVertEdge, bool isActive, IBrush primaryFlipBrush, bool canSwitchFlip)
                {
                    // The hand cursor appears only on edges that can be clicked.
                    var zone = new Grid { Background = Brushes.Transparent, ClipToBounds = false, Cursor = (!isActive && canSwitchFlip) ? new Cursor(StandardCursorType.Hand) : Cursor.Default };
                    if (isVertEdge) { zone.Height = 16; zone.Margin = new Thickness(8, 0); }
                    else { zone.Width = 16; zone.Margin = new Thickness(0, 8); }

                    // The bar hugs the side of the strip that touches the sheet, 4 pixels away
                    // from it.
                    var bar = new Border { CornerRadius = new CornerRadius(2.5), Background = primaryFlipBrush, Opacity = isActive ? 1 : 0, IsHitTestVisible = false };
                    if (isVertEdge) { bar.Height = 4.5; bar.VerticalAlignment = gridRow == 0 ? VerticalAlignment.Bottom : VerticalAlignment.Top; bar.Margin = gridRow == 0 ? new Thickness(0, 0, 0, 4) : new Thickness(0, 4, 0, 0); }
                    else { bar.Width = 4.5; bar.HorizontalAlignment = gridCol == 0 ? HorizontalAlignment.Right : HorizontalAlignment.Left; bar.Margin = gridCol == 0 ? new Thickness(0, 0, 4, 0) : new Thickness(4, 0, 0, 0); }

                    var arrow = new Border
                    {
                        Width = isVertEdge ? 20 : 14, Height = isVertEdge ? 14 : 20, CornerRadius = new CornerRadius(7),
                        Background = primaryFlipBrush, BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                        HorizontalAlignment = isVertEdge ? HorizontalAlignment.Center : (gridCol == 0 ? HorizontalAlignment.Right : HorizontalAlignment.Left),
                        VerticalAlignment = isVertEdge ? (gridRow == 0 ? VerticalAlignment.Bottom : VerticalAlignment.Top) : VerticalAlignment.Center,
                        IsVisible = isActive, IsHitTestVisible = false,
                        Child = CreaIconaFrecceRibaltamento(isVertEdge, Brushes.White, 9, 1.35)
                    };

                    zone.Children.Add(bar); zone.Children.Add(arrow);

                    // Top and bottom edges request a vertical flip, and left and right edges a
                    // horizontal one. AggiornaRibaltamento ignores a request for the direction
                    // already in use.
                    if (!isActive && canSwitchFlip)
                    {
                        zone.PointerEntered += (_, _) => { bar.Opacity = 0.45; arrow.IsVisible = true; arrow.Opacity = 0.72; };
                        zone.PointerExited += (_, _) => { bar.Opacity = 0; arrow.IsVisible = false; };
                        zone.PointerPressed += (_, e) =>
                        {
                            // The press is marked handled so it goes no further once accepted.
                            if (!e.GetCurrentPoint(zone).Properties.IsLeftButtonPressed) return;
                            e.Handled = true;
                            AggiornaRibaltamento(isVertEdge);
                        };
                        ToolTip.SetTip(zone, isVertEdge ? "Clicca per ribaltamento Verticale (Blocco Note ⇅)" : "Clicca per ribaltamento Orizzontale (Libro ⇄)");
                    }
                    else
                    {
                        // The active edge only gets an explanatory tooltip and no handlers.
                        if (isActive) ToolTip.SetTip(zone, isVertEdge ? "Ribaltamento Verticale (Blocco Note ⇅) attivo" : "Ribaltamento Orizzontale (Libro ⇄) attivo");
                    }

                    Grid.SetRow(zone, gridRow); Grid.SetColumn(zone, gridCol);
                    framedSheet.Children.Add(zone);
                }

                card.Children.Add(framedSheet);
            }
            else
            {
                card.Children.Add(sheetFrameBorder);
            }

            return card;
        }

        // Inserimento delle due schede (Fronte e Retro)
        LayoutSheetsHostPanel.Children.Add(CreaSheetCard(false));

        // In duplex, a badge between the two cards shows the current flip direction. Unless
        // booklet mode is on, clicking it toggles the direction.
        if (_fronteRetro)
        {
            // Badge cliccabile verticale con freccette per alternare da qualsiasi zona del foglio
            var flipBadge = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(-14, 22, -14, 0),
                Cursor = (!_modalitaOpuscolo) ? new Cursor(StandardCursorType.Hand) : Cursor.Default
            };

            // The icon shows up-and-down arrows for a vertical flip and left-and-right arrows for
            // a horizontal one.
            var iconBorder = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(isDark ? (byte)46 : (byte)28, accentCol.R, accentCol.G, accentCol.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(135, accentCol.R, accentCol.G, accentCol.B)),
                BorderThickness = new Thickness(1),
                Child = CreaIconaFrecceRibaltamento(_draftRibaltamentoVerticale, accentBrush, 14.5, 1.7)
            };

            flipBadge.Children.Add(iconBorder);
            flipBadge.Children.Add(new TextBlock
            {
                Text = _draftRibaltamentoVerticale ? "Blocco Note\n(Verticale)" : "Libro\n(Orizzontale)",
                TextAlignment = TextAlignment.Center, FontSize = 9.5, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(isDark ? Color.FromRgb(163, 174, 191) : Color.FromRgb(92, 100, 112))
            });

            if (!_modalitaOpuscolo)
            {
                flipBadge.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(flipBadge).Properties.IsLeftButtonPressed) return;
                    e.Handled = true;
                    // Toggles to the other direction, which always differs from the current one,
                    // so AggiornaRibaltamento never skips it for equality.
                    AggiornaRibaltamento(!_draftRibaltamentoVerticale);
                };
            }

            ToolTip.SetTip(flipBadge, _draftRibaltamentoVerticale
                ? "Ribaltamento Verticale (Blocco Note ⇅): la riga alta del Fronte combacia con la riga bassa del Retro. Clicca qui o su un bordo per cambiare."
                : "Ribaltamento Orizzontale (Libro ⇄): la colonna sinistra del Fronte combacia con la colonna destra del Retro. Clicca qui o su un bordo per cambiare.");

            // Children go in the order front card, badge, back card, so the badge sits between the
            // sheets.
            LayoutSheetsHostPanel.Children.Add(flipBadge);
            LayoutSheetsHostPanel.Children.Add(CreaSheetCard(true));
        }
    }

    /// <summary>
    /// Costruttore senza argomenti richiesto dal caricatore XAML di Avalonia.
    /// </summary>
    public LayoutOrderWindow()
    {
        // This path sets no owner or settings and does not build the sheets.
        InitializeComponent();
        AcrylicSurfaceBorder = SurfaceBorder;
    }

    /// <summary>
    /// Takes the print settings and the layout currently in force. It seeds the draft, sizes the
    /// window, wires all buttons and keys, and draws the sheets once.
    /// </summary>
    internal LayoutOrderWindow(
        MainWindow owner,
        int paginePerFoglio,
        bool fronteRetro,
        string formatoCarta,
        bool modalitaOpuscolo,
        List<int> ordineSlotAttuale,
        bool ribaltamentoVerticaleAttuale)
    {
        // The owner is dereferenced for colours and bounds during construction and on every
        // rebuild.
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _paginePerFoglio = paginePerFoglio;
        _fronteRetro = fronteRetro;
        _formatoCarta = formatoCarta;
        _modalitaOpuscolo = modalitaOpuscolo;
        // Booklet mode always starts with a horizontal flip, whatever was passed in.
        _draftRibaltamentoVerticale = ribaltamentoVerticaleAttuale && !modalitaOpuscolo;

        // Bozza di partenza: la disposizione gia' in vigore, se ce n'e' una compatibile
        // con il numero di pagine/modalita' in uso; altrimenti si parte da quella
        // predefinita, cosi' da evitare di riaprire la finestra con mappe
        // facciata→pagina che non corrispondono piu' alla configurazione corrente (ad
        // esempio dopo aver cambiato "pagine per foglio" dopo l'ultimo salvataggio).
        int slotAttesi = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
        // The current order is copied, not shared, so edits stay local until Applica. A length
        // mismatch falls back to the default order; for example, 4 pages in duplex expects 8
        // entries.
        _draftOrdineSlot = ordineSlotAttuale.Count == slotAttesi
            ? new List<int>(ordineSlotAttuale)
            : MainWindow.GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _draftRibaltamentoVerticale);

        // Named controls exist only after InitializeComponent, so all the wiring below must follow
        // it.
        InitializeComponent();
        AcrylicSurfaceBorder = SurfaceBorder;
        AttachHeaderDrag(LayoutHeaderGrid);

        // Landscape grids get a wider, shorter window.
        var (_, _, isLandscape) = MainWindow.OttieniGrigliaPpf(_paginePerFoglio);
        // Dimensioni in base a fronte-retro e orientamento della griglia, limitate all'altezza della finestra principale.
        double idealWidth = _fronteRetro ? (isLandscape ? 860 : 790) : (isLandscape ? 580 : 520);
        // The height is capped by the owner. An owner of height 600 gives max(500, 560) = 560, so
        // the window is 560 tall. An owner at 420 or below, including an unmeasured one, falls
        // back to 720.
        double idealHeight = isLandscape ? 535 : 655;
        double parentH = _owner.Bounds.Height > 420 ? Math.Max(500, _owner.Bounds.Height - 40) : 720;

        Width = idealWidth;
        // Height must be set before the first rebuild because the sheet-height cap reads it.
        Height = Math.Round(Math.Min(idealHeight, parentH));

        // Icona vettoriale del tasto "Applica", con il glifo "✓" come alternativa testuale.
        IconApplicaDisposizioneHost.Content = _owner.CreaIconaAdattiva(
            "conferma", 14, 14, _owner.OttieniColoreAccentoScuro(), false, "✓");

        // Titolo con pagine per foglio, formato e modalita' di stampa; il preset specchiato
        // ha senso solo in fronte-retro.
        TxtTitoloDisposizione.Text = $"Disposizione Pagine — {_paginePerFoglio} pag./foglio ({_formatoCarta} • {(_fronteRetro ? "Fronte e Retro" : "Solo Fronte")})";
        // The mirrored preset only applies to duplex, so its button is hidden otherwise.
        BtnPresetSpecchiato.IsVisible = _fronteRetro;

        // Every preset replaces the whole draft, leaves click mode and redraws. The default and
        // mirrored presets follow the current flip direction; the sequential one does not.
        BtnPresetDuplice.Click += (_, _) =>
        {
            _draftOrdineSlot = MainWindow.GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _draftRibaltamentoVerticale);
            TerminaModalitaClickDisposizione();
            RicostruisciFogliModaleDisposizione();
        };
        BtnPresetSequenziale.Click += (_, _) =>
        {
            _draftOrdineSlot = MainWindow.GeneraOrdineSlotSequenziale(_paginePerFoglio, _fronteRetro);
            TerminaModalitaClickDisposizione();
            RicostruisciFogliModaleDisposizione();
        };
        BtnPresetSpecchiato.Click += (_, _) =>
        {
            _draftOrdineSlot = MainWindow.GeneraOrdineSlotRetroSpecchiato(_paginePerFoglio, _fronteRetro, _draftRibaltamentoVerticale);
            TerminaModalitaClickDisposizione();
            RicostruisciFogliModaleDisposizione();
        };
        // The button toggles click mode. Entering it resets the counter and the assigned set, and
        // either way the sheets are rebuilt to swap input boxes for click labels or back.
        BtnLayoutClickAssignMode.Click += (_, _) =>
        {
            if (_layoutClickAssignMode)
            {
                TerminaModalitaClickDisposizione();
            }
            else
            {
                _layoutClickAssignMode = true;
                _layoutNextClickSeq = 0;
                _layoutAssignedSlotsInClickMode.Clear();
                AggiornaAspettoTastoClickDisposizione();
            }
            RicostruisciFogliModaleDisposizione();
        };

        // Cancelling leaves the draft untouched, but Confirmed = false tells the reader to ignore
        // the Result properties.
        BtnAnnullaDisposizione.Click += (_, _) =>
        {
            TerminaModalitaClickDisposizione();
            Confirmed = false;
            Close();
        };
        // Click mode is ended before closing; the draft is kept even if a click round was left
        // unfinished.
        BtnApplicaDisposizione.Click += (_, _) =>
        {
            TerminaModalitaClickDisposizione();
            Confirmed = true;
            Close();
        };

        // Esc = annulla e chiude (comportamento standard delle finestre modali).
        KeyDown += (_, e) =>
        {
            // Esc behaves exactly like Annulla.
            if (e.Key == Key.Escape) { TerminaModalitaClickDisposizione(); Confirmed = false; Close(); e.Handled = true; }
        };

        // Riproduce la disposizione automaticamente al mutare del tema (Light/Dark)
        ActualThemeVariantChanged += (_, _) => RicostruisciFogliModaleDisposizione();

        // Sets the button look and the initial status text before the first build.
        TerminaModalitaClickDisposizione();
        RicostruisciFogliModaleDisposizione();
    }

    /// <summary>
    /// Esce dalla modalità di numerazione rapida e ripristina l'aspetto del tasto e del testo di stato.
    /// </summary>
    private void TerminaModalitaClickDisposizione()
    {
        // Clears all click-mode state so the next round starts from page 1. It is also safe to
        // call when the mode is already off.
        _layoutClickAssignMode = false;
        _layoutNextClickSeq = 0;
        _layoutAssignedSlotsInClickMode.Clear();
        AggiornaAspettoTastoClickDisposizione();
    }

    /// <summary>
    /// Keeps the toggle button and status line in step with click mode. The counter is shown
    /// one-based, for example "Clicca posizione 3/8..." after two clicks with 8 slots.
    /// </summary>
    private void AggiornaAspettoTastoClickDisposizione()
    {
        // The "toggle-active" style class is present exactly while the mode is on.
        BtnLayoutClickAssignMode.Classes.Set("toggle-active", _layoutClickAssignMode);
        int tot = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
        if (_layoutClickAssignMode)
        {
            TxtLayoutClickAssignMode.Text = $"Clicca posizione {_layoutNextClickSeq + 1}/{tot}...";
            TxtLayoutClickAssignMode.Foreground = Brushes.White;
            TxtStatoDisposizione.Text = $"Modalità rapida attiva: clicca il riquadro dove posizionare la pagina {_layoutNextClickSeq + 1} di {tot}.";
        }
        else
        {
            TxtLayoutClickAssignMode.Text = "Rinumera al click (1→N)";
            TxtLayoutClickAssignMode.Foreground = _owner.OttieniBrushTestoPrimario();
            // The idle hint states the valid range, 1 to the total slot count.
            TxtStatoDisposizione.Text = "Digita un numero da 1 a " + tot.ToString() + " in un riquadro (scambio automatico) oppure seleziona un preset.";
        }
    }

}
