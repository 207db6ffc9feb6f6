/*
 * Turns a semicolon-separated key list into JSON locale files. Main finds the nearest directory
 * above the working directory that holds a .sln file and reads key/English pairs from the CSV. It
 * writes those pairs as one base JSON dictionary. Then, for each language code, it merges the
 * pairs into that language's JSON file, keeping existing entries and adding placeholders only for
 * missing keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace LocalizationGenerator;

// Локальный DTO описания ключей
public class LocKeyDefinition
{
    public string Key { get; set; } = default!;
    public string English { get; set; } = default!;
}

public static partial class Program
{
    // 1. NativeAOT-совместимый контекст сериализации через Source Generation
    [System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(List<LocKeyDefinition>))]
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    public partial class LocalizationJsonContext : System.Text.Json.Serialization.JsonSerializerContext { }

    public static async Task Main(string[] args)
    {
        Console.WriteLine("[Source Generator] Starting strongly-typed localization class generation...");

        // Walks upward until a directory holds a .sln file; if none does, the loop stops at the
        // filesystem root and every path below is built from there.
        var solutionRoot = Directory.GetCurrentDirectory();
        while (solutionRoot != null && !Directory.GetFiles(solutionRoot, "*.sln").Any())
        {
            var parent = Directory.GetParent(solutionRoot);
            if (parent == null) break;
            solutionRoot = parent.FullName;
        }
        if (solutionRoot == null) solutionRoot = Directory.GetCurrentDirectory();

        var csvPath = Path.Combine(solutionRoot, "src", "WelnoZa.Core", "Services", "i18n", "localization_keys.csv");
        if (!File.Exists(csvPath))
        {
            Console.WriteLine($"[Generator Error] CSV file not found at: {csvPath}");
            // With no CSV, no file is written and Main still ends normally.
            return;
        }

        // 2. Читаем и парсим CSV (пропускаем пустые строки, заголовок и разделитель Excel sep=)
        var lines = await File.ReadAllLinesAsync(csvPath);
        var parsedKeys = new List<LocKeyDefinition>();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("sep=") || line.StartsWith("key;"))
                continue;

            // Only the first two fields are used, so "greet;Hello;note" gives Key "greet" and
            // English "Hello"; a line with no semicolon is dropped without any message.
            var parts = line.Split(';');
            if (parts.Length >= 2)
            {
                parsedKeys.Add(new LocKeyDefinition
                {
                    Key = parts[0].Trim(),
                    English = parts[1].Trim()
                });
            }
        }

        Console.WriteLine($"[Generator] Successfully parsed {parsedKeys.Count} keys from CSV.");

        // 3. Генерируем список всех поддерживаемых языков (языкоагностично)
        var languages = new List<string> { "en", "ar", "fr", "es", "pt", "ru", "zh", "de", "ko", "ja", "hi", "id", "tr", "vi", "it", "th", "pl" };
        var outDir = Path.Combine(solutionRoot, "src", "WelnoZa.UI", "Services", "i18n");
        Directory.CreateDirectory(outDir);

        // 4. Сохраняем generated_locales.json (NativeAOT-safe Source Generated Serializer)
        var localesJsonPath = Path.Combine(outDir, "generated_locales.json");
        var localesDict = new Dictionary<string, string>();
        foreach (var k in parsedKeys)
        {
            // If a key appears twice in the CSV, the later English text wins here, while the
            // language loop below uses the first one, because it only adds keys not yet present.
            localesDict[k.Key] = k.English;
        }

        var jsonLocales = JsonSerializer.Serialize(localesDict, LocalizationJsonContext.Default.DictionaryStringString);
        // Comparing with the current content leaves an unchanged file untouched, so it is
        // rewritten only when keys or texts change.
        if (!File.Exists(localesJsonPath) || File.ReadAllText(localesJsonPath) != jsonLocales)
        {
            await File.WriteAllTextAsync(localesJsonPath, jsonLocales);
            Console.WriteLine($"[Generator] Created/updated generated_locales.json with {localesDict.Count} keys.");
        }

        // 5. Генерируем параметризованные слоты переводов для ВСЕХ будущих и текущих языков
        foreach (var lang in languages)
        {
            var path = Path.Combine(outDir, $"{lang}.json");
            var langDict = new Dictionary<string, string>();

            if (File.Exists(path))
            {
                try
                {
                    var openTranslated = await File.ReadAllTextAsync(path);
                    // If the file can't be read or isn't a JSON string dictionary, it is left as
                    // it is, so none of its translations are lost.
                    var parsed = JsonSerializer.Deserialize(openTranslated, LocalizationJsonContext.Default.DictionaryStringString);
                    // A file holding the JSON literal null gives null here, so langDict stays
                    // empty, every key gets a placeholder and the file is rewritten.
                    if (parsed != null)
                    {
                        foreach (var p in parsed) langDict[p.Key] = p.Value;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Generator Error] {lang}.json not updated, it could not be read: {ex.Message}");
                    continue;
                }
            }

            int addedCount = 0;
            foreach (var k in parsedKeys)
            {
                // Existing entries are never overwritten or removed, so changed English text in
                // the CSV does not reach files that already have the key, and keys dropped from
                // the CSV remain.
                if (!langDict.ContainsKey(k.Key))
                {
                    langDict[k.Key] = $"[TODO: {lang.ToUpper()}] {k.English}";
                    addedCount++;
                }
            }

            // A file with no missing keys is not rewritten, even if it holds extra keys.
            if (addedCount > 0)
            {
                var jsonOut = JsonSerializer.Serialize(langDict, LocalizationJsonContext.Default.DictionaryStringString);
                await File.WriteAllTextAsync(path, jsonOut);
                Console.WriteLine($"[Generator] Prepared {addedCount} new placeholder slots in {lang}.json");
            }
        }

        Console.WriteLine("[Source Generator] Code generation of generated_locales.json and JSON templates complete!");
    }
}
