using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using WelnoZa.UI.Interop;


namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    // ── Tema, accento, HDR: stato ────────────────────────────────────────────

    // Static copies for the static popup/colour helpers, which run without a window instance.
    private static Color _activeAccentForPopups = Color.FromRgb(0x00, 0x67, 0xC0);
    private static bool _hdrCompActiveStatic;
    private static bool _tooltipAndFlyoutAcrylicRegistered;
    private bool _hdrCompensationActive;
    private bool _hdrDetectedOnMonitor;
    private bool _nativeHdrGpuForkAvailable;
    private bool _nativeHdrGpuForkEnabled;
    private DispatcherTimer? _hdrPositionDebounceTimer;

    // ── Callback drop file esterni ───────────────────────────────────────────

    private void AccodaPercorsiEsterni(IReadOnlyList<string> paths, bool portaInPrimoPiano)
    {
        // Once the window is closing, drops are ignored, so no new timer is created that could
        // fire after teardown.
        if (_windowClosing)
            return;

        if (portaInPrimoPiano)
            PortaFinestraInPrimoPiano();

        if (paths.Count > 0)
        {
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                // Duplicates are compared case-insensitively against paths already pending, not
                // against files already loaded. The same file dropped twice within one batch
                // window is queued once.
                if (_pendingExternalPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    continue;
                _pendingExternalPaths.Add(path);
            }
        }

        // An empty or all-blank drop with nothing pending starts no timer. Paths still pending
        // from an earlier call do restart the wait.
        if (_pendingExternalPaths.Count == 0)
            return;

        // Aspetta un attimo per raccogliere i path XDND ancora in arrivo:
        // riduce i cicli "aggiungi -> aggiorna coda -> aggiungi altri".
        _externalPathsBatchTimer?.Stop();
        var batchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _externalPathsBatchTimer = batchTimer;
        // Each call stops the previous timer and starts a new one, so a stream of drops restarts
        // the 220 ms wait and the batch fires once, after the last drop. The old timer's handler
        // stays attached but never runs again once stopped.
        batchTimer.Tick += async (_, _) =>
        {
            batchTimer.Stop();

            if (_windowClosing || _pendingExternalPaths.Count == 0)
                return;

            // While a load is running or an external drag is still being absorbed, the batch waits
            // and retries every 180 ms. Paths keep piling up in the pending list and nothing is
            // lost or loaded twice.
            if (_caricamentoAttivo || _extDragAbsorbing)
            {
                batchTimer.Interval = TimeSpan.FromMilliseconds(180);
                batchTimer.Start();
                return;
            }

            // The pending list is copied and cleared before the await, so paths dropped during
            // expansion start a new batch instead of changing the one being expanded.
            var batch = new List<string>(_pendingExternalPaths);
            _pendingExternalPaths.Clear();

            // Expansion runs off the UI thread. After the await the handler is back on the
            // dispatcher, so the fields it reads next are touched only from the UI thread.
            var espansi = await Task.Run(() => EspandiPercorsiSupportati(batch));
            // The closing flag is checked again because the window may have started closing during
            // the background expansion.
            if (espansi.Count > 0 && !_windowClosing)
            {
                // Se la finestra impostazioni è aperta, chiudila prima di procedere.
                if (_activeSettingsWindow is not null)
                    _activeSettingsWindow.Close();

                // Drop-style progress is used only if the queue was empty before this load.
                await CaricaPercorsiSupportatiAsync(espansi, usaDropProgress: _coda.Count == 0);
            }
        };
        _externalPathsBatchTimer.Start();
    }
    /// <summary>
    /// Statico: applica la compensazione gamma 2.2 solo se la compensazione HDR è attiva.
    /// </summary>
    internal static Avalonia.Media.Color CompensaColoreHdrStatic(Avalonia.Media.Color c)
    {
        // The static flag lets static code and render paths read the compensation state without a
        // window instance. It is written together with the instance flag in
        // AggiornaStatoHdrMonitor.
        if (!_hdrCompActiveStatic) return c; // nessuna compensazione attiva
        return WindowsHdrMonitor.CompensaColoreGamma22(c);
    }

    /// <summary>
    /// Builds a new object for each supported type, so the snapshot and the live theme never share
    /// a brush instance. Unsupported types are returned as they are, uncloned. Gradient clones copy
    /// only the listed properties plus the stops, with each stop's offset kept and only its colour
    /// compensated.
    /// </summary>
    private static object ClonaRisorsaConCompensazioneHdr(object value, bool compensa)
    {
        switch (value)
        {
            case Avalonia.Media.Color color:
                return compensa ? WindowsHdrMonitor.CompensaColoreGamma22(color) : color;

            case Avalonia.Media.SolidColorBrush brush:
                return new Avalonia.Media.SolidColorBrush(
                    compensa
                        ? WindowsHdrMonitor.CompensaColoreGamma22(brush.Color)
                        : brush.Color,
                    brush.Opacity);

            case Avalonia.Media.LinearGradientBrush linear:
            {
                var clone = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = linear.StartPoint,
                    EndPoint = linear.EndPoint,
                    SpreadMethod = linear.SpreadMethod,
                    Opacity = linear.Opacity
                };

                foreach (var stop in linear.GradientStops)
                {
                    clone.GradientStops.Add(new Avalonia.Media.GradientStop(
                        compensa
                            ? WindowsHdrMonitor.CompensaColoreGamma22(stop.Color)
                            : stop.Color,
                        stop.Offset));
                }

                return clone;
            }

            case Avalonia.Media.RadialGradientBrush radial:
            {
                var clone = new Avalonia.Media.RadialGradientBrush
                {
                    Center = radial.Center,
                    GradientOrigin = radial.GradientOrigin,
                    RadiusX = radial.RadiusX,
                    RadiusY = radial.RadiusY,
                    SpreadMethod = radial.SpreadMethod,
                    Opacity = radial.Opacity
                };

                foreach (var stop in radial.GradientStops)
                {
                    clone.GradientStops.Add(new Avalonia.Media.GradientStop(
                        compensa
                            ? WindowsHdrMonitor.CompensaColoreGamma22(stop.Color)
                            : stop.Color,
                        stop.Offset));
                }

                return clone;
            }
        }

        return value;
    }

    /// <summary>
    /// Records, for each of the Light and Dark theme dictionaries, a clone of every colour and
    /// brush entry. Later compensation always starts from these values, so running the gamma
    /// correction again never compounds. A variant with no dictionary is skipped, and an earlier
    /// snapshot for it is replaced only when one exists.
    /// </summary>
    private void CatturaSnapshotRisorseBaseTema()
    {
        if (Avalonia.Application.Current?.Resources is not ResourceDictionary appResources)
            return;

        var variants = new[] { ThemeVariant.Light, ThemeVariant.Dark };
        foreach (var variant in variants)
        {
            if (!appResources.ThemeDictionaries.TryGetValue(variant, out var providerObj)
                || providerObj is not ResourceDictionary themeDict)
                continue;

            var snapshot = new Dictionary<object, object>();
            foreach (var entry in themeDict)
            {
                // Snapshot sicuro: cloniamo SEMPRE il valore base (senza compensazione),
                // così non ereditiamo mai una variante già corretta in precedenza.
                if (entry.Value is Avalonia.Media.Color
                    or Avalonia.Media.SolidColorBrush
                    or Avalonia.Media.LinearGradientBrush
                    or Avalonia.Media.RadialGradientBrush)
                {
                    snapshot[entry.Key] = ClonaRisorsaConCompensazioneHdr(entry.Value, false);
                }
            }

            _baseThemeResources[variant] = snapshot;
        }
    }

    /// <summary>
    /// Writes the accent brushes into the snapshots, not the live dictionaries.
    /// SincronizzaRisorseTemaConCompensazioneHdr must run afterwards for them to take effect. A
    /// missing snapshot is created, so accent keys survive even if the base capture found no
    /// dictionary.
    /// </summary>
    private void AggiornaAccentoSuSnapshotBase(Avalonia.Media.Color baseCol, Avalonia.Media.Color secCol)
    {
        var variants = new[] { (Variant: ThemeVariant.Light, IsDark: false), (Variant: ThemeVariant.Dark, IsDark: true) };
        foreach (var item in variants)
        {
            var variant = item.Variant;
            var isDark = item.IsDark;
            var snapshotModifiche = new ResourceDictionary();
            ApplicaRisorseAccentoADizionario(snapshotModifiche, baseCol, secCol, isDark);

            if (!_baseThemeResources.TryGetValue(variant, out var snapshot))
            {
                snapshot = new Dictionary<object, object>();
                _baseThemeResources[variant] = snapshot;
            }

            foreach (var kv in snapshotModifiche)
            {
                // Null values are skipped because the clone helper would return them unchanged and
                // store a null in the snapshot.
                if (kv.Value is null)
                    continue;
                snapshot[kv.Key] = ClonaRisorsaConCompensazioneHdr(kv.Value, false);
            }
        }
    }

    /// <summary>
    /// Overwrites every snapshotted key in the live theme dictionaries with a fresh clone,
    /// corrected only when compensation is active. Keys not in the snapshot are left untouched. The
    /// same call both applies and removes the correction.
    /// </summary>
    private void SincronizzaRisorseTemaConCompensazioneHdr()
    {
        if (Avalonia.Application.Current?.Resources is not ResourceDictionary appResources)
            return;

        var compensa = _hdrCompensationActive;
        var variants = new[] { ThemeVariant.Light, ThemeVariant.Dark };
        foreach (var variant in variants)
        {
            if (!_baseThemeResources.TryGetValue(variant, out var snapshot)
                || !appResources.ThemeDictionaries.TryGetValue(variant, out var providerObj)
                || providerObj is not ResourceDictionary themeDict)
                continue;

            foreach (var kv in snapshot)
                themeDict[kv.Key] = ClonaRisorsaConCompensazioneHdr(kv.Value, compensa);
        }
    }

    /// <summary>
    /// Renderizza un foglio intero e, se necessario, applica la compensazione LUT gamma 2.2.
    /// </summary>
    private Avalonia.Media.Imaging.WriteableBitmap? RenderizzaFoglioConHdr(int faceIdx, int targetWidth)
    {
        var bmp = _core.RenderSheetBitmap(faceIdx, targetWidth);
        // The correction is applied in place on the bitmap just rendered, and only when the native
        // GPU path is unavailable, since the flag is false in that case.
        if (bmp is not null && _hdrCompActiveStatic)
            WindowsHdrMonitor.ApplicaLutGamma22SuBitmap(bmp);
        return bmp;
    }

    /// <summary>Renderizza un ritaglio (tile) di foglio con correzione HDR.</summary>
    private Avalonia.Media.Imaging.WriteableBitmap? RenderizzaTileFoglioConHdr(
        int faceIdx, float normX0, float normY0, float normX1, float normY1,
        int tileWidth, int tileHeight)
    {
        var bmp = _core.RenderSheetTileBitmap(faceIdx, normX0, normY0, normX1, normY1, tileWidth, tileHeight);
        if (bmp is not null && _hdrCompActiveStatic)
            WindowsHdrMonitor.ApplicaLutGamma22SuBitmap(bmp);
        return bmp;
    }

    /// <summary>Renderizza la miniatura di una pagina con correzione HDR.</summary>
    private Avalonia.Media.Imaging.WriteableBitmap? RenderizzaMiniaturaPaginaConHdr(int queueIdx, int pageIdx, int maxSide)
    {
        var bmp = _core.RenderPageThumbBitmap(queueIdx, pageIdx, maxSide);
        if (bmp is not null && _hdrCompActiveStatic)
            WindowsHdrMonitor.ApplicaLutGamma22SuBitmap(bmp);
        return bmp;
    }

    private static bool RilevaEImpostaForkHdrGpu(bool? setValue, out bool currentEnabled)
        => Program.TryConfigureNativeHdrGpu(setValue, out currentEnabled);


    /// <summary>
    /// The native GPU fix takes precedence. Software compensation is on only when that fix is
    /// unavailable, the auto-gamma setting is on, and HDR is detected on this window's monitor.
    /// </summary>
    internal void AggiornaStatoHdrMonitor(bool forzaAggiornamentoUi = false)
    {
        var info = WindowsHdrMonitor.QueryForWindow(this.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        var vecchioStato = _hdrDetectedOnMonitor;
        var vecchioNits = _hdrSdrWhiteNits;
        var oldComp = _hdrCompensationActive;
        var oldFork = _nativeHdrGpuForkEnabled;
        _hdrDetectedOnMonitor = info.HdrEnabled;
        _hdrSdrWhiteNits = info.SdrWhiteNits;
        // Passes the current setting so the native fix is turned on or off to match it; the call
        // reports whether the fix exists and its resulting state.
        _nativeHdrGpuForkAvailable = RilevaEImpostaForkHdrGpu(_settings.AutoHdrGammaFix, out var forkEnabled);
        _nativeHdrGpuForkEnabled = _nativeHdrGpuForkAvailable && forkEnabled;
        var newComp = !_nativeHdrGpuForkAvailable && _settings.AutoHdrGammaFix && _hdrDetectedOnMonitor;
        _hdrCompensationActive = newComp;
        _hdrCompActiveStatic = newComp;

        var compChanged = oldComp != newComp;
        var forkChanged = oldFork != _nativeHdrGpuForkEnabled;
        // A change in the white level counts only above 1 nit, so small readings from repeated
        // queries do not refresh the badge.
        var densitaCambiata = vecchioStato != _hdrDetectedOnMonitor || Math.Abs(vecchioNits - _hdrSdrWhiteNits) > 1.0;
        if (forkChanged)
            InvalidateVisual();
        // A forced refresh resyncs the theme even without a state change, but only on the software
        // path. With the native fix present, the resources stay as they are.
        if (compChanged || (forzaAggiornamentoUi && !_nativeHdrGpuForkAvailable))
        {
            SincronizzaRisorseTemaConCompensazioneHdr();
            AggiornaStatoTastoFronteRetro();
            if (compChanged)
            {
                if (_coda.Count > 0)
                {
                    // The signature is cleared so the rebuild cannot skip cards whose structure is
                    // unchanged; their thumbnails must be re-rendered with the new correction.
                    _lastQueueCardStructureSignature = string.Empty;
                    RicostruisciCardCoda();
                    if (_totaleFacciate > 0)
                    {
                        AggiornaMiniatureCaroselloInPlace();
                        AggiornaStatoAttivoCarosello();
                        // Fire-and-forget: the high-resolution preview is reloaded so it picks up
                        // the new correction.
                        _ = CaricaAnteprimaAltaRisoluzioneAsync(_paginaCorrenteIdx);
                    }
                }
                _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
            }
        }

        // The settings badge is refreshed on any change, including a monitor or white-level change
        // that alters no rendering.
        if (compChanged || forkChanged || densitaCambiata || forzaAggiornamentoUi)
            _activeSettingsWindow?.AggiornaSoloBadgeHdr();
    }


    /// <summary>
    /// All shades are derived from the two input colours. As an example, with base (0,120,215) in
    /// dark mode, a 0.38 step toward white gives roughly (97,171,230) for accentStrong, assuming
    /// LerpColor is linear per channel. Alpha values are written as bytes, so 221 is about 87%
    /// opacity.
    /// </summary>
    private static void ApplicaRisorseAccentoADizionario(ResourceDictionary dict, Avalonia.Media.Color baseCol, Avalonia.Media.Color secCol, bool isDark)
    {
        var accentStrong = LerpColor(baseCol, Avalonia.Media.Colors.White, isDark ? 0.38 : 0.24);
        var accentHover = LerpColor(baseCol, Avalonia.Media.Colors.White, isDark ? 0.16 : 0.12);
        var accentPressed = LerpColor(baseCol, Avalonia.Media.Colors.Black, 0.18);
        // In light mode text uses the base colour unchanged; in dark mode it is lightened so it
        // stays readable on dark backgrounds.
        var accentText = isDark ? LerpColor(baseCol, Avalonia.Media.Colors.White, 0.36) : baseCol;
        var accentBorderTop = LerpColor(baseCol, Avalonia.Media.Colors.White, isDark ? 0.24 : 0.14);
        var accentBorderBottom = isDark ? LerpColor(baseCol, Avalonia.Media.Colors.White, 0.06) : baseCol;

        // --- Testi ---
        dict["Win11AccentBrush"] = new SolidColorBrush(accentText);

        // --- Bottoni primari ---
        dict["Win11AccentButtonBrush"]        = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)235 : (byte)221, baseCol.R, baseCol.G, baseCol.B));
        dict["Win11AccentButtonHoverBrush"]   = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)248 : (byte)240, accentHover.R, accentHover.G, accentHover.B));
        dict["Win11AccentButtonPressedBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)250, accentPressed.R, accentPressed.G, accentPressed.B));
        dict["Win11AccentStrokeHoverBrush"]   = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)138 : (byte)122, accentText.R, accentText.G, accentText.B));
        dict["Win11AccentStrokePressedBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)204, accentText.R, accentText.G, accentText.B));

        // --- Checkbox ---
        dict["CheckBoxCheckBackgroundFillChecked"]          = new SolidColorBrush(accentBorderBottom);
        dict["CheckBoxCheckBackgroundFillCheckedPointerOver"]= new SolidColorBrush(accentBorderTop);
        dict["CheckBoxCheckBackgroundFillCheckedPressed"]    = new SolidColorBrush(accentPressed);
        dict["CheckBoxCheckBackgroundStrokeChecked"]         = new SolidColorBrush(accentBorderTop);
        dict["CheckBoxCheckBackgroundStrokeCheckedPointerOver"]= new SolidColorBrush(accentStrong);
        dict["CheckBoxCheckBackgroundStrokeCheckedPressed"]  = new SolidColorBrush(accentPressed);
        dict["CheckBoxCheckBackgroundStrokeUnchecked"]       = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)136 : (byte)102, accentText.R, accentText.G, accentText.B));
        dict["CheckBoxCheckBackgroundStrokeUncheckedPointerOver"]= new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)215, accentText.R, accentText.G, accentText.B));

        // --- Linkbutton attivo ---
        dict["Win11LinkActiveFillBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint   = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(accentBorderTop,    0),
                new GradientStop(accentBorderBottom, 1)
            }
        };
        dict["Win11LinkActiveHoverBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint   = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(LerpColor(accentBorderTop, Avalonia.Media.Colors.White, 0.14), 0),
                new GradientStop(accentHover,           1)
            }
        };
        dict["Win11LinkActivePressedBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint   = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(baseCol,     0),
                new GradientStop(accentPressed, 1)
            }
        };

        // --- Glow card linkbutton ---
        dict["Win11CardLinkGlowTopBrush"] = new RadialGradientBrush
        {
            Center         = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
            RadiusX        = new RelativeScalar(0.32, RelativeUnit.Relative),
            RadiusY        = new RelativeScalar(0.76, RelativeUnit.Relative),
            GradientStops  =
            {
                new GradientStop(Avalonia.Media.Color.FromArgb(191, accentBorderTop.R, accentBorderTop.G, accentBorderTop.B), 0.0),
                new GradientStop(Avalonia.Media.Color.FromArgb(114, baseCol.R,  baseCol.G,  baseCol.B),  0.38),
                new GradientStop(Avalonia.Media.Color.FromArgb( 36, baseCol.R,  baseCol.G,  baseCol.B),  0.72),
                new GradientStop(Avalonia.Media.Color.FromArgb(  0, baseCol.R,  baseCol.G,  baseCol.B),  1.00)
            }
        };
        dict["Win11CardLinkGlowBottomBrush"] = new RadialGradientBrush
        {
            Center         = new RelativePoint(0.0, 1.0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.0, 1.0, RelativeUnit.Relative),
            RadiusX        = new RelativeScalar(0.32, RelativeUnit.Relative),
            RadiusY        = new RelativeScalar(0.76, RelativeUnit.Relative),
            GradientStops  =
            {
                new GradientStop(Avalonia.Media.Color.FromArgb(191, accentBorderTop.R, accentBorderTop.G, accentBorderTop.B), 0.0),
                new GradientStop(Avalonia.Media.Color.FromArgb(114, baseCol.R,  baseCol.G,  baseCol.B),  0.38),
                new GradientStop(Avalonia.Media.Color.FromArgb( 36, baseCol.R,  baseCol.G,  baseCol.B),  0.72),
                new GradientStop(Avalonia.Media.Color.FromArgb(  0, baseCol.R,  baseCol.G,  baseCol.B),  1.00)
            }
        };

        // --- Slider ---
        var accentTint = LerpColor(baseCol, Avalonia.Media.Colors.White, 0.80);
        dict["Win11AccentTrackBrush"]        = new SolidColorBrush(isDark
            ? Avalonia.Media.Color.FromArgb(  62, accentText.R, accentText.G, accentText.B)
            : Avalonia.Media.Color.FromArgb( 184, accentTint.R, accentTint.G, accentTint.B));
        dict["Win11AccentTrackBorderBrush"]  = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)85 : (byte)38, accentText.R, accentText.G, accentText.B));
        dict["Win11AccentSliderFillHBrush"]  = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0,0,RelativeUnit.Relative),
            EndPoint   = new RelativePoint(1,0,RelativeUnit.Relative),
            GradientStops = { new GradientStop(accentStrong, 0), new GradientStop(baseCol, 1) }
        };
        dict["Win11AccentSliderFillVBrush"]  = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0,0,RelativeUnit.Relative),
            EndPoint   = new RelativePoint(0,1,RelativeUnit.Relative),
            GradientStops = { new GradientStop(accentStrong, 0), new GradientStop(baseCol, 1) }
        };
        dict["Win11AccentZoomFillBrush"]     = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0,0,RelativeUnit.Relative),
            EndPoint   = new RelativePoint(1,0,RelativeUnit.Relative),
            GradientStops = { new GradientStop(Avalonia.Media.Color.FromArgb(204, accentStrong.R, accentStrong.G, accentStrong.B), 0), new GradientStop(Avalonia.Media.Color.FromArgb(238, baseCol.R,  baseCol.G,  baseCol.B), 1) }
        };

        // --- Tinte e bordi ---
        dict["Win11AccentSoftBgBrush"]       = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte) 48 : (byte) 30, accentText.R, accentText.G, accentText.B));
        dict["Win11AccentSoftBorderBrush"]   = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)120 : (byte) 85, accentText.R, accentText.G, accentText.B));
        dict["Win11AccentSelectionBrush"]    = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)102 : (byte) 85, accentText.R, accentText.G, accentText.B));
        dict["Win11AccentDashedStrokeBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)170 : (byte)155, accentStrong.R, accentStrong.G, accentStrong.B));

        // --- ComboBoxItem selezionato ---
        dict["Win11ComboItemSelectedBrush"]  = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte) 56 : (byte) 32, accentText.R, accentText.G, accentText.B));

        // --- Navigazione carosello: bordo cerchio iniziale (denso, visibile su bianco) ---
        if (!isDark)
            dict["Win11NavCircleStrokeBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)74, baseCol.R, baseCol.G, baseCol.B));

        // --- ToolTip ---
        var tooltipBg = isDark
            ? LerpColor(Avalonia.Media.Color.FromRgb(18, 22, 32), baseCol, 0.24)
            : LerpColor(Avalonia.Media.Color.FromRgb(246, 249, 254), baseCol, 0.14);
        dict["Win11TooltipBgBrush"]     = new SolidColorBrush(Avalonia.Media.Color.FromArgb(214, tooltipBg.R, tooltipBg.G, tooltipBg.B));
        dict["Win11TooltipBorderBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)135 : (byte)96, accentText.R, accentText.G, accentText.B));

        // --- Colore accento SECONDARIO (palette complementare) ---
        var s2 = isDark ? LerpColor(secCol, Avalonia.Media.Colors.White, 0.36) : secCol;
        var s2Hover = LerpColor(secCol, Avalonia.Media.Colors.White, 0.14);
        var s2Pressed = LerpColor(secCol, Avalonia.Media.Colors.Black, 0.18);
        dict["Win11SecondaryBrush"]             = new SolidColorBrush(s2);
        dict["Win11SecondarySoftBgBrush"]       = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte) 52 : (byte) 34, secCol.R, secCol.G, secCol.B));
        dict["Win11SecondarySoftBorderBrush"]   = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)136 : (byte)102, s2.R, s2.G, s2.B));
        dict["Win11SecondaryButtonBrush"]       = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)230 : (byte)221, secCol.R, secCol.G, secCol.B));
        dict["Win11SecondaryButtonHoverBrush"]  = new SolidColorBrush(Avalonia.Media.Color.FromArgb(isDark ? (byte)245 : (byte)240, s2Hover.R, s2Hover.G, s2Hover.B));
        dict["Win11SecondaryButtonPressedBrush"]= new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)250, s2Pressed.R, s2Pressed.G, s2Pressed.B));
    }

    // ── Tema e colori d'accento ──────────────────────────────────────────────

    /// <summary>Palette offered by the accent picker; each spec is what AccentColor stores.</summary>
    internal static readonly (string Spec, string Nome)[] PaletteAccenti =
    {
        ("#0067C0", "Blu"),
        ("#744DA9", "Viola"),
        ("#BF0077", "Magenta"),
        ("#C42B1C", "Rosso"),
        ("#CA5010", "Arancione"),
        ("#107C10", "Verde"),
        ("#038387", "Turchese"),
        ("#4C4A48", "Grafite"),
    };

    /// <summary>
    /// "Dark" and "Light" fix the theme; any other mode ("System") follows the operating system.
    /// </summary>
    internal void ImpostaTemaApplicazione(string modo, bool persisti = true)
    {
        _settings.ThemeMode = modo;
        if (Avalonia.Application.Current is { } app)
        {
            app.RequestedThemeVariant = modo switch
            {
                "Dark" => ThemeVariant.Dark,
                "Light" => ThemeVariant.Light,
                _ => ThemeVariant.Default
            };
        }
        _activeSettingsWindow?.AggiornaControlli();
        if (persisti)
            SalvaImpostazioniSuDisco();
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Windows only: the title bar and frame follow the app theme (DWMWA_USE_IMMERSIVE_DARK_MODE).</summary>
    private void AggiornaTemaFinestraDwm()
    {
        if (!OperatingSystem.IsWindows())
            return;
        var hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero)
            return;
        int scuro = ActualThemeVariant == ThemeVariant.Dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref scuro, sizeof(int));
    }

    /// <summary>
    /// True for a visual that belongs to the window's own decorations (title bar, caption
    /// buttons, resize grips) rather than to a control's popup.
    /// </summary>
    private static bool IsInsideRootChrome(Visual v) =>
        v.GetSelfAndVisualAncestors().Any(a =>
            Avalonia.Controls.Chrome.WindowDecorationProperties.GetElementRole(a) is not (WindowDecorationsElementRole.None or WindowDecorationsElementRole.User));

    /// <summary>
    /// "Windows" follows the system accent where the platform reports one; otherwise the spec is
    /// a colour ("#RRGGBB"). Anything unreadable gives the default blue #0067C0.
    /// </summary>
    internal static Color RisolviColoreAccento(string spec)
    {
        var predefinito = Color.FromRgb(0x00, 0x67, 0xC0);
        var pulito = spec?.Trim() ?? string.Empty;
        if (pulito.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            return Avalonia.Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? predefinito;
        return Color.TryParse(pulito, out var colore) ? colore : predefinito;
    }

    /// <summary>
    /// Hue turned by 43°, saturation ×0.79, lightness ×1.5 (at most 0.85): the default blue
    /// #0067C0 gives the default violet #5838E8.
    /// </summary>
    internal static Color CalcolaColoreSecondarioArmonico(Color accent)
    {
        var hsl = accent.ToHsl();
        return HslColor.FromHsl((hsl.H + 43) % 360, hsl.S * 0.79, Math.Min(hsl.L * 1.5, 0.85)).ToRgb();
    }

    /// <summary>Italian name of a colour by hue, with "scuro"/"chiaro" for dark and light shades.</summary>
    internal static string NomeColoreLeggibile(Color c)
    {
        var hsl = c.ToHsl();
        if (hsl.L < 0.12) return "Nero";
        if (hsl.L > 0.92) return "Bianco";
        if (hsl.S < 0.15) return "Grigio";
        var nome = hsl.H switch
        {
            < 15 => "Rosso",
            < 40 => "Arancione",
            < 65 => "Giallo",
            < 160 => "Verde",
            < 190 => "Turchese",
            < 250 => "Blu",
            < 290 => "Viola",
            < 335 => "Magenta",
            _ => "Rosso"
        };
        return hsl.L < 0.3 ? nome + " scuro" : hsl.L > 0.7 ? nome + " chiaro" : nome;
    }

    // Accent colours for visuals built in code, HDR-compensated like the theme resources. The
    // "Tema" variants are lightened on dark like the Win11AccentBrush text colour, the dark one
    // is the pressed shade of the accent buttons.
    internal Color OttieniColoreAccentoBase() => CompensaColoreHdrStatic(_accentBaseColor);

    internal Color OttieniColoreSecondarioBase() => CompensaColoreHdrStatic(_secondaryBaseColor);

    internal Color OttieniColoreAccentoTema() => CompensaColoreHdrStatic(AdattaColoreAlTema(_accentBaseColor));

    internal Color OttieniColoreSecondarioTema() => CompensaColoreHdrStatic(AdattaColoreAlTema(_secondaryBaseColor));

    internal Color OttieniColoreAccentoScuro() => CompensaColoreHdrStatic(LerpColor(_accentBaseColor, Colors.Black, 0.18));

    private Color AdattaColoreAlTema(Color c) =>
        ActualThemeVariant == ThemeVariant.Dark ? LerpColor(c, Colors.White, 0.36) : c;
}
