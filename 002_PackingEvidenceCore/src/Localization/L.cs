/*
 * Forwards every call to Localizer: the translations, the language setting and list, and the
 * Changed subscription. Callers can then write L.T(key). T uses the current language and En always
 * uses English. Warnings turns a null stored value into an empty string before translating it.
 */
namespace PackingEvidence.Core.Localization;

/// <summary>The short name the code calls; everything forwards to <see cref="Localizer"/>.</summary>
public static class L
{
    public static string T(string key, params object[] args) => Localizer.Translate(key, args);

    public static string En(string key, params object[] args) => Localizer.TranslateEnglish(key, args);

    public static string Language
    {
        get => Localizer.Language;
        set => Localizer.Language = value;
    }

    public static string DefaultLanguage() => Localizer.DefaultLanguage();

    public static IReadOnlyList<LanguageInfo> Available => Localizer.Available;

    public static event Action? Changed
    {
        add => Localizer.Changed += value;
        remove => Localizer.Changed -= value;
    }

    public static string Enum<TEnum>(TEnum value) where TEnum : struct, System.Enum => Localizer.Enum(value);

    public static string Audit(string action) => Localizer.Audit(action);

    public static string FromEnglish(string text, string prefix) => Localizer.FromEnglish(text, prefix);

    public static string Warnings(string? stored) => Localizer.Warnings(stored ?? "");
}
