using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow
{
    /// <summary>
    /// Assigned only in InitializeComponent; null! holds because every field is set there before
    /// use.
    /// </summary>
    private Grid PageSelectorModal = null!;
    private Border PageSelectorCard = null!;
    private Grid PageSelectorHeaderGrid = null!;
    private TextBlock TxtTitoloSelettorePagine = null!;
    private Button BtnResetOrdinePagine = null!;
    private Button BtnInserisciPaginaBianca = null!;
    private ContentControl IconPaginaBiancaHost = null!;
    private Button BtnRuotaTuttePagine = null!;
    private Button BtnSoloDispariPagine = null!;
    private Button BtnSoloPariPagine = null!;
    private Button BtnToggleTuttePagine = null!;
    private ContentControl IconToggleTuttePagineHost = null!;
    private Button BtnInvertiPagine = null!;
    private ContentControl IconInvertiPagineHost = null!;
    private ScrollViewer PageSelectorScrollViewer = null!;
    private WrapPanel PageSelectorGridPanel = null!;
    private Border PageSelectorTopShadow = null!;
    private Border PageSelectorBottomShadow = null!;
    private Grid PageSelectorSliderHost = null!;
    private Border PageSelectorSliderTrack = null!;
    private Border PageSelectorSliderFill = null!;
    private Ellipse PageSelectorSliderKnob = null!;
    private Button BtnZoomOutPagine = null!;
    private ContentControl IconZoomOutHost = null!;
    private Border PageZoomPillHost = null!;
    private Border PageZoomFillBar = null!;
    private TextBlock TxtPageZoomPercent = null!;
    private Button BtnZoomInPagine = null!;
    private ContentControl IconZoomInHost = null!;
    private Button BtnAnnullaPagine = null!;
    private Button BtnConfermaPagine = null!;
    private ContentControl IconConfermaPagineHost = null!;
    private Border PageSelectorResizeLeft = null!;
    private Border PageSelectorResizeRight = null!;
    private Border PageSelectorResizeTop = null!;
    private Border PageSelectorResizeBottom = null!;
    private Border PageSelectorResizeTopLeft = null!;
    private Border PageSelectorResizeTopRight = null!;
    private Border PageSelectorResizeBottomLeft = null!;
    private Border PageSelectorResizeBottomRight = null!;
    private Canvas PageSelectorDragOverlayCanvas = null!;

    /// <summary>
    /// Builds the whole visual tree in code and registers every named control in a fresh NameScope,
    /// so lookups by name only find controls listed in namedElements; a new named control must be
    /// added there too.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 780;
        Height = 560;
        MinWidth = 500;
        MinHeight = 360;
        CanResize = true;
        Title = "Seleziona & Ordina Pagine — WelnoZa";

        // Header: title, hint and reset button
        TxtTitoloSelettorePagine = new TextBlock
        {
            Name = "TxtTitoloSelettorePagine",
            Text = "Seleziona Pagine",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(TxtTitoloSelettorePagine, TextBlock.ForegroundProperty, "Win11TextPrimaryBrush");

        var hintText = new TextBlock
        {
            Text = "Click: seleziona • Trascina su sfondo: selezione multipla (+Alt: inverti) • Tieni premuto su pagina: riordina",
            FontSize = 11
        };
        BindResource(hintText, TextBlock.ForegroundProperty, "Win11TextSecondaryBrush");

        var titlePanel = new StackPanel
        {
            Spacing = 1.5,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        titlePanel.Children.Add(TxtTitoloSelettorePagine);
        titlePanel.Children.Add(hintText);

        BtnResetOrdinePagine = new Button
        {
            Name = "BtnResetOrdinePagine",
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateButtonLabel("Ripristina")
        };
        BtnResetOrdinePagine.Classes.Add("fluent-glass");
        Grid.SetColumn(BtnResetOrdinePagine, 1);
        ToolTip.SetTip(BtnResetOrdinePagine, "Ripristina ordine originale delle pagine, rimuove pagine bianche e azzera rotazioni");

        PageSelectorHeaderGrid = new Grid
        {
            Name = "PageSelectorHeaderGrid",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Background = Brushes.Transparent,
            ClipToBounds = false
        };
        Grid.SetRow(PageSelectorHeaderGrid, 0);
        PageSelectorHeaderGrid.Children.Add(titlePanel);
        PageSelectorHeaderGrid.Children.Add(BtnResetOrdinePagine);

        // Toolbar
        IconPaginaBiancaHost = new ContentControl
        {
            Name = "IconPaginaBiancaHost",
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        var blankPageContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        blankPageContent.Children.Add(IconPaginaBiancaHost);
        blankPageContent.Children.Add(CreateButtonLabel("+ Pagina bianca"));

        BtnInserisciPaginaBianca = CreateToolbarButton(
            "BtnInserisciPaginaBianca",
            "Inserisce una pagina bianca alla fine (riordinabile trascinandola)",
            new Thickness(10, 0, 10, 0),
            blankPageContent);

        BtnRuotaTuttePagine = CreateToolbarButton(
            "BtnRuotaTuttePagine",
            "Ruota tutte le pagine del documento di 90° in senso orario",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("↻ Ruota tutte 90°"));

        BtnSoloDispariPagine = CreateToolbarButton(
            "BtnSoloDispariPagine",
            "Seleziona solo le pagine in posizione dispari (1, 3, 5...)",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("Solo dispari"));

        BtnSoloPariPagine = CreateToolbarButton(
            "BtnSoloPariPagine",
            "Seleziona solo le pagine in posizione pari (2, 4, 6...)",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("Solo pari"));

        IconToggleTuttePagineHost = new ContentControl { Name = "IconToggleTuttePagineHost", Width = 17, Height = 17 };
        BtnToggleTuttePagine = CreateToolbarButton(
            "BtnToggleTuttePagine",
            "Seleziona tutte le pagine",
            new Thickness(0),
            IconToggleTuttePagineHost);
        BtnToggleTuttePagine.Width = 32;

        IconInvertiPagineHost = new ContentControl { Name = "IconInvertiPagineHost", Width = 17, Height = 17 };
        BtnInvertiPagine = CreateToolbarButton(
            "BtnInvertiPagine",
            "Inverti selezione",
            new Thickness(0),
            IconInvertiPagineHost);
        BtnInvertiPagine.Width = 32;

        var toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = false
        };
        Grid.SetRow(toolbar, 1);
        toolbar.Children.Add(BtnInserisciPaginaBianca);
        toolbar.Children.Add(BtnRuotaTuttePagine);
        toolbar.Children.Add(BtnSoloDispariPagine);
        toolbar.Children.Add(BtnSoloPariPagine);
        toolbar.Children.Add(BtnToggleTuttePagine);
        toolbar.Children.Add(BtnInvertiPagine);

        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(divider, 2);
        BindResource(divider, Border.BackgroundProperty, "Win11DividerBrush");

        // Page grid with scroll shadows and side slider
        PageSelectorGridPanel = new WrapPanel
        {
            Name = "PageSelectorGridPanel",
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 8, 28, 14),
            ClipToBounds = false
        };

        PageSelectorScrollViewer = new ScrollViewer
        {
            Name = "PageSelectorScrollViewer",
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = PageSelectorGridPanel
        };

        PageSelectorTopShadow = new Border
        {
            Name = "PageSelectorTopShadow",
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            IsHitTestVisible = false,
            ZIndex = 25,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(180), new CubicEaseOut())
        };
        BindResource(PageSelectorTopShadow, Border.BackgroundProperty, "Win11ScrollShadowTopBrush");

        PageSelectorBottomShadow = new Border
        {
            Name = "PageSelectorBottomShadow",
            Height = 18,
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0,
            IsHitTestVisible = false,
            ZIndex = 25,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(180), new CubicEaseOut())
        };
        BindResource(PageSelectorBottomShadow, Border.BackgroundProperty, "Win11ScrollShadowBottomBrush");

        PageSelectorSliderTrack = new Border
        {
            Name = "PageSelectorSliderTrack",
            Width = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        BindResource(PageSelectorSliderTrack, Border.BackgroundProperty, "Win11AccentTrackBrush");
        BindResource(PageSelectorSliderTrack, Border.BorderBrushProperty, "Win11AccentTrackBorderBrush");

        PageSelectorSliderFill = new Border
        {
            Name = "PageSelectorSliderFill",
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        BindResource(PageSelectorSliderFill, Border.BackgroundProperty, "Win11AccentSliderFillVBrush");

        PageSelectorSliderKnob = new Ellipse
        {
            Name = "PageSelectorSliderKnob",
            Width = 7.5,
            Height = 7.5,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            IsHitTestVisible = false
        };

        PageSelectorSliderHost = new Grid
        {
            Name = "PageSelectorSliderHost",
            Width = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 6, 6),
            ZIndex = 30,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            ClipToBounds = false
        };
        PageSelectorSliderHost.Children.Add(PageSelectorSliderTrack);
        PageSelectorSliderHost.Children.Add(PageSelectorSliderFill);
        PageSelectorSliderHost.Children.Add(PageSelectorSliderKnob);

        var pagesArea = new Grid
        {
            Margin = new Thickness(-18, 0, -18, 0)
        };
        Grid.SetRow(pagesArea, 3);
        pagesArea.Children.Add(PageSelectorScrollViewer);
        pagesArea.Children.Add(PageSelectorTopShadow);
        pagesArea.Children.Add(PageSelectorBottomShadow);
        pagesArea.Children.Add(PageSelectorSliderHost);

        // Footer: zoom controls and confirm/cancel
        IconZoomOutHost = new ContentControl { Name = "IconZoomOutHost", Width = 14, Height = 14 };
        BtnZoomOutPagine = CreateZoomButton("BtnZoomOutPagine", "Riduci zoom anteprime", IconZoomOutHost);

        PageZoomFillBar = new Border
        {
            Name = "PageZoomFillBar",
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Opacity = 0,
            IsHitTestVisible = false,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(160), null),
            Child = new Border
            {
                Width = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brush.Parse("#88FFFFFF")
            }
        };
        BindResource(PageZoomFillBar, Border.BackgroundProperty, "Win11AccentZoomFillBrush");

        TxtPageZoomPercent = new TextBlock
        {
            Name = "TxtPageZoomPercent",
            Text = "100%",
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        BindResource(TxtPageZoomPercent, TextBlock.ForegroundProperty, "Win11TextPrimaryBrush");

        var zoomPillContent = new Grid { ClipToBounds = true };
        zoomPillContent.Children.Add(PageZoomFillBar);
        zoomPillContent.Children.Add(TxtPageZoomPercent);

        PageZoomPillHost = new Border
        {
            Name = "PageZoomPillHost",
            Width = 54,
            Height = 28,
            Child = zoomPillContent
        };
        PageZoomPillHost.Classes.Add("zoom-morph-pill");
        ToolTip.SetTip(PageZoomPillHost, "Click rapido: ripristina 100% • Tieni premuto: trascina per regolare lo zoom (75% - 150%)");

        IconZoomInHost = new ContentControl { Name = "IconZoomInHost", Width = 14, Height = 14 };
        BtnZoomInPagine = CreateZoomButton("BtnZoomInPagine", "Aumenta zoom anteprime", IconZoomInHost);

        var zoomPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };
        Grid.SetColumn(zoomPanel, 0);
        zoomPanel.Children.Add(BtnZoomOutPagine);
        zoomPanel.Children.Add(PageZoomPillHost);
        zoomPanel.Children.Add(BtnZoomInPagine);

        BtnAnnullaPagine = new Button
        {
            Name = "BtnAnnullaPagine",
            Content = "Annulla",
            Padding = new Thickness(16, 7, 16, 7)
        };
        BtnAnnullaPagine.Classes.Add("fluent-glass");

        IconConfermaPagineHost = new ContentControl
        {
            Name = "IconConfermaPagineHost",
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        var confirmContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        confirmContent.Children.Add(IconConfermaPagineHost);
        confirmContent.Children.Add(new TextBlock
        {
            Text = "Conferma",
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });

        BtnConfermaPagine = new Button
        {
            Name = "BtnConfermaPagine",
            Padding = new Thickness(16, 7, 16, 7),
            Content = confirmContent
        };
        BtnConfermaPagine.Classes.Add("fluent-accent");

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };
        Grid.SetColumn(actionsPanel, 2);
        actionsPanel.Children.Add(BtnAnnullaPagine);
        actionsPanel.Children.Add(BtnConfermaPagine);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            ClipToBounds = false
        };
        Grid.SetRow(footer, 4);
        footer.Children.Add(zoomPanel);
        footer.Children.Add(actionsPanel);

        var layoutGrid = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
        };
        layoutGrid.Children.Add(PageSelectorHeaderGrid);
        layoutGrid.Children.Add(toolbar);
        layoutGrid.Children.Add(divider);
        layoutGrid.Children.Add(pagesArea);
        layoutGrid.Children.Add(footer);

        // Resize grip and resize handles
        var resizeGrip = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 10,2 L 2,10 M 10,6 L 6,10"),
            Opacity = 0.45,
            StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 0, 4, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            ZIndex = 35
        };
        BindResource(resizeGrip, Shape.StrokeProperty, "Win11TextSecondaryBrush");

        PageSelectorResizeLeft = CreateResizeHandle("PageSelectorResizeLeft", 7, double.NaN,
            HorizontalAlignment.Left, VerticalAlignment.Stretch, new Thickness(0, 12, 0, 12), StandardCursorType.SizeWestEast, 40);
        PageSelectorResizeRight = CreateResizeHandle("PageSelectorResizeRight", 7, double.NaN,
            HorizontalAlignment.Right, VerticalAlignment.Stretch, new Thickness(0, 12, 0, 12), StandardCursorType.SizeWestEast, 40);
        PageSelectorResizeTop = CreateResizeHandle("PageSelectorResizeTop", double.NaN, 7,
            HorizontalAlignment.Stretch, VerticalAlignment.Top, new Thickness(12, 0, 12, 0), StandardCursorType.SizeNorthSouth, 40);
        PageSelectorResizeBottom = CreateResizeHandle("PageSelectorResizeBottom", double.NaN, 7,
            HorizontalAlignment.Stretch, VerticalAlignment.Bottom, new Thickness(12, 0, 12, 0), StandardCursorType.SizeNorthSouth, 40);
        PageSelectorResizeTopLeft = CreateResizeHandle("PageSelectorResizeTopLeft", 13, 13,
            HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(0), StandardCursorType.TopLeftCorner, 45);
        PageSelectorResizeTopRight = CreateResizeHandle("PageSelectorResizeTopRight", 13, 13,
            HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0), StandardCursorType.TopRightCorner, 45);
        PageSelectorResizeBottomLeft = CreateResizeHandle("PageSelectorResizeBottomLeft", 13, 13,
            HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(0), StandardCursorType.BottomLeftCorner, 45);
        PageSelectorResizeBottomRight = CreateResizeHandle("PageSelectorResizeBottomRight", 13, 13,
            HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0), StandardCursorType.BottomRightCorner, 45);

        var cardContent = new Grid();
        cardContent.Children.Add(layoutGrid);
        cardContent.Children.Add(resizeGrip);
        cardContent.Children.Add(PageSelectorResizeLeft);
        cardContent.Children.Add(PageSelectorResizeRight);
        cardContent.Children.Add(PageSelectorResizeTop);
        cardContent.Children.Add(PageSelectorResizeBottom);
        cardContent.Children.Add(PageSelectorResizeTopLeft);
        cardContent.Children.Add(PageSelectorResizeTopRight);
        cardContent.Children.Add(PageSelectorResizeBottomLeft);
        cardContent.Children.Add(PageSelectorResizeBottomRight);

        PageSelectorCard = new Border
        {
            Name = "PageSelectorCard",
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = cardContent
        };
        BindResource(PageSelectorCard, Border.BackgroundProperty, "Win11FlyoutPopupBrush");
        BindResource(PageSelectorCard, Border.BorderBrushProperty, "Win11CardStrokeBrush");

        PageSelectorDragOverlayCanvas = new Canvas
        {
            Name = "PageSelectorDragOverlayCanvas",
            IsVisible = false,
            IsHitTestVisible = false,
            ZIndex = 55
        };

        PageSelectorModal = new Grid { Name = "PageSelectorModal" };
        PageSelectorModal.Children.Add(PageSelectorCard);
        PageSelectorModal.Children.Add(PageSelectorDragOverlayCanvas);

        Content = PageSelectorModal;

        var nameScope = new NameScope();
        StyledElement[] namedElements =
        {
            PageSelectorModal, PageSelectorCard, PageSelectorHeaderGrid, TxtTitoloSelettorePagine,
            BtnResetOrdinePagine, BtnInserisciPaginaBianca, IconPaginaBiancaHost, BtnRuotaTuttePagine,
            BtnSoloDispariPagine, BtnSoloPariPagine, BtnToggleTuttePagine, IconToggleTuttePagineHost,
            BtnInvertiPagine, IconInvertiPagineHost, PageSelectorScrollViewer, PageSelectorGridPanel,
            PageSelectorTopShadow, PageSelectorBottomShadow, PageSelectorSliderHost, PageSelectorSliderTrack,
            PageSelectorSliderFill, PageSelectorSliderKnob, BtnZoomOutPagine, IconZoomOutHost,
            PageZoomPillHost, PageZoomFillBar, TxtPageZoomPercent, BtnZoomInPagine, IconZoomInHost,
            BtnAnnullaPagine, BtnConfermaPagine, IconConfermaPagineHost,
            PageSelectorResizeLeft, PageSelectorResizeRight, PageSelectorResizeTop, PageSelectorResizeBottom,
            PageSelectorResizeTopLeft, PageSelectorResizeTopRight, PageSelectorResizeBottomLeft, PageSelectorResizeBottomRight,
            PageSelectorDragOverlayCanvas
        };
        foreach (var element in namedElements)
        {
            nameScope.Register(element.Name!, element);
        }
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // Binds to the resource observable instead of reading once, so the brush follows later
        // resource changes such as a theme switch.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    private static TextBlock CreateButtonLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Every toolbar button gets a right and bottom margin so buttons keep their spacing when the
    /// WrapPanel breaks onto a new row.
    /// </summary>
    private static Button CreateToolbarButton(string name, string toolTip, Thickness padding, object content)
    {
        var button = new Button
        {
            Name = name,
            Height = 30,
            MinHeight = 30,
            Padding = padding,
            Margin = new Thickness(0, 0, 6, 4),
            Content = content
        };
        button.Classes.Add("fluent-glass");
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// Fixed 28×28 size with zero padding keeps the zoom buttons square and level with the 28-high
    /// zoom pill.
    /// </summary>
    private static Button CreateZoomButton(string name, string toolTip, object content)
    {
        var button = new Button
        {
            Name = name,
            Width = 28,
            MinHeight = 28,
            Height = 28,
            Padding = new Thickness(0),
            Content = content
        };
        button.Classes.Add("fluent-glass");
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// A NaN width or height leaves that side unset, so the Stretch alignment lets edge handles
    /// span the card; corner handles use a higher ZIndex (45 over 40) so they win where they
    /// overlap the edges.
    /// </summary>
    private static Border CreateResizeHandle(
        string name,
        double width,
        double height,
        HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment,
        Thickness margin,
        StandardCursorType cursor,
        int zIndex)
    {
        return new Border
        {
            Name = name,
            Width = width,
            Height = height,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = margin,
            Background = Brushes.Transparent,
            Cursor = new Cursor(cursor),
            ZIndex = zIndex
        };
    }

    /// <summary>
    /// With a null easing the transition keeps its default easing; only the fade duration differs
    /// between callers.
    /// </summary>
    private static Transitions CreateOpacityTransitions(TimeSpan duration, Easing? easing)
    {
        var transition = new DoubleTransition
        {
            Property = Visual.OpacityProperty,
            Duration = duration
        };
        if (easing != null)
        {
            transition.Easing = easing;
        }
        return new Transitions { transition };
    }
}
