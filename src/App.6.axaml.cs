using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WelnoZa.UI.Views;

namespace WelnoZa.UI;

public partial class App : Application
{
    /// <summary>
    /// The two GlassTile entries are added before the XAML is loaded, so they are already in
    /// Resources when AvaloniaXamlLoader.Load runs.
    /// </summary>
    public override void Initialize()
    {
        // GlassTile: bordo compatto + angolo arrotondato visibilmente accentato.
        Resources["GlassTileBorderThickness"] = new Thickness(0.9);
        Resources["GlassTileCornerRadius"]    = new CornerRadius(14);
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Interruttore a pillola: traccia con pomello animato.</summary>
    internal static Control BuildPillToggle(INameScope scope)
    {
        var track = new Border
        {
            Name         = "PillTrack",
            Width        = 44,
            Height       = 24,
            CornerRadius = new CornerRadius(12),
        };
        // The track is registered in the name scope so template styles and code can find it as
        // "PillTrack".
        scope.Register("PillTrack", track);
        track.Bind(Border.BackgroundProperty,  track.GetResourceObservable("Win11ControlFillBrush"));
        track.Bind(Border.BorderBrushProperty, track.GetResourceObservable("Win11ControlStrokeBrush"));
        track.BorderThickness = new Thickness(1);
        track.Transitions = new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty,  Duration = TimeSpan.FromMilliseconds(160) },
            new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(160) },
        };

        // The canvas is 42x22, the inside of the 44x24 track after its 1-pixel border on each
        // side. ClipToBounds is off so the knob's shadow can draw past the canvas edges.
        var canvas = new Canvas
        {
            Width        = 42,
            Height       = 22,
            ClipToBounds = false,
        };
        track.Child = canvas;

        var knob = new Border
        {
            Name         = "PillKnob",
            Width        = 16,
            Height       = 16,
            CornerRadius = new CornerRadius(8),
        };
        canvas.Children.Add(knob);
        scope.Register("PillKnob", knob);
        // The knob is centred vertically: (22 - 16) / 2 = 3. At Left 3 it sits at the off end. The
        // matching on position is 42 - 16 - 3 = 23.
        Canvas.SetLeft(knob, 3);
        Canvas.SetTop(knob, 3);
        knob.Bind(Border.BackgroundProperty, knob.GetResourceObservable("Win11TextSecondaryBrush"));
        knob.BoxShadow = BoxShadows.Parse("0 1 3 0 #38000000");
        // Left, Width and Background animate, so any style that changes these glides instead of
        // jumping.
        knob.Transitions = new Transitions
        {
            new DoubleTransition { Property = Canvas.LeftProperty,       Duration = TimeSpan.FromMilliseconds(180), Easing = Easing.Parse("CubicEaseOut") },
            new DoubleTransition { Property = Layoutable.WidthProperty,  Duration = TimeSpan.FromMilliseconds(120), Easing = Easing.Parse("CubicEaseOut") },
            new BrushTransition  { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(160) },
        };

        return track;
    }

    /// <summary>Bordo esterno con contenuto centrato.</summary>
    internal static Control BuildOuterBorderCentered(INameScope scope)
    {
        var border = CreateOuterBorder(scope);

        // This presenter always centres the content and ignores the control's content alignment.
        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.HorizontalAlignment = HorizontalAlignment.Center;
        presenter.VerticalAlignment   = VerticalAlignment.Center;

        return border;
    }

    /// <summary>Bordo esterno con sfondo animato e allineamento del contenuto dal controllo.</summary>
    internal static Control BuildOuterBorderAnimated(INameScope scope)
    {
        var border = CreateOuterBorder(scope);
        border.Transitions = new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(120) },
        };

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // Unlike the centred variant, content alignment comes from the templated control.
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty,   new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }

    /// <summary>
    /// Both outer-border templates share this. It registers the border as "OuterBorder" and
    /// forwards the control's background, brush, thickness, radius and padding.
    /// </summary>
    private static Border CreateOuterBorder(INameScope scope)
    {
        var border = new Border { Name = "OuterBorder" };
        scope.Register("OuterBorder", border);
        border.Bind(Border.BackgroundProperty,      new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty,     new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty,    new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Bind(Decorator.PaddingProperty,      new TemplateBinding(TemplatedControl.PaddingProperty));
        return border;
    }
}
