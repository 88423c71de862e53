/*
 * Loads every bundled locale's JSON key/value table, picks the active language from a saved file
 * or a command-line flag, and publishes its strings as application resources named "Ui" plus the
 * key. Initialize must run before Set, Translate or Validate, since they read the loaded tables.
 * Translate falls back from the active language to English, then to the raw key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace Bacrelix;
public static class Localization
{
    /// <summary>
    /// In test and screenshot runs the saved language is neither read nor written, so results don't
    /// depend on an earlier user choice.
    /// </summary>
    public static bool DiagnosticMode => System.Environment.GetCommandLineArgs().Any(a => a is "--ui-test" or "--screenshot" or "--update-ui-test");
    public static readonly LanguageChoice[] Languages = { new("en", "English"), new("et", "Eesti"), new("lv", "Latviešu"), new("lt", "Lietuvių"), new("pl", "Polski"), new("fi", "Suomi"), new("nb", "Norsk bokmål"), new("sv", "Svenska") };
    private static readonly Dictionary<string, Dictionary<string, string>> translations = new();
    public static string Language { get; private set; } = "en";
    public record LanguageChoice(string Code, string Name) { public override string ToString() => Name; }
    private static string LanguageFile => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Contoso", "Bacrelix", "language.txt");
    /// <summary>
    /// Precedence is "en", then the saved file (read only if under 32 bytes), then the value after
    /// "--language"; for example, "--language fi" wins over a saved "sv".
    /// </summary>
    public static void Initialize(string[] args) { foreach (var language in Languages) using (var stream = Application.GetResourceStream(new Uri($"/Bacrelix;component/Locales/{language.Code}.json", UriKind.Relative)).Stream) translations[language.Code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!; string code = "en"; if (!DiagnosticMode && System.IO.File.Exists(LanguageFile) && new System.IO.FileInfo(LanguageFile).Length < 32) code = System.IO.File.ReadAllText(LanguageFile).Trim(); int i = System.Array.IndexOf(args, "--language"); if (i >= 0 && i + 1 < args.Length) code = args[i + 1]; Set(code); }
    /// <summary>
    /// Unknown codes fall back to "en".
    /// </summary>
    public static void Set(string code) { Language = translations.ContainsKey(code) ? code : "en"; ObleVo.Updates.UpdateText.Set(Language); foreach (var (key, value) in translations[Language]) Application.Current.Resources[$"Ui{key}"] = value; }
    public static string Translate(string key) => translations[Language].GetValueOrDefault(key, translations["en"].GetValueOrDefault(key, key));
    public static void Save() { if (DiagnosticMode) return; System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LanguageFile)!); System.IO.File.WriteAllText(LanguageFile, Language); }
    /// <summary>
    /// Every locale must have exactly English's keys and no blank values.
    /// </summary>
    public static void Validate() { var expected = translations["en"].Keys.Order().ToArray(); foreach (var l in Languages) if (!expected.SequenceEqual(translations[l.Code].Keys.Order()) || translations[l.Code].Values.Any(string.IsNullOrWhiteSpace)) throw new System.IO.InvalidDataException($"Incomplete locale: {l.Code}"); }
}
