using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace WelnoZa.UI;

public partial class App : Application
{
    /// <summary>
    /// Brushes have no names, so their position in this array is their identity. Inserting,
    /// removing or reordering an entry shifts every later one for all users. Each call builds new
    /// brush instances.
    /// </summary>
    internal static IBrush[] CreateThemeBrushes()
    {
        // Both points are relative to the painted element's bounds. From the start point (0,0) to
        // (0,1) runs top to bottom, and to (1,0) runs left to right, at any size.
        var vertical = new RelativePoint(0d, 1d, RelativeUnit.Relative);
        var horizontal = new RelativePoint(1d, 0d, RelativeUnit.Relative);

        return new IBrush[]
        {
            Gradient(vertical, (3996663375u, 0d), (3861590336u, 1d)),
            Gradient(vertical, (4131802723u, 0d), (3996597840u, 1d)),
            Gradient(vertical, (3928370234u, 0d), (3760137264u, 1d)),
            Solid(3423276823u),
            Solid(1275792916u),
            Gradient(vertical, (3693818175u, 0d), (3525387827u, 1d)),
            Solid(1308622848u),
            Solid(4030020686u),
            Gradient(vertical, (1476395008u, 0d), (469762048u, 0.45), (0u, 1d)),
            Gradient(vertical, (0u, 0d), (469762048u, 0.55), (1476395008u, 1d)),
            Gradient(horizontal, (1409286144u, 0d), (436207616u, 0.45), (0u, 1d)),
            Gradient(horizontal, (0u, 0d), (436207616u, 0.55), (1409286144u, 1d)),
            Solid(2821929288u),
            Solid(2653630784u),
            Solid(1207959552u),
            Solid(4294244090u),
            Solid(4288982719u),
            Solid(1006632960u),
            Solid(1241513984u),
            Solid(1442840576u),
            Solid(2184395080u),
            Solid(3863169887u),
            Solid(3424795224u),
            Solid(520093695u),
            Solid(877445887u),
            Solid(4283220735u),
            Solid(3942672320u),
            Solid(4162484944u),
            Solid(4194325662u),
            Solid(2320286463u),
            Solid(3427582719u),
            Solid(2821995339u),
            Solid(3947122275u),
            Solid(3424926294u),
            Solid(1308622848u),
            Solid(1011663615u),
            Solid(1431094015u),
            Gradient(horizontal, (4283220735u, 0d), (4278219484u, 1d)),
            Gradient(vertical, (4283220735u, 0d), (4278219484u, 1d)),
            Gradient(horizontal, (3427582719u, 0d), (3993006812u, 1d)),
            Solid(810337023u),
            Solid(2001519359u),
            Solid(1716306687u),
            Solid(2857157375u),
            Solid(4289764607u),
            Solid(878196968u),
            Solid(2293275903u),
            Solid(3864541416u),
            Solid(4117647605u),
            Solid(4198901960u),
        };
    }

    /// <summary>
    /// One static template is shared by every control that uses it. Each application calls
    /// BuildOuterBorder and gets its own fresh visual tree.
    /// </summary>
    internal static readonly FuncControlTemplate OuterBorderTemplate =
        new FuncControlTemplate((parent, scope) => BuildOuterBorder(scope));

    /// <summary>
    /// FromUInt32 reads the value as 0xAARRGGBB, so the high byte is alpha. For example, 0xFF000000
    /// is opaque black.
    /// </summary>
    private static IBrush Solid(uint argb)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(argb) };
    }

    /// <summary>
    /// Stop offsets are expected to rise from 0 to 1, as in the three-stop entries 0, 0.45, 1.
    /// </summary>
    private static IBrush Gradient(RelativePoint end, params (uint Argb, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            EndPoint = end
        };
        foreach (var stop in stops)
        {
            brush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(stop.Argb), Offset = stop.Offset });
        }
        return brush;
    }

    private static Control BuildOuterBorder(INameScope scope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        // The registered name must match the Name set above, because parts are looked up by these
        // strings. Renaming one breaks that lookup.
        scope.Register("OuterBorder", outerBorder);
        // Template priority lets a style or local value override this. False lets the child render
        // past the border's bounds.
        outerBorder.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
        outerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        outerBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        outerBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        outerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        outerBorder.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var contentHost = new ContentPresenter();
        outerBorder.Child = contentHost;
        contentHost.Name = "ContentHost";
        scope.Register("ContentHost", contentHost);
        contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        contentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return outerBorder;
    }
}
