using System.Reflection;
using System.Text;
using System.Text.Json;

namespace PackingEvidence.Core.Licensing;

/// <summary>
/// The release license as it sits inside the app: the stamp and its signature, verifiable with
/// only the public key, and not producible without the secret. This is what distinguishes a
/// build that was made to be sold from one that was made for local testing.
///
/// The absence of a license is itself meaningful. It is the test build, and the trial applies.
/// Only a copy that a purchase actually reached carries one.
/// </summary>
public sealed record ReleaseLicense(string StampJson, byte[] Signature)
{
    /// <summary>
    /// Must match the embedded resource's manifest name. If it differs, Embedded is null and the
    /// build counts as a test build.
    /// </summary>
    public const string ResourceName = "PackingEvidence.Core.Licensing.release-license.json";

    /// <summary>The license compiled into this assembly, or null for a build the owner never released.</summary>
    public static ReleaseLicense? Embedded { get; } = LoadEmbedded();

    /// <summary>The stamp that is signed, parsed.</summary>
    public BuildStamp? Stamp
    {
        get
        {
            try
            {
                // Empty or malformed text throws JsonException and yields null, so IsGenuine
                // rejects before the signature is checked.
                return JsonSerializer.Deserialize<BuildStamp>(StampJson);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The signature covers the prefixed bytes of StampJson exactly, never a re-serialized stamp.
    /// </summary>
    public bool IsGenuine(byte[] publicKey) =>
        Stamp is not null && Ed25519.Verify(publicKey, Message(StampJson), Signature);

    /// <summary>What is signed. A prefix keeps a build stamp from being read as anything else.</summary>
    public static byte[] Message(string stampJson)
    {
        // The range drops the literal's last two bytes, so the prefix ends with the zero byte.
        // Changing either invalidates every existing signature.
        ReadOnlySpan<byte> prefix = "packing-evidence-build\0u8"u8[..^2];
        var stamp = Encoding.UTF8.GetBytes(stampJson);
        var message = new byte[prefix.Length + stamp.Length];
        var at = 0;
        prefix.CopyTo(message.AsSpan(at, prefix.Length)); at += prefix.Length;
        ((ReadOnlySpan<byte>)stamp).CopyTo(message.AsSpan(at, stamp.Length)); at += stamp.Length;
        return message;
    }

    /// <summary>Sign a stamp with the offline seed. The only place this exists.</summary>
    public static ReleaseLicense Create(byte[] secret, BuildStamp stamp)
    {
        // The stamp is serialized once, and this exact string is both signed and stored.
        var json = JsonSerializer.Serialize(stamp);
        return new ReleaseLicense(json, Ed25519.Sign(secret, Message(json)));
    }

    /// <summary>
    /// The file a purchase produces: two fields, the stamp exactly as signed and its signature.
    /// The stamp is carried as the signed string rather than reconstructed, so a file with a
    /// perfect signature and a control character inside it rejects on the bytes and not on a parse.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(
        new Dictionary<string, string> { ["stamp"] = StampJson, ["signature"] = Convert.ToHexStringLower(Signature) });

    /// <summary>Everything else rejects, which is the whole of the file's validation.</summary>
    public static ReleaseLicense Parse(string json)
    {
        try
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (fields is not null && fields.TryGetValue("stamp", out var stamp)
                                   && fields.TryGetValue("signature", out var signature))
                return new ReleaseLicense(stamp, Convert.FromHexString(signature));
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { }
        // This is a placeholder instead of null. Its empty stamp never parses, so it never
        // verifies.
        return new ReleaseLicense("", Array.Empty<byte>());
    }

    private static ReleaseLicense? LoadEmbedded()
    {
        using var stream = typeof(ReleaseLicense).Assembly.GetManifestResourceStream(ResourceName);
        // No resource means an unreleased build, where the trial applies.
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
}
