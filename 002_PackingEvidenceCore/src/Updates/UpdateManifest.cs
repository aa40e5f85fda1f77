using System.Text.Json;
using System.Text.Json.Serialization;
using PackingEvidence.Core.Licensing;

namespace PackingEvidence.Core.Updates;

/// <summary>
/// One product release. <c>path</c> is the location of the release file
/// to download.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("publishedAt")] string PublishedAt)
{
    /// <summary>The build metadata of Version; kept out of the JSON so signatures cover the same bytes.</summary>
    [JsonIgnore]
    public string? Commit => ReleaseVersion.Commit(Version);

    /// <summary>The exact bytes the ISSUER signs: a fixed domain tag
    /// followed by the manifest JSON, so a manifest signature can never
    /// be confused with another kind of signature.</summary>
    public static byte[] Message(string manifestJson)
    {
        // The trailing NUL byte ends the tag, so the JSON body cannot run into it. A 200-byte
        // UTF-8 manifest gives a 226-byte message, because the tag is 26 bytes.
        ReadOnlySpan<byte> tag = "packing-evidence-manifest\0"u8;
        var body = System.Text.Encoding.UTF8.GetBytes(manifestJson);
        var msg = new byte[tag.Length + body.Length];
        var o = 0;
        tag.CopyTo(msg.AsSpan(o, tag.Length)); o += tag.Length;
        body.CopyTo(msg.AsSpan(o, body.Length)); o += body.Length;
        return msg;
    }

    /// <summary>Sign with the ISSUER key; the envelope pairs the exact
    /// manifest JSON with its Ed25519 signature in hex.</summary>
    public string Sign(byte[] secret)
    {
        var manifestJson = JsonSerializer.Serialize(this);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["manifest"] = manifestJson,
            ["signature"] = Convert.ToHexStringLower(Ed25519.Sign(secret, Message(manifestJson))),
        });
    }

    /// <summary>Parse an envelope and verify it against the public key;
    /// null when it is malformed or the signature does not check out.</summary>
    public static UpdateManifest? Verify(string signedJson, byte[] publicKey)
    {
        try
        {
            // Any non-string value in the envelope throws a JsonException here, which is caught
            // below.
            var env = JsonSerializer.Deserialize<Dictionary<string, string>>(signedJson);
            // Non-hex or odd-length signature text throws a FormatException and yields null.
            if (env is null
                || !env.TryGetValue("manifest", out var manifestJson)
                || !env.TryGetValue("signature", out var sigHex)
                || !Ed25519.Verify(publicKey, Message(manifestJson), Convert.FromHexString(sigHex)))
            {
                return null;
            }
            // This deserializes the exact string whose bytes were verified, never a re-serialized
            // copy, so verification does not depend on serializer output.
            return JsonSerializer.Deserialize<UpdateManifest>(manifestJson);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Only JSON and hex errors are turned into null; other exceptions propagate.
            return null;
        }
    }
}
