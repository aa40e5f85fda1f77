using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace PackingEvidence.Core.Licensing;

/// <summary>
/// The license code: a short signed text bound to one computer or to any computer. The
/// date it runs out is inside the signed part, so it cannot be changed afterwards.
/// </summary>
public static class LicenseCode
{
    /// <summary>
    /// The alphabet: no I / L / O / U so a code read over the phone is not misread.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Code version: the license is for one named computer.</summary>
    public const byte PcVersion = 2;

    /// <summary>Code version: one release, any computer (for review machines).</summary>
    public const byte GlobalVersion = 3;

    /// <summary>The 'forever' date: the license does not run out.</summary>
    public const uint Forever = uint.MaxValue;

    /// <summary>How much of the hash of the computer's identity the license is tied to.</summary>
    public const int PcIdBytes = 10;

    /// <summary>The code is this many bytes inside, so pasting the wrong text is caught.</summary>
    const int CodeBytes = 1 + 4 + 1 + 3 + 64;

    /// <summary>
    /// Turns bytes into a string of code characters, big-endian. The first characters are
    /// zero when the bytes start with zeros. The string is as long as the bytes need.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Pad the bit count up to a multiple of five so the last character is full. Ten bytes make
        // 80 bits, so spill 0 and 16 characters. The 73-byte code makes 584 bits, so spill 1 and
        // 117 characters.
        var spill = (5 - (data.Length * 8 % 5)) % 5;
        // The unsigned big-endian read keeps leading zero bytes as value, and the shift puts the
        // padding bits on the right.
        var value = new BigInteger(data, isUnsigned: true, isBigEndian: true) << spill;
        // Characters are emitted high to low and each holds five bits. Leading zero bits become
        // '0' characters, so the length depends only on the byte count.
        var length = (data.Length * 8 + spill) / 5;
        var sb = new StringBuilder(length);

        for (var i = 0; i < length; i++)
            sb.Append(Alphabet[(int)((value >> (5 * (length - 1 - i))) & 31)]);

