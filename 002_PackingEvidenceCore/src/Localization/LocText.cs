namespace PackingEvidence.Core.Localization;

/// <summary>A key and its arguments, translated again on every ToString so it follows the language.</summary>
public sealed record LocText(string Key, params object[] Args)
{
    public override string ToString() => Localizer.Translate(Key, Args);
}
