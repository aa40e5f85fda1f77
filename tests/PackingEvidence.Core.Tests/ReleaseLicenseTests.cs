using System.Text;
using PackingEvidence.Core.Licensing;

namespace PackingEvidence.Core.Tests;

public sealed class ReleaseLicenseTests
{
    [Fact]
    public void SignedStampVerifies_AndFailsOnceOneByteChanges()
    {
        var keys = new TestKeys();
        var release = ReleaseLicense.Create(keys.Secret, new BuildStamp("b1", 1_700_000_000, 14, "1.0.0"));
        Assert.True(ReleaseLicense.Parse(release.ToJson()).IsGenuine(keys.Public));
        Assert.False(release.IsGenuine(new TestKeys().Public));

        var bytes = Encoding.UTF8.GetBytes(release.StampJson);
        bytes[^3] ^= 1;
        Assert.False((release with { StampJson = Encoding.UTF8.GetString(bytes) }).IsGenuine(keys.Public));
    }
}
