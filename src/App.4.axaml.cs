using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WelnoZa.UI.Services;
using WelnoZa.UI.ViewModels;
using WelnoZa.UI.Views;

namespace WelnoZa.UI;

/// <summary>
/// Avalonia application entry point. Picks the classic-desktop lifetime and
/// instantiates the main window with its MainViewModel.
/// </summary>
public partial class App : global::Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window here; under any other lifetime no
        // window or view model is created.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(),
            };

            // If another instance is already running, ask it to come to the foreground
            // before this window finishes opening.
            RaiseIfAlreadyRunning();
        }

        // The base call comes after MainWindow is assigned, so the window is already set when the
        // rest of start-up runs.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Templates for rounded content containers: an inner clipped border holding the
    /// content, optionally wrapped in a border that casts a drop shadow.
    /// </summary>
    private static class ContentHostTemplates
    {
        /// <summary>
        /// Each template instance is created once and shared, while its build function makes new
        /// controls every time a control applies it.
        /// </summary>
        public static FuncControlTemplate AccentShadow { get; } = Shadowed("0 2 8 0 #5C0067C0");

        public static FuncControlTemplate SoftShadow { get; } = Shadowed("0 2 6 0 #26000000");

        public static FuncControlTemplate MediumShadow { get; } = Shadowed("0 2 6 0 #2E000000");

        public static FuncControlTemplate StrongShadow { get; } = Shadowed("0 3 10 0 #30000000");

        public static FuncControlTemplate BorderedUnclipped { get; } = Bordered(false);

        public static FuncControlTemplate BorderedClipped { get; } = Bordered(true);

        /// <summary>
        /// The shadow string reads as x offset, y offset, blur and spread in pixels, then an ARGB
        /// colour. For example "0 2 6 0 #26000000" puts black at alpha 0x26 two pixels below the
        /// box with a 6 px blur and no spread.
        /// </summary>
        private static FuncControlTemplate Shadowed(string shadow) =>
            new FuncControlTemplate((_, scope) =>
            {
                // The shadow sits on its own border without clipping, so the clip on OuterBorder,
                // which keeps content inside the rounded corners, does not cut it off. Both
                // borders bind the same corner radius so the shadow follows that shape.
                var shadowBorder = new Border();
                shadowBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                // Template priority sits below local values, so a value set on the templated
                // control itself takes precedence over this one.
                shadowBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse(shadow), BindingPriority.Template);

                var outerBorder = new Border { Name = "OuterBorder" };
                // Registering the part names lets styles and code look up OuterBorder and
                // ContentHost by name, in every template.
                scope.Register("OuterBorder", outerBorder);
                outerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                outerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                outerBorder.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                outerBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
                outerBorder.Child = CreateContentHost(scope);

                shadowBorder.Child = outerBorder;
                return shadowBorder;
            });

        private static FuncControlTemplate Bordered(bool clipToBounds) =>
            new FuncControlTemplate((_, scope) =>
            {
                var outerBorder = new Border { Name = "OuterBorder" };
                scope.Register("OuterBorder", outerBorder);
                outerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                outerBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                outerBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                outerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                outerBorder.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                outerBorder.SetValue(Visual.ClipToBoundsProperty, clipToBounds, BindingPriority.Template);
                outerBorder.Child = CreateContentHost(scope);
                return outerBorder;
            });

        private static ContentPresenter CreateContentHost(INameScope scope)
        {
            var contentHost = new ContentPresenter { Name = "ContentHost" };
            scope.Register("ContentHost", contentHost);
            contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            contentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            contentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            return contentHost;
        }
    }
}
