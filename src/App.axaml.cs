/*
 * Sets up the Avalonia application. After App.axaml loads, it adds two GlassTile values, fills the
 * Light and Dark theme dictionaries from brush builders, and attaches control templates built in
 * code to named style classes. At desktop start-up it restores the window size and position from
 * text files in the app data folder, hands later size and position changes to the main view
 * model's Publish, and ends a process whose id is stored on disk. Every template follows one
 * shape: a Border named OuterBorder, bound to the templated control's properties, wraps a
 * ContentPresenter. Brush builders and key arrays are matched only by index, so their order is the
 * contract between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using WelnoZa.UI.Views;
using WelnoZa.UI.ViewModels;
namespace WelnoZa.UI;
public partial class App : Application
{
    /// <summary>
    /// The two GlassTile entries are added after the XAML is loaded, because App.axaml replaces
    /// Resources with its own dictionary. The theme dictionaries are then filled from the brush
    /// builders.
    /// </summary>
    public override void Initialize()
    {
        // This load must run first, because RegistraRisorseTema reads and casts the Light and Dark
        // entries of the ThemeDictionaries it provides.
        AvaloniaXamlLoader.Load(this);
        // GlassTile: bordo compatto + angolo arrotondato visibilmente accentato.
        Resources["GlassTileBorderThickness"] = new Thickness(0.9);
        Resources["GlassTileCornerRadius"]    = new CornerRadius(14);
        // Theme resources are written before the templates are attached; the templates look these
        // keys up by name through bindings and resource observables when they are built.
        RegistraRisorseTema();
        RegistraModelliControlli();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets window restore and process handling; other
        // lifetimes go straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Read saved window size
            int savedWidth = 1100;
            int savedHeight = 750;
            // Any I/O or parse exception inside this block falls through to the defaults. The
            // folder is created first so it exists before the files in it are read or published.
            try
            {
                string dataDir = WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath();
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
                string sizePath = Path.Combine(dataDir, "window_size.txt");
                if (File.Exists(sizePath))
                {
                    // Expects exactly "width,height": "1280,800" splits into two parts that both
                    // parse, while "1280,800,1" or "1280x800" keeps the defaults.
                    var parts = (File.ReadAllText(sizePath) ?? "").Trim().Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int parsedWidth) && int.TryParse(parts[1], out int parsedHeight))
                    {
                        // Both sides must lie in 300..10000 inclusive; "200,900" fails on width
                        // and leaves 1100×750.
                        if (parsedWidth >= 300 && parsedWidth <= 10000 && parsedHeight >= 300 && parsedHeight <= 10000)
                        {
                            savedWidth = parsedWidth;
                            savedHeight = parsedHeight;
                        }
                    }
                }
            }
            catch { }

            // The view model is set as DataContext here. Both handlers below read it back from
            // DataContext when the event fires, so they do nothing if it has been replaced by
            // something that is not a MainViewModel.
            var mainWindow = new MainWindow
            {
                DataContext = new MainViewModel(),
                Width = savedWidth,
                Height = savedHeight
            };
            
            // Persist window size
            mainWindow.SizeChanged += (_, _) =>
            {
                var live = mainWindow.DataContext as MainViewModel;
                // Width and Height are rounded to whole numbers, so 1100.6 × 749.4 gives
                // "1101,749". This is the same "width,height" text the start-up code parses.
                live?.Publish(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "window_size.txt", $"{(int)Math.Round(mainWindow.Width)},{(int)Math.Round(mainWindow.Height)}");
            };
            
            // Persist window position through window events
            mainWindow.PositionChanged += (sender, args) =>
            {
                if (sender is MainWindow mw)
                {
                    var live = mw.DataContext as MainViewModel;
                    // Position is passed as raw "X,Y" pixel coordinates, which can be negative. No
                    // range check is applied here or when the position is read back.
                    live?.Publish(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "window_pos.txt", $"{args.Point.X},{args.Point.Y}");
                }
            };

            desktop.MainWindow = mainWindow;
            
            // Read saved window position from disk file and override auto Center position
            var posFile = Path.Combine(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "window_pos.txt");
            // No Trim is needed here: int.TryParse with default styles accepts leading and
            // trailing white space, so "120,80" followed by a newline still parses as 120 and 80.
            if (File.Exists(posFile))
            {
                var pts = File.ReadAllText(posFile)?.Split(',');
                if (pts != null && pts.Length == 2 && int.TryParse(pts[0], out int x) && int.TryParse(pts[1], out int y))
                {
                    // Manual is needed for Position to be honoured; with a centring startup
                    // location the window would be placed automatically instead of at (x, y).
                    mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    mainWindow.Position = new PixelPoint(x, y);
                }
            }
            
            // Close the wrapper process whose id was recorded on disk
            string pidFile = Path.Combine(WelnoZa.Core.Services.PlatformDirectories.GetAppDataPath(), "wrapper_pid.txt");
            // When the file exists, the process with the stored id is ended and the file removed.
            if (File.Exists(pidFile))
            {
                try
                {
                    var pidStr = (File.ReadAllText(pidFile) ?? "").Trim();
                    // Text that is not an integer skips the kill and leaves the file in place.
                    if (int.TryParse(pidStr, out int wrapperPid))
                    {
                        // GetProcessById throws when no process has that id, and Kill can throw as
                        // well. The outer catch swallows both, and in those cases the file is not
                        // deleted, because deletion only follows a successful Kill.
                        using var proc = Process.GetProcessById(wrapperPid);
                        proc.Kill();
                        try { File.Delete(pidFile); } catch { }
                    }
                }
                catch { }
            }
        }

        // Called last, after the main window has been assigned to the lifetime.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builders for the Light theme brushes, one per index. Each call creates a new brush, so
    /// resources built from the same colour, such as Build_1 and Build_4, never share a brush
    /// instance. No builder reads its IServiceProvider argument, which is why RegistraRisorseTema
    /// passes null!.
    /// </summary>
    private static class LightThemeBrushes
    {
        /// <summary>
        /// Color.FromUInt32 reads the value as packed ARGB, with alpha in the top byte.
        /// </summary>
        private static SolidColorBrush CreateSolid(uint color)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(color) };
        }

        private static GradientStop Stop(uint color, double offset)
        {
            return new GradientStop { Color = Color.FromUInt32(color), Offset = offset };
        }

        /// <summary>
        /// The gradient starts at the top-left of the filled area: an end of (0,1) gives a
        /// top-to-bottom gradient and (1,0) a left-to-right one. Stops are added in the order
        /// passed.
        /// </summary>
        private static LinearGradientBrush CreateLinear(double endX, double endY, params GradientStop[] stops)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(endX, endY, RelativeUnit.Relative)
            };
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        /// <summary>
        /// Centre and gradient origin coincide, so the gradient spreads evenly outward from that
        /// point. Radii of 32% of the width and 76% of the height make an ellipse; on a 200×100
        /// tile it reaches 64 px across and 76 px down.
        /// </summary>
        private static RadialGradientBrush CreateRadial(double centerX, double centerY, params GradientStop[] stops)
        {
            RadialGradientBrush brush = new RadialGradientBrush
            {
                Center = new RelativePoint(centerX, centerY, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(centerX, centerY, RelativeUnit.Relative),
                RadiusX = RelativeScalar.Parse("32%"),
                RadiusY = RelativeScalar.Parse("76%")
            };
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        /// <summary>
        /// Build_4..6 repeat the colours of Build_1..3 in the same order.
        /// </summary>
        public static object Build_1(IServiceProvider services) => CreateSolid(4278216640u);

        public static object Build_2(IServiceProvider services) => CreateSolid(4279532244u);

        public static object Build_3(IServiceProvider services) => CreateSolid(4278210456u);

        public static object Build_4(IServiceProvider services) => CreateSolid(4278216640u);

        public static object Build_5(IServiceProvider services) => CreateSolid(4279532244u);

        public static object Build_6(IServiceProvider services) => CreateSolid(4278210456u);

        public static object Build_7(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_8(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_9(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_10(IServiceProvider services) => CreateSolid(1711302592u);

        public static object Build_11(IServiceProvider services) => CreateSolid(3422578624u);

        public static object Build_12(IServiceProvider services) => CreateSolid(3605459708u);

        public static object Build_13(IServiceProvider services) => CreateSolid(4279310886u);

        public static object Build_14(IServiceProvider services) => CreateSolid(1509976000u);

        public static object Build_15(IServiceProvider services) => CreateSolid(3740596220u);

        public static object Build_16(IServiceProvider services) => CreateSolid(618231558u);

        public static object Build_17(IServiceProvider services) => CreateSolid(1725527814u);

        public static object Build_18(IServiceProvider services) => CreateSolid(4288299269u);

        public static object Build_19(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(1459617791u, 0), Stop(922746879u, 1));

        public static object Build_20(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(2197815295u, 0), Stop(1560281087u, 1));

        public static object Build_21(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(822083583u, 0), Stop(520093695u, 1));

        public static object Build_22(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3185317924u, 0), Stop(2594441748u, 1));

        public static object Build_23(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3874498612u, 0), Stop(3434614812u, 1));

        public static object Build_24(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4002810386u, 0), Stop(3732145676u, 1));

        public static object Build_25(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4279534314u, 0), Stop(4278216648u, 1));

        public static object Build_26(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4280980728u, 0), Stop(4278875868u, 1));

        public static object Build_27(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4278214328u, 0), Stop(4278209688u, 1));

        /// <summary>
        /// Build_28 and Build_29 share four stops at offsets 0, 0.38, 0.72 and 1. They differ only
        /// in centre: the top-left corner (0,0) versus the bottom-left corner (0,1).
        /// </summary>
        public static object Build_28(IServiceProvider services) =>
            CreateRadial(0, 0, Stop(3205795583u, 0), Stop(1912633576u, 0.38), Stop(604007124u, 0.72), Stop(26560u, 1));

        public static object Build_29(IServiceProvider services) =>
            CreateRadial(0, 1, Stop(3205795583u, 0), Stop(1912633576u, 0.38), Stop(604007124u, 0.72), Stop(26560u, 1));

        public static object Build_30(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3909091327u, 0), Stop(3605918714u, 1));

        public static object Build_31(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4211081215u, 0), Stop(4007455738u, 1));

        public static object Build_32(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3771261176u, 0), Stop(3501774580u, 1));

        public static object Build_33(IServiceProvider services) => CreateSolid(3269913845u);

        public static object Build_34(IServiceProvider services) => CreateSolid(1285992382u);

        public static object Build_35(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3695924584u, 0), Stop(3527165528u, 1));

        public static object Build_36(IServiceProvider services) => CreateSolid(4127195135u);

        /// <summary>
        /// Build_37 and Build_38 are mirror images: the middle stop sits at 0.45 in one and at 0.55
        /// (1 − 0.45) in the other, with the outer stops swapped, so they pair as top and bottom
        /// edge shading. Build_39 and Build_40 do the same left to right.
        /// </summary>
        public static object Build_37(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(905969664u, 0), Stop(301989888u, 0.45), Stop(0u, 1));

        public static object Build_38(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(0u, 0), Stop(301989888u, 0.55), Stop(905969664u, 1));

        public static object Build_39(IServiceProvider services) =>
            CreateLinear(1, 0, Stop(872415232u, 0), Stop(301989888u, 0.45), Stop(0u, 1));

        public static object Build_40(IServiceProvider services) =>
            CreateLinear(1, 0, Stop(0u, 0), Stop(301989888u, 0.55), Stop(872415232u, 1));

        public static object Build_41(IServiceProvider services) => CreateSolid(1627389951u);

        public static object Build_42(IServiceProvider services) => CreateSolid(2667577343u);

        public static object Build_43(IServiceProvider services) => CreateSolid(2667577343u);

        public static object Build_44(IServiceProvider services) => CreateSolid(3103784959u);
    }

    /// <summary>
    /// Returns the Dark brushes as a flat array indexed like chiaviScure in RegistraRisorseTema.
    /// Its 50 entries match that array's 50 keys, so inserting or removing a brush shifts every
    /// later key onto the wrong brush. Each call creates new brush objects.
    /// </summary>
    internal static IBrush[] CreateDarkThemeBrushes()
    {
        // Relative end points for Gradient: vertical runs top to bottom and horizontal left to
        // right, both from the top-left start that Gradient fixes.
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
    /// A single OuterBorder with ContentHost inside and no clipping, assigned to the "fluent-glass"
    /// button class. As a static readonly field, it is built once and shared by every button given
    /// it.
    /// </summary>
    internal static readonly FuncControlTemplate OuterBorderTemplate =
        new FuncControlTemplate((parent, scope) => BuildOuterBorder(scope));

    private static IBrush Solid(uint argb)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(argb) };
    }

    /// <summary>
    /// Each (Argb, Offset) tuple becomes one stop, in order; offsets are fractions of the 0..1 line
    /// from start to end.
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

    /// <summary>
    /// Registering both parts in the name scope makes OuterBorder and ContentHost resolvable by
    /// name inside each control's template. Each TemplateBinding forwards the templated control's
    /// value, so the background, border, corner radius and padding set on the button appear on this
    /// border.
    /// </summary>
    private static Control BuildOuterBorder(INameScope scope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        scope.Register("OuterBorder", outerBorder);
        // A value set at Template priority outranks ordinary style setters but yields to local
        // values and style triggers.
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
        // ContentTemplate and both content alignments are forwarded too, so a button's
        // HorizontalContentAlignment positions its content inside this presenter.
        contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        contentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return outerBorder;
    }

    /// <summary>
    /// Templates for rounded content containers: an inner clipped border holding the
    /// content, optionally wrapped in a border that casts a drop shadow.
    /// </summary>
    private static class ContentHostTemplates
    {
        /// <summary>
        /// Each property holds one template object. The shadow text is captured and parsed with
        /// BoxShadows.Parse each time the template is applied to a control.
        /// </summary>
        public static FuncControlTemplate AccentShadow { get; } = Shadowed("0 2 8 0 #5C0067C0");

        public static FuncControlTemplate SoftShadow { get; } = Shadowed("0 2 6 0 #26000000");

        public static FuncControlTemplate MediumShadow { get; } = Shadowed("0 2 6 0 #2E000000");

        public static FuncControlTemplate StrongShadow { get; } = Shadowed("0 3 10 0 #30000000");

        public static FuncControlTemplate BorderedUnclipped { get; } = Bordered(false);

        public static FuncControlTemplate BorderedClipped { get; } = Bordered(true);

        /// <summary>
        /// Builds two layers. An outer Border carries the box shadow and binds only the corner
        /// radius. Inside it, OuterBorder paints the background and clips the content to its
        /// rounded corners. The control's border brush and thickness are not bound here, so they do
        /// not show.
        /// </summary>
        private static FuncControlTemplate Shadowed(string shadow) =>
            new FuncControlTemplate((_, scope) =>
            {
                var shadowBorder = new Border();
                shadowBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                shadowBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse(shadow), BindingPriority.Template);

                var outerBorder = new Border { Name = "OuterBorder" };
                scope.Register("OuterBorder", outerBorder);
                outerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                outerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                outerBorder.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                outerBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
                outerBorder.Child = CreateContentHost(scope);

                shadowBorder.Child = outerBorder;
                return shadowBorder;
            });

        /// <summary>
        /// Same structure without the shadow wrapper. clipToBounds decides whether content can
        /// paint beyond the rounded border; BorderedClipped passes true.
        /// </summary>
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

        /// <summary>
        /// Shared by both template kinds, so every control given one of these templates exposes a
        /// part named ContentHost.
        /// </summary>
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

    /// <summary>
    /// Each of these properties holds one template built once. CenteredShadowContentTemplate and
    /// SecondaryCenteredShadowContentTemplate come from the same builder but are separate objects,
    /// assigned to different button classes in RegistraModelliControlli.
    /// </summary>
    internal static FuncControlTemplate AcrylicWindowTemplate { get; } = new(BuildAcrylicWindowFrame);

    internal static FuncControlTemplate ContentHostTemplate { get; } = new(BuildContentHost);

    internal static FuncControlTemplate AccentShadowContentHostTemplate { get; } = new(BuildAccentShadowContentHost);

    internal static FuncControlTemplate CenteredShadowContentTemplate { get; } = new(BuildCenteredShadowContent);

    internal static FuncControlTemplate SecondaryCenteredShadowContentTemplate { get; } = new(BuildCenteredShadowContent);

    /// <summary>
    /// Layers two siblings in a Panel: the acrylic backdrop first, so it is drawn behind, and
    /// OuterBorder with the content on top. Both use a fixed radius of 16 instead of the control's
    /// CornerRadius, so the two shapes line up.
    /// </summary>
    private static Control BuildAcrylicWindowFrame(TemplatedControl templatedParent, INameScope nameScope)
    {
        var panel = new Panel();

        var acrylicBorder = new ExperimentalAcrylicBorder();
        panel.Children.Add(acrylicBorder);
        acrylicBorder.SetValue(ExperimentalAcrylicBorder.CornerRadiusProperty, new CornerRadius(16), BindingPriority.Template);
        // The backdrop is excluded from hit testing, so it never takes pointer input.
        acrylicBorder.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

        var material = new ExperimentalAcrylicMaterial();
        material.SetValue(ExperimentalAcrylicMaterial.BackgroundSourceProperty, AcrylicBackgroundSource.Digger, BindingPriority.Template);
        // Tint, opacities and fallback colour come from resources looked up from acrylicBorder.
        // RegistraRisorseTema writes all four keys into both theme dictionaries, so these values
        // follow the active theme variant.
        material.Bind(ExperimentalAcrylicMaterial.TintColorProperty, acrylicBorder.GetResourceObservable("Win11AcrylicControlTintColor"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.TintOpacityProperty, acrylicBorder.GetResourceObservable("Win11ControlTintOpacity"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.MaterialOpacityProperty, acrylicBorder.GetResourceObservable("Win11ControlMaterialOpacity"), BindingPriority.Template);
        material.Bind(ExperimentalAcrylicMaterial.FallbackColorProperty, acrylicBorder.GetResourceObservable("Win11MicaAltControlFallbackColor"), BindingPriority.Template);
        acrylicBorder.SetValue(ExperimentalAcrylicBorder.MaterialProperty, material, BindingPriority.Template);

        var outerBorder = new Border { Name = "OuterBorder" };
        panel.Children.Add(outerBorder);
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        // Clipping keeps the content inside the same 16-pixel rounding as the backdrop.
        outerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(16), BindingPriority.Template);
        outerBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        var contentHost = new ContentPresenter { Name = "ContentHost" };
        outerBorder.Child = contentHost;
        nameScope.Register("ContentHost", contentHost);
        BindToTemplate(contentHost, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        // Content is always centred here; the control's own content alignment and its
        // ContentTemplate are not forwarded.
        contentHost.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        contentHost.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        return panel;
    }

    /// <summary>
    /// Forwards background, corner radius and padding only; the control's border brush and
    /// thickness are not drawn by this template.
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

    /// <summary>
    /// Like BuildContentHost, but it also forwards the border brush and thickness and adds a fixed
    /// shadow. ClipToBounds is left at its default. Assigned to the "fluent-danger" and
    /// "card-acrylic-danger" classes.
    /// </summary>
    private static Control BuildAccentShadowContentHost(TemplatedControl templatedParent, INameScope nameScope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        BindToTemplate(outerBorder, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        BindToTemplate(outerBorder, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);
        // BoxShadows.Parse accepts a comma-separated list, so this border draws two shadows
        // together.
        outerBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 3 10 0 #48C81420, 0 1 3 0 #260F172A"), BindingPriority.Template);

        outerBorder.Child = BuildNamedContentHost(nameScope);
        return outerBorder;
    }

    /// <summary>
    /// Unlike the ContentHost builders, the presenter here is unnamed and unregistered, and padding
    /// is not forwarded. The presenter itself is centred rather than its content, so it sizes to
    /// the content and sits in the middle of the border.
    /// </summary>
    private static Control BuildCenteredShadowContent(TemplatedControl templatedParent, INameScope nameScope)
    {
        var outerBorder = new Border { Name = "OuterBorder" };
        nameScope.Register("OuterBorder", outerBorder);
        BindToTemplate(outerBorder, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(outerBorder, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(outerBorder, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        BindToTemplate(outerBorder, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        outerBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 2 6 0 #66000000"), BindingPriority.Template);

        var presenter = new ContentPresenter();
        outerBorder.Child = presenter;
        BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        return outerBorder;
    }

    /// <summary>
    /// Shared by BuildContentHost and BuildAccentShadowContentHost, so both expose ContentHost with
    /// content, template and both alignments forwarded.
    /// </summary>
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
    /// The target follows the templated control's source property through a TemplateBinding.
    /// </summary>
    private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty targetProperty, AvaloniaProperty sourceProperty)
    {
        target.Bind(targetProperty, new TemplateBinding(sourceProperty));
    }

    /// <summary>Interruttore a pillola: traccia con pomello animato.</summary>
    internal static Control BuildPillToggle(INameScope scope)
    {
        // The track is 44×24 with radius 12, half its height, which gives fully round ends. Its
        // fill and stroke come from theme resources and blend over 160 ms when they change.
        var track = new Border
        {
            Name         = "PillTrack",
            Width        = 44,
            Height       = 24,
            CornerRadius = new CornerRadius(12),
        };
        scope.Register("PillTrack", track);
        // Resource observables are used rather than fixed brushes, so the track follows theme
        // switches. RegistraRisorseTema fills both keys in the Light and Dark dictionaries.
        track.Bind(Border.BackgroundProperty,  track.GetResourceObservable("Win11ControlFillBrush"));
        track.Bind(Border.BorderBrushProperty, track.GetResourceObservable("Win11ControlStrokeBrush"));
        track.BorderThickness = new Thickness(1);
        track.Transitions = new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty,  Duration = TimeSpan.FromMilliseconds(160) },
            new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(160) },
        };

        // 42×22 is the track size minus the 1-pixel border on each side, so canvas coordinates
        // start just inside the border.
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
        // A 16-pixel knob on a 22-pixel canvas is centred vertically by a top of 3: (22 − 16) / 2
        // = 3. A left of 3 places it at the start; the mirrored position at the far end would be
        // 42 − 16 − 3 = 23.
        Canvas.SetLeft(knob, 3);
        Canvas.SetTop(knob, 3);
        // In Light this key holds the WinTextMuted resource; in Dark it holds a brush from
        // CreateDarkThemeBrushes.
        knob.Bind(Border.BackgroundProperty, knob.GetResourceObservable("Win11TextSecondaryBrush"));
        knob.BoxShadow = BoxShadows.Parse("0 1 3 0 #38000000");
        // These transitions animate changes that other code or styles make to the knob's left
        // offset, width and fill; this builder sets only the starting state.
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
        // Shares CreateOuterBorder with the animated variant. The presenter is unnamed and only
        // Content is forwarded, so the control's ContentTemplate and content alignment are ignored
        // and the content is always centred.
        var border = CreateOuterBorder(scope);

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
        // Background changes fade over 120 ms.
        border.Transitions = new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(120) },
        };

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The presenter's own alignment is bound to the control's content alignment. With Stretch
        // the presenter fills the border; with Left it shrinks to its content at the left edge.
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty,   new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }

    /// <summary>
    /// Registers and returns OuterBorder with background, border, corner radius and padding
    /// forwarded; callers add the child and any transitions.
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

    /// <summary>
    /// Fills the Light and Dark theme dictionaries of App.axaml from the brush builders. The
    /// builders have no keys, so each key below sits at the position of its brush:
    /// LightThemeBrushes.Build_N is the Light set, CreateDarkThemeBrushes() the Dark set. A null key
    /// leaves that brush out. Light keys the builders do not have reuse a brush of the same role.
    /// </summary>
    private void RegistraRisorseTema()
    {
        // Both lookups rely on App.axaml declaring Light and Dark theme dictionaries.
        var chiaro = (ResourceDictionary)Resources.ThemeDictionaries[ThemeVariant.Light];
        var scuro = (ResourceDictionary)Resources.ThemeDictionaries[ThemeVariant.Dark];

        Func<IServiceProvider, object>[] costruttoriChiari =
        {
            LightThemeBrushes.Build_1, LightThemeBrushes.Build_2, LightThemeBrushes.Build_3, LightThemeBrushes.Build_4,
            LightThemeBrushes.Build_5, LightThemeBrushes.Build_6, LightThemeBrushes.Build_7, LightThemeBrushes.Build_8,
            LightThemeBrushes.Build_9, LightThemeBrushes.Build_10, LightThemeBrushes.Build_11, LightThemeBrushes.Build_12,
            LightThemeBrushes.Build_13, LightThemeBrushes.Build_14, LightThemeBrushes.Build_15, LightThemeBrushes.Build_16,
            LightThemeBrushes.Build_17, LightThemeBrushes.Build_18, LightThemeBrushes.Build_19, LightThemeBrushes.Build_20,
            LightThemeBrushes.Build_21, LightThemeBrushes.Build_22, LightThemeBrushes.Build_23, LightThemeBrushes.Build_24,
            LightThemeBrushes.Build_25, LightThemeBrushes.Build_26, LightThemeBrushes.Build_27, LightThemeBrushes.Build_28,
            LightThemeBrushes.Build_29, LightThemeBrushes.Build_30, LightThemeBrushes.Build_31, LightThemeBrushes.Build_32,
            LightThemeBrushes.Build_33, LightThemeBrushes.Build_34, LightThemeBrushes.Build_35, LightThemeBrushes.Build_36,
            LightThemeBrushes.Build_37, LightThemeBrushes.Build_38, LightThemeBrushes.Build_39, LightThemeBrushes.Build_40,
            LightThemeBrushes.Build_41, LightThemeBrushes.Build_42, LightThemeBrushes.Build_43, LightThemeBrushes.Build_44,
        };
        // Build_1..29 are the Light values of the keys whose Dark values App.axaml holds, in the
        // same order; Build_30.. run parallel to the first Dark brushes.
        string?[] chiaviChiare =
        {
            "WinBlue", "WinBlueHover", "WinBluePressed", "WinBlueFocus", "WinBlueLight", "WinBlueDark",
            "WinButtonText", "WinButtonTextHover", "WinButtonTextPressed", "WinCyanGlow", "WinCyanStrong",
            "WinTooltipBackground", "WinTooltipText", "WinTooltipBorder", "WinFlyoutBackground",
            "WinWarningSubtle", "WinWarningBorder", "WinWarningText",
            "WinCardGradient", "WinCardGradientHover", "WinCardGradientPressed",
            "WinDangerGradient", "WinDangerGradientHover", "WinDangerGradientPressed",
            "WinPrimaryGradient", "WinPrimaryGradientHover", "WinPrimaryGradientPressed",
            "GlassCornerHighlightBrush", "GlassCornerShadowBrush",
            "Win11GlassButtonBrush", "Win11GlassButtonHoverBrush", "Win11GlassButtonPressedBrush",
            "Win11ControlFillBrush", "Win11ControlStrokeBrush", null, "Win11FlyoutPopupBrush",
            "Win11ScrollShadowTopBrush", "Win11ScrollShadowBottomBrush", null, null,
            "Win11CardStrokeBrush", null, null, null,
        };
        // The loop bound comes from the builders, and chiaviChiare is read at the same index, so
        // both arrays must keep the same length (44 each). A null key skips calling that builder,
        // so Build_35, Build_39, Build_40, Build_42, Build_43 and Build_44 are never called.
        for (int i = 0; i < costruttoriChiari.Length; i++)
        {
            if (chiaviChiare[i] is { } chiave)
                chiaro[chiave] = costruttoriChiari[i](null!);
        }
        // Keys the Light builders lack get brushes of the same role: a fresh Build_13 brush for
        // primary text, and the top-level WinTextMuted and WinDivider resources for secondary text
        // and dividers.
        chiaro["Win11TextPrimaryBrush"] = LightThemeBrushes.Build_13(null!);
        chiaro["Win11TextSecondaryBrush"] = Resources["WinTextMuted"];
        chiaro["Win11DividerBrush"] = Resources["WinDivider"];
        // Each call builds a separate brush, so Win11AccentBrush and Win11AccentButtonBrush start
        // with the same colour but are distinct objects.
        chiaro["Win11AccentBrush"] = LightThemeBrushes.Build_1(null!);
        chiaro["Win11AccentButtonBrush"] = LightThemeBrushes.Build_1(null!);
        chiaro["Win11AccentButtonHoverBrush"] = LightThemeBrushes.Build_2(null!);
        chiaro["Win11AccentButtonPressedBrush"] = LightThemeBrushes.Build_3(null!);
        chiaro["Win11AccentStrokeHoverBrush"] = LightThemeBrushes.Build_10(null!);
        chiaro["Win11AccentStrokePressedBrush"] = LightThemeBrushes.Build_11(null!);

        // Indexed against CreateDarkThemeBrushes(): 50 keys for 50 brushes, with null marking
        // brushes that are left out.
        string?[] chiaviScure =
        {
            "Win11GlassButtonBrush", "Win11GlassButtonHoverBrush", "Win11GlassButtonPressedBrush",
            "Win11ControlFillBrush", "Win11ControlStrokeBrush", null, null, "Win11FlyoutPopupBrush",
            "Win11ScrollShadowTopBrush", "Win11ScrollShadowBottomBrush", null, null,
            "Win11CardStrokeBrush", null, null, "Win11TextPrimaryBrush", "Win11TextSecondaryBrush",
            null, null, null, null, null, null, "Win11DividerBrush", null,
            "Win11AccentBrush", "Win11AccentButtonBrush", "Win11AccentButtonHoverBrush", "Win11AccentButtonPressedBrush",
            "Win11AccentStrokeHoverBrush", "Win11AccentStrokePressedBrush", null, null, null, null,
            "Win11AccentTrackBrush", "Win11AccentTrackBorderBrush",
            "Win11AccentSliderFillHBrush", "Win11AccentSliderFillVBrush", "Win11AccentZoomFillBrush",
            "Win11AccentSoftBgBrush", "Win11AccentSoftBorderBrush", "Win11AccentSelectionBrush", "Win11AccentDashedStrokeBrush",
            "WinPurple", "WinPurpleSubtle", "WinPurpleBorder", "WinPurpleStrong", "WinPurpleHover", "WinPurplePressed",
        };
        var pennelliScuri = CreateDarkThemeBrushes();
        // The loop runs over the brushes and reads chiaviScure at the same index, so the key array
        // must be at least as long as the brush array.
        for (int i = 0; i < pennelliScuri.Length; i++)
        {
            if (chiaviScure[i] is { } chiave)
                scuro[chiave] = pennelliScuri[i];
        }

        // The acrylic frame (AcrylicWindowTemplate) is tinted with the popup surface colour.
        foreach (var dizionario in new[] { chiaro, scuro })
        {
            // This cast needs Win11FlyoutPopupBrush to be a solid brush in both dictionaries. It
            // is Build_36 in Light and the eighth Dark brush, both solid; remapping either key
            // onto a gradient would make this cast throw at start-up.
            var superficie = ((ISolidColorBrush)dizionario["Win11FlyoutPopupBrush"]!).Color;
            dizionario["Win11AcrylicControlTintColor"] = superficie;
            dizionario["Win11MicaAltControlFallbackColor"] = superficie;
            // Plain double values, picked up by the acrylic material bindings in
            // BuildAcrylicWindowFrame through their resource keys.
            dizionario["Win11ControlTintOpacity"] = 0.8;
            dizionario["Win11ControlMaterialOpacity"] = 0.6;
        }
    }

    /// <summary>
    /// Gives the style classes of App.axaml the control templates of the template builders.
    /// Added after App.axaml's styles, which set the colours these templates bind to.
    /// </summary>
    private void RegistraModelliControlli()
    {
        // Each call appends one style that matches controls of exactly type T carrying the class.
        // It comes after the App.axaml styles, and its only setter replaces Template.
        void Modello<T>(string classe, IControlTemplate modello) where T : TemplatedControl =>
            Styles.Add(new Style(x => x.OfType<T>().Class(classe))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, modello) },
            });

        // Two template instances are created here, each shared by every class passed it; animato
        // serves both menu-item classes.
        var centrato = new FuncControlTemplate((_, scope) => BuildOuterBorderCentered(scope));
        var animato = new FuncControlTemplate((_, scope) => BuildOuterBorderAnimated(scope));
        // Several classes share one template object, so changing ContentHostTemplates.AccentShadow
        // affects both "fluent-accent" and "link-active-btn".
        Modello<Button>("fluent-glass", OuterBorderTemplate);
        Modello<Button>("fluent-accent", ContentHostTemplates.AccentShadow);
        Modello<Button>("link-active-btn", ContentHostTemplates.AccentShadow);
        Modello<Button>("fluent-danger", AccentShadowContentHostTemplate);
        Modello<Button>("card-acrylic-danger", AccentShadowContentHostTemplate);
        Modello<Button>("card-acrylic", ContentHostTemplates.BorderedClipped);
        Modello<Button>("drawer-copies-btn", ContentHostTemplates.SoftShadow);
        Modello<Button>("page-mini-action", CenteredShadowContentTemplate);
        Modello<Button>("page-mini-action-danger", SecondaryCenteredShadowContentTemplate);
        Modello<Button>("preset-chip-del", centrato);
        Modello<Button>("fluent-menu-item", animato);
        Modello<Button>("preset-menu-item", animato);
        // The only entry that is not a Button: flyout presenters with this class get the acrylic
        // frame.
        Modello<FlyoutPresenter>("fluent-preset-flyout", AcrylicWindowTemplate);
    }
}