        return sb.ToString();
    }

    /// <summary>
    /// Turns the string back into bytes. Raises if a character is not a code character or
    /// if the length could not have come from Encode().
    /// </summary>
    public static byte[] Decode(string text)
    {
        var sb = new StringBuilder();
        // Upper-casing first lets a lower-case code typed by hand be read the same.
        foreach (var c in text.ToUpperInvariant())
        {
            // Spaces and dashes are skipped; I and L are read as one, O as zero. Anything
            // else that is not a character of the code is an error.
            if (char.IsWhiteSpace(c) || c == '-')
                continue;
            // These are the letters left out of the alphabet that could be read in place of 1 and
            // 0; 'U' is not mapped and is rejected.
            var x = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (!Alphabet.Contains(x))
                throw new LicenseException(Localization.L.T("license.err.notCode"));
            sb.Append(x);
        }
        // An input of only spaces or dashes would decode to no bytes, so it is refused here.
        if (sb.Length == 0)
            throw new LicenseException(Localization.L.T("license.err.notCode"));

        var value = BigInteger.Zero;
        foreach (var c in sb.ToString())
            value = (value << 5) | Alphabet.IndexOf(c);

        // From the character count alone, this is the number of padding bits Encode could have
        // added. 117 characters make 585 bits, so 1 padding bit and 73 bytes.
        var spill = (sb.Length * 5) % 8;
        // Bits short of a whole byte are the padding Encode added on the right; they are dropped.
        var bytes = (sb.Length * 5) / 8;
        // Dropping the padding before the byte conversion keeps the value aligned to whole bytes.
        value >>= spill;
        var data = new byte[bytes];
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // A value too large for the byte count means the length or the top character could not
        // have come from Encode.
        if (raw.Length > bytes)
            throw new LicenseException(Localization.L.T("license.err.notCode"));
        // ToByteArray drops leading zero bytes, so the result is right-aligned into the
        // full-length array to put them back.
        raw.CopyTo(data, bytes - raw.Length);
        return data;
    }

    /// <summary>Writes a string in groups of four, so it is not one long line to copy.</summary>
    public static string Group(string text, int size = 4)
        => string.Join("-", Enumerable.Range(0, (text.Length + size - 1) / size)
            .Select(i => text.Substring(i * size, Math.Min(size, text.Length - i * size))));

    /// <summary>The code to send to get a license.</summary>
    public static string PcId(ReadOnlySpan<byte> pc) => Group(Encode(pc));

    /// <summary>The code back into the bytes of the computer's identity.</summary>
    public static byte[] ParsePcId(string text)
    {
        // Any decode failure is reported as a bad computer code, not as a bad license code.
        byte[] bytes;
        try { bytes = Decode(text); }
        catch (LicenseException) { throw new LicenseException(Localization.L.T("license.err.pcId")); }
        // Only the exact PcIdBytes length is accepted. Encode of 10 bytes gives 16 characters,
        // grouped as four groups of four.
        if (bytes.Length != PcIdBytes)
            throw new LicenseException(Localization.L.T("license.err.pcId"));
        return bytes;
    }

    /// <summary>A code in the same wording however many spaces or dashes there were.</summary>
    public static string Normalize(string text) => Group(Encode(Decode(text)));

    /// <summary>
    /// Makes a license code.
    /// </summary>
    /// <param name="secret">The Ed25519 private key the code is signed with.</param>
    /// <param name="pc">
    /// The PcId bytes of the customer's computer; null makes a license for any computer.
    /// </param>
    /// <param name="until">When the license runs out; null is the 'forever' date.</param>
    /// <param name="extras">Flag bits whose meaning is for the caller.</param>
    /// <param name="codeId">
    /// Three bytes kept so a license can be told apart; random when not given.
    /// </param>
    public static string Make(byte[] secret, byte[]? pc, DateTimeOffset? until,
                              byte extras = 0, byte[]? codeId = null)
    {
        // The head layout is version (1), minutes (4), extras (1) and codeId (3). That is the
        // first 9 of the CodeBytes, and the 64-byte signature follows.
        var head = new byte[9];
        head[0] = pc == null ? GlobalVersion : PcVersion;
        // Real dates are clamped below uint.MaxValue so no date can collide with Forever. Minutes
        // since 1970 in 32 bits reach past the year 10000.
        var minutes = until == null ? Forever
                                    : (uint)Math.Clamp(until.Value.ToUnixTimeSeconds() / 60, 0, uint.MaxValue - 1);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(1), minutes);
        head[5] = extras;
        (codeId ?? RandomNumberGenerator.GetBytes(3)).AsSpan(0, 3).CopyTo(head.AsSpan(6));

        // The computer's identity is signed over but not stored in the code. A check on another
        // computer builds a different message and fails.
        var signature = Ed25519.Sign(secret, Message(head, pc ?? AnyPc));
        return Group(Encode([.. head, .. signature]));
    }

    /// <summary>
    /// Reads a license code: raises if it is damaged or was made for a different computer
    /// or release. Whether it has run out and what the extras flags mean is for the caller
    /// to check.
    /// </summary>
    public static LicenseCodeInfo Read(string text, byte[] pc, byte[] publicKey)
    {
        var bytes = Decode(text);
        // The fixed length and known version bytes reject pasted text of other kinds before any
        // signature work.
        if (bytes.Length != CodeBytes || bytes[0] is not (PcVersion or GlobalVersion))
            throw new LicenseException(Localization.L.T("license.err.incomplete"));

        var head = bytes[..9];
        var pcScope = bytes[0] == PcVersion;
        // The version byte itself is signed inside head, so switching a computer code to the
        // any-computer version breaks the signature.
        if (!Ed25519.Verify(publicKey, Message(head, pcScope ? pc : AnyPc), bytes[9..]))
            throw new LicenseException(Localization.L.T(pcScope ? "license.err.otherPc"
                                                                : "license.err.otherApp"));

        var minutes = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1));
        return new(
            Convert.ToHexStringLower(head[6..9]),
            minutes == Forever ? null
                               : DateTimeOffset.FromUnixTimeSeconds(minutes * 60L),
            !pcScope,
            head[5]
        );
    }

    /// <summary>"packing-evidence-code" + NUL, head, PcId || any-pc.</summary>
    static byte[] Message(byte[] head, byte[] pc)
        => [.. "packing-evidence-code\0"u8, .. head, .. pc];

    /// <summary>
    /// What a license for any computer is signed over in place of a computer's identity.
    /// </summary>
    static readonly byte[] AnyPc = "any-pc"u8.ToArray();
}
