using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PackingEvidence.Core.Localization;

public sealed record LanguageInfo(string Code, string Name);

/// <summary>
/// The one place user-facing language lives. <c>Tables["en"]</c> is both the fallback and
/// the definition of every key.
/// </summary>
public static class Localizer
{
    public const string English = "en";

    /// <summary>
    /// Raised when <see cref="Language"/> actually changes.
    /// </summary>
    public static event Action? Changed;

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = LoadTables();

    private static volatile string _language = English;

    public static string Language
    {
        get => _language;
        set
        {
            var next = Normalize(value);
            // Compared after normalising, so "en-US" while English is set raises nothing.
            if (next == _language) return;
            _language = next;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// English first, then by code; names come from "_language", else the code.
    /// </summary>
    public static IReadOnlyList<LanguageInfo> Available { get; } = Tables
        .OrderBy(t => t.Key == English ? 0 : 1).ThenBy(t => t.Key, StringComparer.Ordinal)
        .Select(t => new LanguageInfo(t.Key, t.Value.GetValueOrDefault("_language", t.Key))).ToList();

    /// <summary>
    /// What a fresh install picks first — the system language when the pack is available.
    /// </summary>
    public static string DefaultLanguage() => Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>
    /// Only available languages survive normalisation — a region-qualified code is cut to its
    /// language, and anything without a table falls back to English.
    /// </summary>
    public static string Normalize(string? code)
    {
        var prefix = (code ?? "").Trim().ToLowerInvariant();
        // "pt-BR" and "pt_br" both become "pt"; other codes stay whole.
        if (prefix.Length > 2 && prefix[2] is '-' or '_') prefix = prefix[..2];
        return Tables.ContainsKey(prefix) ? prefix : English;
    }

    public static string Translate(string key, params object[] args) => Format(_language, key, args);

    /// <summary>English, whatever the UI language is.</summary>
    public static string TranslateEnglish(string key, params object[] args) => Format(English, key, args);

    public static string TranslateIn(string language, string key, params object[] args) => Format(Normalize(language), key, args);

    public static bool Has(string key) => Tables[English].ContainsKey(key);

    public static string Enum<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var key = $"enum.{typeof(TEnum).Name}.{value}";
        return Has(key) ? Translate(key) : value.ToString();
    }

    /// <summary>
    /// Audit strings are keys, not sentences; anything that isn't a known key is shown as-is.
    /// </summary>
    public static string Audit(string action) => Has("audit." + action) ? Translate("audit." + action) : action;

    /// <summary>
    /// Translates English text by matching it against the English templates whose keys start
    /// with <paramref name="prefix"/>, with their arguments pulled back out of the text.
    /// Anything that matches none stays verbatim.
    /// </summary>
    public static string FromEnglish(string text, string prefix)
    {
        // English text is already display text, so no matching runs; null comes back as "".
        if (string.IsNullOrEmpty(text) || _language == English) return text ?? "";
        foreach (var (key, template) in Tables[English])
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rx = EnglishPatterns.GetOrAdd(key, _ => BuildPattern(template));
            var match = rx.Match(text);
            if (!match.Success) continue;
            // Group 0 is the whole match, leaving one slot per distinct index; a group that
            // matched nothing gives "".
            var args = new object[match.Groups.Count - 1];
            for (int i = 0; i < args.Length; i++)
                args[i] = match.Groups["a" + i.ToString()].Success ? match.Groups["a" + i.ToString()].Value : "";
            return Translate(key, args);
        }
        return text;
    }

    /// <summary>Per-clause warning translation.</summary>
    public static string Warnings(string stored)
        => string.IsNullOrEmpty(stored) ? ""
            : string.Join("; ", stored.Split("; ").Select(w => FromEnglish(w, "warn.")));

    public static IReadOnlyDictionary<string, string> Table(string language) => Tables[language];

    private static string Format(string language, string key, object[] args)
    {
        // Missing in the chosen table falls back to English, then to the key.
        if (!Tables[language].TryGetValue(key, out var format) && !Tables[English].TryGetValue(key, out format)) return key;
        if (args.Length == 0) return format;
        // If the holes don't fit the arguments, the template is shown unformatted instead of
        // throwing.
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (FormatException) { return format; }
    }

    /// <summary>
    /// Runs on Regex.Escape output, where "{" became "\{" but "}" stays bare; it captures the index
    /// of "\{0}" or "\{1:N2}".
    /// </summary>
    private static readonly Regex Placeholder = new(@"\\\{(\d+)(?::[^}]*)?}", RegexOptions.CultureInvariant);
    private static readonly ConcurrentDictionary<string, Regex> EnglishPatterns = new();

    /// <summary>
    /// The same holes the English format string has, as captures; a repeated index holds the
    /// same value once, so it matches only itself. Building the replacement through
    /// MatchEvaluator is what keeps <c>$</c> from turning into a group reference.
    /// </summary>
    private static Regex BuildPattern(string template)
    {
        var used = new HashSet<string>();
        // First use of an index becomes a named lazy group, later uses a backreference: "{0} of
        // {0}" matches "5 of 5", not "5 of 6".
        var body = Placeholder.Replace(Regex.Escape(template), m
            => used.Add(m.Groups[1].Value) ? "(?<a" + m.Groups[1].Value + ">.*?)" : @"\k<a" + m.Groups[1].Value + ">");
        // Anchored so the whole text must fit one template; Singleline lets holes span newlines.
        return new Regex("^" + body + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    private static Dictionary<string, Dictionary<string, string>> LoadTables()
    {
        var assembly = typeof(Localizer).Assembly;
        var tables = new Dictionary<string, Dictionary<string, string>>();
        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("PackingEvidence.Core.Localization.Strings.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            // "…Strings.de.json" gives the code "de".
            var code = resource["PackingEvidence.Core.Localization.Strings.".Length..^".json".Length];
            tables[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        }
        // Thrown during static initialisation, so every use of Localizer then fails with
        // TypeInitializationException.
        if (!tables.ContainsKey(English)) throw new InvalidOperationException("English strings are missing from " + assembly.GetName().Name);
        return tables;
    }
}
