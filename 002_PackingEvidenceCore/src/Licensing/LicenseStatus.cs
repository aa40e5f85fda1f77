/*
 * Holds one licence check result as an immutable record: the state and PC id, plus optional
 * expiry, trial and day-count details, turned into localized text. Message gives the full sentence
 * and Short a brief label. Both pick a Localizer key by State and format dates through
 * LicenseService.Local.
 */
using PackingEvidence.Core.Localization;

namespace PackingEvidence.Core.Licensing;

/// <summary>Snapshot of license state.</summary>
public sealed record LicenseStatus(LicenseState State, string PcId)
{
    /// <summary>
    /// An expired trial or licence, a clock set back and a damaged release stamp stop use; these
    /// are the states Short shows the locked text for.
    /// </summary>
    public bool Locked => State is LicenseState.Expired or LicenseState.Clock or LicenseState.Damaged;

    /// <summary>
    /// ExpiresAt fills the expired, trial-ended, trial and until messages, while LastSeen is read
    /// only for the clock message.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public bool Forever { get; init; }
    public bool Trial { get; init; }
    public DateTimeOffset? LastSeen { get; init; }
    public string? Version { get; init; }
    public int? DaysLeft { get; init; }
    public bool Warn { get; init; }

    /// <summary>
    /// Expired when Trial must come before plain Expired, or an ended trial would show the expired
    /// text. The default arm catches Ok and any unlisted state, and checks Forever before Trial.
    /// </summary>
    public string Message => State switch
    {
        LicenseState.Dev => Localizer.Translate("license.msg.dev"),
        LicenseState.Free => Localizer.Translate("license.msg.free"),
        LicenseState.Damaged => Localizer.Translate("license.msg.damaged"),
        LicenseState.Clock => Localizer.Translate("license.msg.clock", LicenseService.Local(LastSeen)),
        LicenseState.Expired when Trial => Localizer.Translate("license.msg.trialEnded", LicenseService.Local(ExpiresAt)),
        LicenseState.Expired => Localizer.Translate("license.msg.expired", LicenseService.Local(ExpiresAt)),
        _ => Forever
            ? Localizer.Translate("license.msg.forever")
            : Trial
                ? Localizer.Translate("license.msg.trial", LicenseService.Local(ExpiresAt), DaysLeft)
                : Localizer.Translate("license.msg.until", LicenseService.Local(ExpiresAt), DaysLeft)
    };

    /// <summary>
    /// Any state not listed here falls to the locked label, not only the three that Locked names.
    /// Forever again wins over Trial.
    /// </summary>
    public string Short => State switch
    {
        LicenseState.Dev => Localizer.Translate("license.short.dev"),
        LicenseState.Free => Localizer.Translate("license.short.free"),
        LicenseState.Ok when Forever => Localizer.Translate("license.short.forever"),
        LicenseState.Ok when Trial => Localizer.Translate("license.short.trial", DaysLeft),
        LicenseState.Ok => Localizer.Translate("license.short.days", DaysLeft),
        _ => Localizer.Translate("license.short.locked")
    };
}
