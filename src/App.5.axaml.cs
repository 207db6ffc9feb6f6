using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelnoZa.UI;

public partial class App : Application
{
    internal static FuncControlTemplate AcrylicWindowTemplate { get; } = new(BuildAcrylicWindowFrame);

    internal static FuncControlTemplate ContentHostTemplate { get; } = new(BuildContentHost);

    internal static FuncControlTemplate AccentShadowContentHostTemplate { get; } = new(BuildAccentShadowContentHost);

    internal static FuncControlTemplate CenteredShadowContentTemplate { get; } = new(BuildCenteredShadowContent);

    /// <summary>
    /// Shares a builder with CenteredShadowContentTemplate, so the two templates render
    /// identically.
    /// </summary>
    internal static FuncControlTemplate SecondaryCenteredShadowContentTemplate { get; } = new(BuildCenteredShadowContent);

    private static Control BuildAcrylicWindowFrame(TemplatedControl templatedParent, INameScope nameScope)
    {
        var panel = new Panel();

        var acrylicBorder = new ExperimentalAcrylicBorder();
        panel.Children.Add(acrylicBorder);
        acrylicBorder.SetValue(ExperimentalAcrylicBorder.CornerRadiusProperty, new CornerRadius(16), BindingPriority.Template);
        // The acrylic layer only paints the backdrop. Keeping it out of hit testing lets pointer
        // input reach the border and content stacked above it.
        acrylicBorder.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

        var material = new ExperimentalAcrylicMaterial();
        material.SetValue(ExperimentalAcrylicMaterial.BackgroundSourceProperty, AcrylicBackgroundSource.Digger, BindingPriority.Template);
        // Tint, opacity and fallback come from resource observables rather than fixed values, so
        // they update when those resources change, for example on a theme switch. A missing key
        // leaves the property unset until the resource appears.
        material.Bind(ExperimentalAcrylicMaterial.TintColorProperty, acrylicBorder.GetResourceObservable("Win11AcrylicControlTintColor"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.TintOpacityProperty, acrylicBorder.GetResourceObservable("Win11ControlTintOpacity"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.MaterialOpacityProperty, acrylicBorder.GetResourceObservable("Win11ControlMaterialOpacity"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.FallbackColorProperty, acrylicBorder.GetResourceObservable("Win11MicaAltControlFallbackColor"), BindingPriority.Template);
        // The material is attached only after its bindings are set up, so the border receives it
        // fully configured.
        acrylicBorder.SetValue(ExperimentalAcrylicBorder.MaterialProperty, material, BindingPriority.Template);

        var outerBorder = new Border { Name = "OuterBorder" };
        // It is added after the acrylic border, so it draws on top; its Background can tint or
        // cover the acrylic layer.
        panel.Children.Add(outerBorder);
        // The names are registered so the control and styles can find these parts with the same
        // names in every template.
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        // This radius is fixed at 16 to match the acrylic layer. The parent's CornerRadius is
        // ignored here, unlike in the other templates.
        outerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(16), BindingPriority.Template);
        // Clipping keeps content inside the rounded corners, which a border alone does not do for
        // its child.
        outerBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        var contentHost = new ContentPresenter { Name = "ContentHost" };
        outerBorder.Child = contentHost;
        nameScope.Register("ContentHost", contentHost);
        BindToTemplate(contentHost, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        // Content is always centred in this frame. The parent's content alignment properties are
        // not forwarded.
        contentHost.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        contentHost.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        return panel;
    }

    /// <summary>
    /// Plain rounded host with no border brush or thickness and no shadow. Padding is applied by
    /// the border, so it goes around the presenter.
    /// </summary>
    private static Control BuildContentHost(TemplatedControl templatedParent, INameScope nameScope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        BindToTemplate(outerBorder, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

        outerBorder.Child = BuildNamedContentHost(nameScope);
        return outerBorder;
    }

    private static Control BuildAccentShadowContentHost(TemplatedControl templatedParent, INameScope nameScope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        BindToTemplate(outerBorder, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        BindToTemplate(outerBorder, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);
        // Two layered shadows: a wider, softer one offset 3 and a tight one offset 1. Values are
        // x, y, blur, spread, ARGB colour.
        outerBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 3 10 0 #48C81420, 0 1 3 0 #260F172A"), BindingPriority.Template);

        outerBorder.Child = BuildNamedContentHost(nameScope);
        return outerBorder;
    }

    /// <summary>
    /// Builds both centred shadow templates. The presenter itself is centred, so it sizes to its
    /// content. Only Content is forwarded: no padding, content template or content alignment
    /// reaches it, and it is not registered in the name scope.
    /// </summary>
    private static Control BuildCenteredShadowContent(TemplatedControl templatedParent, INameScope nameScope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        BindToTemplate(outerBorder, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        // The shadow is set at template priority, so a style or local value on OuterBorder can
        // override it.
        outerBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 2 6 0 #66000000"), BindingPriority.Template);

        var presenter = new ContentPresenter();
        outerBorder.Child = presenter;
        BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        return outerBorder;
    }

    private static ContentPresenter BuildNamedContentHost(INameScope nameScope)
    {
        var contentHost = new ContentPresenter { Name = "ContentHost" };
        nameScope.Register("ContentHost", contentHost);
        BindToTemplate(contentHost, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        BindToTemplate(contentHost, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
        BindToTemplate(contentHost, ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
        BindToTemplate(contentHost, ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
        return contentHost;
    }

    /// <summary>
    /// Uses TemplateBinding, so it only resolves when the target sits inside a template applied to
    /// a templated parent.
    /// </summary>
    private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty targetProperty, AvaloniaProperty sourceProperty)
    {
        target.Bind(targetProperty, new TemplateBinding(sourceProperty));
    }
}
