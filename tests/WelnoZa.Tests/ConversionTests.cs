/*
 * Tests NativeCore's conversions. AddFiles turns Word, ODP and image files into queue entries and
 * names the files it cannot read. LoadIconBitmap fits an icon into the requested size, centres it
 * and recolours it. xUnit creates a new instance for each test, so each test gets its own temp
 * folder and core, both released in Dispose. The Zip and Png helpers write the inputs to disk.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using WelnoZa.UI.Interop;
using Xunit;

namespace WelnoZa.Tests;

// Office files go through LibreOffice (soffice), images through gdk-pixbuf, icons come from <app dir>/assets/icons/.
public sealed class ConversionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welnoza-conv-").FullName;
    private readonly NativeCore _core = new();

    public void Dispose()
    {
        _core.Dispose();
        // The recursive delete removes every archive and image the test wrote.
        Directory.Delete(_dir, true);
    }

    private string Zip(string nome, params (string Voce, string Xml)[] voci)
    {
        var path = Path.Combine(_dir, nome);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (voce, xml) in voci)
            using (var w = new StreamWriter(zip.CreateEntry(voce).Open())) w.Write(xml);
        return path;
    }

    // An opaque red image of w x h pixels, without DPI (so 96).
    private static string Png(string path, int w, int h)
    {
        using var bmp = new SkiaSharp.SKBitmap(w, h);
        bmp.Erase(SkiaSharp.SKColors.Red);
        using (var file = File.Create(path))
            bmp.Encode(file, SkiaSharp.SKEncodedImageFormat.Png, 100);
        return path;
    }

    [AvaloniaFact]
    public void AddFiles_ConverteWordOdpEImmaginiENominaIFalliti()
    {
        var docx = Zip("lettera.docx",
            ("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>"""),
            ("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="r1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>"""),
            ("word/document.xml", """<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>uno</w:t></w:r></w:p><w:p><w:r><w:br w:type="page"/><w:t>due</w:t></w:r></w:p></w:body></w:document>"""));
        var odp = Zip("slide.odp",
            ("mimetype", "application/vnd.oasis.opendocument.presentation"),
            ("META-INF/manifest.xml", """<manifest:manifest xmlns:manifest="urn:oasis:names:tc:opendocument:xmlns:manifest:1.0"><manifest:file-entry manifest:full-path="/" manifest:media-type="application/vnd.oasis.opendocument.presentation"/><manifest:file-entry manifest:full-path="content.xml" manifest:media-type="text/xml"/></manifest:manifest>"""),
            ("content.xml", """<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:draw="urn:oasis:names:tc:opendocument:xmlns:drawing:1.0"><office:body><office:presentation><draw:page/><draw:page/><draw:page/></office:presentation></office:body></office:document-content>"""));
        // A 2:1 image, so the thumbnail height at 275 can be worked out from the width.
        var png = Png(Path.Combine(_dir, "foto.png"), 192, 96);
        var rotta = Path.Combine(_dir, "rotta.jpg");
        File.WriteAllText(rotta, "non un'immagine");

        // The unreadable rotta.jpg sits between valid files, to show that the files after it are
        // still added.
        var s = _core.AddFiles([docx, rotta, odp, png], 2);

        Assert.True(s.Ok);
        // One failed file does not make the whole call fail. Ok stays true and Errore carries the
        // failing file's name.
        Assert.Contains("rotta.jpg", s.Errore);
        // The queue keeps the input order without rotta.jpg. The explicit page break gives the
        // docx two pages, the three draw:page elements give the ODP three pages, and the PNG
        // counts as one page.
        Assert.Equal([(docx, "lettera.docx", 2), (odp, "slide.odp", 3), (png, "foto.png", 1)], s.Coda.Select(i => (i.Percorso, i.Nome, i.NumPagine)));
        // Queue entry 2 is the PNG. Its 192 x 96 ratio at width 240 gives a height of 120.
        Assert.Equal(new PixelSize(240, 120), _core.RenderPageThumbBitmap(2, 0, 240)!.PixelSize);
    }

    [AvaloniaFact]
    public void LoadIcon_AdattaCentraERicolora()
    {
        var cartella = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "assets", "icons")).FullName;
        // The file is named link_icon.png while the request at 285 asks for "Link Icon", so the
        // test also covers how a name maps to its file.
        Png(Path.Combine(cartella, "link_icon.png"), 40, 20);
        try
        {
            var bmp = _core.LoadIconBitmap("Link Icon", 32, 32, IconContrastMode.Light)!;

            Assert.Equal(new PixelSize(32, 32), bmp.PixelSize);
            // The 40 x 20 icon fitted into 32 x 32 becomes 32 x 16, centred on rows 8 to 23. Pixel
            // (16, 4) lies above it and stays transparent; (16, 16) lies inside and comes out
            // white in Light mode.
            Assert.Equal([0, 0, 0, 0], NativeCoreTests.Pixel(bmp, 16, 4));
            Assert.Equal([255, 255, 255, 255], NativeCoreTests.Pixel(bmp, 16, 16));
            // An unknown name returns null, not an exception.
            Assert.Null(_core.LoadIconBitmap("inesistente", 32, 32));
        }
        finally
        {
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "assets"), true);
        }
    }
}
