/*
 * Checks that, without a licence, creating a Pa5X set is refused with LicenceRequiredException and
 * nothing is written to the target folder, and that the static Refused event carries the same
 * message.
 */
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Licence;

public sealed class LicenceGateTests
{
    [Fact]
    public void EnsureLicensed_RefusesAWrite_WithTheReason()
    {
        var folder = Directory.CreateTempSubdirectory("gate-").FullName;
        // Other tests may be refused on other threads meanwhile.
        var told = new System.Collections.Concurrent.ConcurrentQueue<string>();
        Action<string> listen = told.Enqueue;
        LicenceGate.Refused += listen;
        try
        {
            Assert.False(LicenceGate.IsLicensed);
            var refusal = Assert.Throws<LicenceRequiredException>(() => NewSetService.CreatePa5x(folder, "NEW"));
            Assert.True(refusal.Message.StartsWith(LicenceGate.DemoMessage, StringComparison.Ordinal)
                        || refusal.Message == LicenceGate.ExpiredMessage);
            Assert.Contains(refusal.Message, told);
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
        finally
        {
            LicenceGate.Refused -= listen;
            Directory.Delete(folder, true);
        }
    }
}
