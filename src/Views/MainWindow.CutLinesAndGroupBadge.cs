/*
 * Builds two parts of the main window's preview UI: a dashed cut-line overlay on
 * GridTaglioAnteprima, and a side column of badges for a repeated group. The overlay is rebuilt
 * from scratch from _totaleFacciate and _paginePerFoglio, with the column and row counts taken
 * from OttieniGrigliaPpf. The badge column depends only on its arguments and the accent colours,
 * and is returned to the caller to place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    // Ricostruisce l'overlay di taglio in base a pagine/foglio e alla griglia
    private void AggiornaLineeTaglioAnteprima()
    {
        // All children and definitions are cleared first, so repeated calls do not pile up lines
        // or extra rows and columns.
        GridTaglioAnteprima.Children.Clear();
        GridTaglioAnteprima.ColumnDefinitions.Clear();
        GridTaglioAnteprima.RowDefinitions.Clear();

        // With no faces, or at most one page per sheet, there is nothing to cut, so the already
        // emptied grid is simply hidden.
        if (_totaleFacciate <= 0 || _paginePerFoglio <= 1)
        {
            GridTaglioAnteprima.IsVisible = false;
            return;
        }

        GridTaglioAnteprima.IsVisible = true;
        // Only the column and row counts are used; the third tuple element is ignored.
        var (colonne, righe, _) = OttieniGrigliaPpf(_paginePerFoglio);

        for (int c = 0; c < colonne; c++)
        {
            GridTaglioAnteprima.ColumnDefinitions.Add(
                new ColumnDefinition(1, GridUnitType.Star));
        }

        for (int r = 0; r < righe; r++)
        {
            GridTaglioAnteprima.RowDefinitions.Add(
                new RowDefinition(1, GridUnitType.Star));
        }

        var lineBrush = new SolidColorBrush(Color.FromRgb(205, 80, 75), 1.0);

        // Starting at 1 draws one line per inner boundary. For example, 3 columns give lines in
        // columns 1 and 2, none on the outer edges.
        for (int c = 1; c < colonne; c++)
        {
            // The 2-pixel canvas is left-aligned in column c, so it sits on that column's border
            // with column c-1. ClipToBounds cuts the long line down to the grid height, and
            // disabling hit testing lets clicks pass through to the preview.
            var lineArea = new Canvas
            {
                Width = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            // x = 1 centres the stroke in the 2-pixel canvas, and the fixed length of 2400 is
            // trimmed by the clip.
            lineArea.Children.Add(new Line
            {
                StartPoint = new Point(1, 0),
                EndPoint = new Point(1, 2400),
                Stroke = lineBrush,
                StrokeThickness = 1.25,
                StrokeDashArray = [4, 4],
            });
            Grid.SetColumn(lineArea, c);
            Grid.SetRowSpan(lineArea, righe);
            GridTaglioAnteprima.Children.Add(lineArea);
        }

        // Horizontal cuts work the same way: one line at the top edge of each row after the first,
        // spanning every column.
        for (int r = 1; r < righe; r++)
        {
            var lineArea = new Canvas
            {
                Height = 2,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            lineArea.Children.Add(new Line
            {
                StartPoint = new Point(0, 1),
                EndPoint = new Point(2400, 1),
                Stroke = lineBrush,
                StrokeThickness = 1.25,
                StrokeDashArray = [4, 4],
            });
            Grid.SetRow(lineArea, r);
            Grid.SetColumnSpan(lineArea, colonne);
            GridTaglioAnteprima.Children.Add(lineArea);
        }
    }
    // Colonna laterale del carosello per un gruppo ripetuto: badge (blocco permanente).
    private StackPanel CreaBadgeColonnaGruppo(int rip, bool isLocked, int fogliBlocco)
    {
        var colonna = new StackPanel
        {
            Width = BadgeColWidth,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, GroupInnerSpacing, 0, 0),
        };

        // The lock badge appears only for locked groups and sits above the repeat badge.
        if (isLocked)
        {
            var lucchetto = OttieniColoreAccentoBase();
            colonna.Children.Add(new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(lucchetto, 1.0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255), 1.0),
                BorderThickness = new Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetY = 1.5,
                    Blur = 5,
                    Color = Color.FromArgb(55, 0, 0, 0),
                }),
                Child = CreaIconaAdattiva("lucchetto_chiuso", 13, 13, lucchetto),
            });
        }

        // The repeat badge is always added and shows the count, for example "↻ ×3" when rip is 3.
        colonna.Children.Add(new Border
        {
            Padding = new Thickness(7, 5),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(OttieniColoreAccentoBase(), 1.0),
            Child = new TextBlock
            {
                Text = $"↻ ×{rip}",
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        });

        // The sheet count appears only when the block covers more than one sheet, so values of 1
        // or less add nothing.
        if (fogliBlocco > 1)
        {
            colonna.Children.Add(new TextBlock
            {
                Text = $"{fogliBlocco} fogli",
                FontSize = 9.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(OttieniColoreAccentoTema(), 1.0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        return colonna;
    }
}
