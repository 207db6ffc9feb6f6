using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelnoZa.App;
using WelnoZa.UI;
using WelnoZa.UI.Controls;

namespace WelnoZa.UI.Views;

public partial class SettingsWindow : AcrylicModalWindow
{
    /// <summary>
    /// Seleziona la scheda attiva e aggiorna pannelli, navigazione e indicatori visivi.
    /// </summary>
    private void SelezionaScheda(int tabIdx)
    {
        // Out-of-range input is pinned to the nearest section: -3 selects appearance, 9 selects
        // changelog, so exactly one panel stays visible.
        _activeTabIndex = Math.Clamp(tabIdx, 0, 4);
        // Cancels any preset drag first, since hiding the presets panel would otherwise leave the
        // drag pending.
        AnnullaDragPreset();

        TabPanelAspetto.IsVisible     = _activeTabIndex == 0;
        TabPanelImpaginazione.IsVisible = _activeTabIndex == 1;
        TabPanelPreset.IsVisible      = _activeTabIndex == 2;
        TabPanelMemoria.IsVisible     = _activeTabIndex == 3;
        TabPanelChangelog.IsVisible   = _activeTabIndex == 4;

        BtnNavAspetto.Classes.Set("nav-active", _activeTabIndex == 0);
        BtnNavImpaginazione.Classes.Set("nav-active", _activeTabIndex == 1);
        BtnNavPreset.Classes.Set("nav-active", _activeTabIndex == 2);
        BtnNavMemoria.Classes.Set("nav-active", _activeTabIndex == 3);
        BtnNavChangelog.Classes.Set("nav-active", _activeTabIndex == 4);

        IndNavAspetto.Opacity      = _activeTabIndex == 0 ? 1d : 0d;
        IndNavImpaginazione.Opacity = _activeTabIndex == 1 ? 1d : 0d;
        IndNavPreset.Opacity       = _activeTabIndex == 2 ? 1d : 0d;
        IndNavMemoria.Opacity      = _activeTabIndex == 3 ? 1d : 0d;
        IndNavChangelog.Opacity    = _activeTabIndex == 4 ? 1d : 0d;

        // Each newly shown section starts scrolled to the top.
        SettingsScrollViewer.Offset = new Avalonia.Vector(0, 0);
        // Posted at Loaded priority so the slider refresh runs after layout of the newly visible
        // panel, not while it is still unmeasured.
        Dispatcher.UIThread.Post(AggiornaSliderImpostazioni, DispatcherPriority.Loaded);
    }
}
