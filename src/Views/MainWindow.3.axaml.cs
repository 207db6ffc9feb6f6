using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia;
using System;
using System.IO;
using Avalonia.Media.Transformation;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using WelnoZa.UI;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Restituisce una coppia di colori degradé (scuro, claro) per la copertina della card
    /// coda, a seconda dell'estensione del file. L'utente può vedere da lontano il tipo di file
    /// senza dover leggere l'estensione.
    /// </summary>
    private static (Color scuro, Color claro) OttieniGradienteCard(string nomeFile)
    {
        // GetExtension keeps the leading dot and returns empty for names without one, which falls
        // to the grey default; uppercasing makes ".Pdf" and ".pdf" match the same arm.
        string ext = (Path.GetExtension(nomeFile) ?? string.Empty).ToUpperInvariant();
        (Color c1, Color c2) = ext switch
        {
            ".PDF" => (Color.FromRgb(138, 0, 0), Color.FromRgb(245, 0, 0)),
            ".JPG" or ".JPEG" or ".BMP" => (Color.FromRgb(42, 22, 135), Color.FromRgb(88, 56, 232)),
            ".PNG" or ".TIF" or ".TIFF" or ".WEBP" => (Color.FromRgb(0, 108, 118), Color.FromRgb(0, 186, 202)),
            ".DOC" or ".DOCX" or ".ODT" => (Color.FromRgb(0, 72, 148), Color.FromRgb(0, 134, 245)),
            ".PPT" or ".PPTX" or ".ODP" => (Color.FromRgb(184, 50, 10), Color.FromRgb(242, 92, 34)),
            _ => (Color.FromRgb(52, 58, 70), Color.FromRgb(96, 106, 124)),
        };
        // Both ends of the gradient go through the same HDR adjustment, so the dark-to-light
        // contrast set in the table above is kept relative on HDR displays.
        return (CompensaColoreHdrStatic(c1), CompensaColoreHdrStatic(c2));
    }
}
