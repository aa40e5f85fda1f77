using System.Text.Json.Serialization;

namespace PackingEvidence.Core.Licensing;

/// <summary>The fields that are signed. Everything a build can differ in lives here.</summary>
public sealed record BuildStamp(
    [property: JsonPropertyName("buildId")] string BuildId,
    [property: JsonPropertyName("builtAt")] long BuiltAt,
    [property: JsonPropertyName("trialDays")] int? TrialDays,
    [property: JsonPropertyName("version")] string Version);
