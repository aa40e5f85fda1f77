using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PackingEvidence.Core.Tests;

/// <summary>A key pair made for the tests alone; the program never sees it.</summary>
internal sealed class TestKeys
{
    public TestKeys()
    {
        var secret = new Ed25519PrivateKeyParameters(new SecureRandom());
        Secret = secret.GetEncoded();
        Public = secret.GeneratePublicKey().GetEncoded();
    }

    public byte[] Secret { get; }
    public byte[] Public { get; }
}
