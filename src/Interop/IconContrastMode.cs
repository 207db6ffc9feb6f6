namespace WelnoZa.UI.Interop;

/// <summary>Ricolorazione delle icone caricate dal core (passata come byte a rp_load_icon_rgba).</summary>
public enum IconContrastMode : byte
{
    Original = 0,
    Light = 1,
    Dark = 2,
}
