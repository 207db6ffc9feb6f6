/*
 * Provides a shared base for borderless modal windows that are transparent, hidden from the
 * taskbar, not resizable and centred on their owner. On Opened it applies the acrylic effect and
 * positions the window over its owner twice: once right away, and again after layout at Loaded
 * priority so the measured size is used. A theme change applies the effect again.
 * ApplyTransientAcrylic asks for platform blur on Windows 11 and then paints the subclass's
 * AcrylicSurfaceBorder according to whether blur took effect. Subclasses set that border and call
 * AttachHeaderDrag or AttachResizeHandle on their own controls. The class also exposes a static
 * inset shadow and a helper that gives a control animated transforms.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

/// <summary>Base modale condivisa: acrilico Win11 + angoli 8px + shadow + drag.</summary>
public class AcrylicModalWindow : Window
{
    /// <summary>
    /// Two inset shadows combined into one value: a dark one offset 1.5 to the right and a light
    /// one offset 1 to the left.
    /// </summary>
    internal static readonly BoxShadows VertTrackInsetShadow = new(
            new BoxShadow
            {
                IsInset = true,
                OffsetX = 1.5,
                OffsetY = 0,
                Blur = 3.5,
                Spread = 0.2,
                Color = Color.FromArgb(68, 15, 23, 42),
            },
            new BoxShadow[]
            {
                new BoxShadow
                {
                    IsInset = true,
                    OffsetX = -1.0,
                    OffsetY = 0,
                    Blur = 2.0,
                    Spread = 0,
                    Color = Color.FromArgb(80, 255, 255, 255),
                },
            });

    /// <summary>
    /// Set by subclasses to the border that carries the visible surface. While it is null,
    /// ApplyTransientAcrylic still sets transparency but paints no background.
    /// </summary>
    protected Border? AcrylicSurfaceBorder { get; set; }

    public AcrylicModalWindow()
    {
        Classes.Add("acrylic-modal");
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Opened += (_, _) =>
        {
            ApplyTransientAcrylic();
            if (WindowStartupLocation == WindowStartupLocation.CenterOwner
                && Owner is Window ownerWin)
            {
                CenterOnOwner(ownerWin);
                // The first call may rely on fallback sizes; this queued call runs after layout,
                // when Bounds holds the real size.
                Dispatcher.UIThread.Post(() => CenterOnOwner(ownerWin), DispatcherPriority.Loaded);
            }
        };
        // Cambio tema → ActualThemeVariantChanged → riapplica l'acrilico
        ActualThemeVariantChanged += (_, _) => ApplyTransientAcrylic();
    }

    internal void CenterOnOwner(Window ownerWin)
    {
        // A minimized owner has no usable bounds, so the current position is kept.
        if (ownerWin == null || ownerWin.WindowState == WindowState.Minimized) return;

        // Sizes are in device-independent units but Position is in physical pixels, so offsets are
        // scaled. For example, an owner 1300 wide, a dialog 440 wide and a scale of 1.5 give an X
        // offset of round((1300-440)*0.5*1.5) = 645 pixels.
        double scale = ownerWin.RenderScaling > 0.1 ? ownerWin.RenderScaling : 1.0;
        // Each owner dimension falls back from Bounds to an explicit Width or Height, then to 1300
        // by 900, whenever a value is NaN or too small.
        double winW = ownerWin.Bounds.Width  > 100 ? ownerWin.Bounds.Width  : (!double.IsNaN(ownerWin.Width)  && ownerWin.Width  > 100 ? ownerWin.Width  : 1300);
        double winH = ownerWin.Bounds.Height > 100 ? ownerWin.Bounds.Height : (!double.IsNaN(ownerWin.Height) && ownerWin.Height > 100 ? ownerWin.Height : 900);

        // Dimensioni del popup (in DIP logici)
        double modW = Bounds.Width > 80 ? Bounds.Width : (!double.IsNaN(Width) && Width > 80 ? Width : (DesiredSize.Width > 80 ? DesiredSize.Width : 440));
        // For the dialog, DesiredSize is tried after Width and Height. With Bounds height 0, a NaN
        // Height and a DesiredSize height of 0, the height becomes 190.
        double modH = Bounds.Height > 40 ? Bounds.Height : (!double.IsNaN(Height) && Height > 40 ? Height : (DesiredSize.Height > 40 ? DesiredSize.Height : 190));

        int newX = ownerWin.Position.X + (int)Math.Round((winW - modW) * 0.5 * scale);
        int newY = ownerWin.Position.Y + (int)Math.Round((winH - modH) * 0.5 * scale);

        // Clamp entro il working area dello schermo corrente
        var screen = ownerWin.Screens.ScreenFromWindow(ownerWin);
        // If no screen is found, the unclamped position is used.
        if (screen != null)
        {
            var wa = screen.WorkingArea;
            int modWpx = (int)Math.Round(modW * scale);
            int modHpx = (int)Math.Round(modH * scale);
            // The upper bound is never below the working-area origin, so a dialog larger than the
            // screen is pinned to the top-left edge instead of making Math.Clamp throw because max
            // is less than min.
            newX = Math.Clamp(newX, wa.X, Math.Max(wa.X, wa.Right  - modWpx));
            newY = Math.Clamp(newY, wa.Y, Math.Max(wa.Y, wa.Bottom - modHpx));
        }

        Position = new PixelPoint(newX, newY);
    }

    /// <summary>
    /// Replaces the knob's RenderTransform with a centred group of a scale and a translate, each
    /// with a cubic ease-out transition: 140 ms for scale and 120 ms for translate. Setting X, Y,
    /// ScaleX or ScaleY on the returned objects then animates instead of jumping.
    /// </summary>
    internal static (TranslateTransform translate, ScaleTransform scale) CreaTrasformazioniCalamitaPallino(
        Control knob)
    {
        var translate = new TranslateTransform(0, 0);
        translate.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.XProperty,
                Duration = TimeSpan.FromMilliseconds(120),
                Easing = new CubicEaseOut(),
            },
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = TimeSpan.FromMilliseconds(120),
                Easing = new CubicEaseOut(),
            },
        };

        var scale = new ScaleTransform(1, 1);
        scale.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = ScaleTransform.ScaleXProperty,
                Duration = TimeSpan.FromMilliseconds(140),
                Easing = new CubicEaseOut(),
            },
            new DoubleTransition
            {
                Property = ScaleTransform.ScaleYProperty,
                Duration = TimeSpan.FromMilliseconds(140),
                Easing = new CubicEaseOut(),
            },
        };

        // Scale is added before translate, so the offset is applied after scaling and is not
        // itself scaled.
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(translate);

        knob.RenderTransformOrigin = RelativePoint.Center;
        knob.RenderTransform = group;

        return (translate, scale);
    }

    /// <summary>Applica effetto acrilico/vetro Win11 (popup trasparente + HWND blur) e aggiorna lo sfondo della cornice interna.</summary>
    public void ApplyTransientAcrylic()
    {
        // Follows the application's theme when an application exists, otherwise this window's own
        // theme.
        bool isDark = (Application.Current?.ActualThemeVariant ?? ActualThemeVariant)
            == ThemeVariant.Dark;
        // Build 22000 is the first Windows 11 build; older systems only ask for plain
        // transparency.
        bool isWin11 = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);

        Background = Brushes.Transparent;
        TransparencyLevelHint = isWin11
        ?   [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur, WindowTransparencyLevel.Transparent]
        :   [WindowTransparencyLevel.Transparent];

        // Treats blur as in effect if Avalonia granted a blur level or the native call on the
        // window handle succeeds, and passes that result with the theme to the brush factory.
        void applica()
        {
            bool hwndApplicato = false;
            if (isWin11)
            {
                hwndApplicato = ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur
                             || ActualTransparencyLevel == WindowTransparencyLevel.Blur;
                if (TryGetPlatformHandle() is { } plat
                    && plat.Handle != IntPtr.Zero
                    && WindowsAcrylicPopup.EnableAcrylic(plat.Handle, isDark))
                {
                    hwndApplicato = true;
                }
            }

            if (AcrylicSurfaceBorder != null)
                AcrylicSurfaceBorder.Background = MainWindow.CreaBrushSuperficiePopupUnificata(hwndApplicato, isDark);
        }

        applica();
        // Runs again at Render priority, after the transparency hint has had a chance to apply, so
        // the granted level and the handle are read a second time.
        Dispatcher.UIThread.Post(applica, DispatcherPriority.Render);
    }

    protected void AttachHeaderDrag(Control dragArea)
    {
        dragArea.PointerPressed += (_, e) =>
        {
            // Only a left press starts a move, and not when it comes from an interactive control,
            // so those controls inside the header keep working.
            if (!e.GetCurrentPoint(dragArea).Properties.IsLeftButtonPressed) return;
            if (IsInteractiveSource(e.Source as Visual)) return;
            BeginMoveDrag(e);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Uses the same left-button filter as the header drag but has no interactive-control check,
    /// and resizes from the given edge.
    /// </summary>
    protected void AttachResizeHandle(Control handle, WindowEdge edge)
    {
        handle.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            BeginResizeDrag(edge, e);
            e.Handled = true;
        };
    }

    private static bool IsInteractiveSource(Visual? src)
    {
        // Walks from the pressed element through all its visual ancestors, so a press on content
        // inside a button still counts as the button.
        for (Visual? v = src; v != null; v = v.GetVisualParent())
        {
            if (v is Button or TextBox or CheckBox or ComboBox or Slider) return true;
        }
        return false;
    }
}
