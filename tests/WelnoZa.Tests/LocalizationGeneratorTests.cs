using System.Text.Json;
using Xunit;

namespace WelnoZa.Tests;

// Main reads the working directory: this collection runs alone.
[CollectionDefinition(nameof(CartellaCorrente), DisableParallelization = true)]
public sealed class CartellaCorrente { }

/// <summary>
/// Joining the collection with parallel runs disabled keeps other tests from running while the
/// working directory points into the temp tree.
/// </summary>
[Collection(nameof(CartellaCorrente))]
public sealed class LocalizationGeneratorTests
{
    [Fact]
    public async Task Main_ScriveLocaliETraduzioniDaCsv()
    {
        var root = Directory.CreateTempSubdirectory("welnoza-loc-").FullName;
        var precedente = Directory.GetCurrentDirectory();
        try
        {
            // Main is started from src/sub at 329, below this root, where the empty solution file
            // sits.
            File.WriteAllText(Path.Combine(root, "WelnoZa.sln"), "");
            var csvDir = Directory.CreateDirectory(Path.Combine(root, "src", "WelnoZa.Core", "Services", "i18n")).FullName;
            File.WriteAllLines(Path.Combine(csvDir, "localization_keys.csv"),
                ["sep=;", "key;English", "print;Print", "cancel;Cancel", "print;Print now"]);
            var outDir = Directory.CreateDirectory(Path.Combine(root, "src", "WelnoZa.UI", "Services", "i18n")).FullName;
            // An existing Italian value that must survive the run (checked at 336).
            File.WriteAllText(Path.Combine(outDir, "it.json"), "{\"cancel\":\"Annulla\"}");
            // A file that does not parse keeps its translations: it is left as it is.
            const string francese = "{\"cancel\":\"Annuler\",}";
            File.WriteAllText(Path.Combine(outDir, "fr.json"), francese);

            var lavoro = Directory.CreateDirectory(Path.Combine(root, "src", "sub")).FullName;
            Directory.SetCurrentDirectory(lavoro);
            await LocalizationGenerator.Program.Main([]);

            Dictionary<string, string> Leggi(string nome) =>
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(outDir, nome)))!;
            Assert.Equal(new Dictionary<string, string> { ["print"] = "Print now", ["cancel"] = "Cancel" }, Leggi("generated_locales.json"));
            var it = Leggi("it.json");
            Assert.Equal("Annulla", it["cancel"]);
            // de.json did not exist before, so its entry is the English text with the marker
            // prefix.
            Assert.Equal("[TODO: DE] Cancel", Leggi("de.json")["cancel"]);
            Assert.Equal(francese, File.ReadAllText(Path.Combine(outDir, "fr.json")));
        }
        finally
        {
            Directory.SetCurrentDirectory(precedente);
            Directory.Delete(root, true);
        }
    }
}
