/*
 * Checks that the test builder's KORF banks parse back to the same items and save to the identical
 * bytes, in both index formats.
 */
using TORLEVEX.Core.Format.Korf;
using Xunit;
using static TORLEVEX.Tests.Foundation.SetBuilder;

namespace TORLEVEX.Tests.Foundation;

public class KorfWriterTests
{
    [Theory]
    [InlineData(KorfIndexFormat.Fixed24)]
    [InlineData(KorfIndexFormat.Tlv)]
    public void WrittenBankReadsBackAndSavesByteForByte(KorfIndexFormat format)
    {
        // Slots 0 and 31 show that a slot number round-trips beyond the first slot.
        byte[] file = Bank(format, 0x10, ("My Style", 2, 0), ("My Style", 7, 0), ("Waltz", 2, 31), ("Waltz", 7, 31));

        Assert.Empty(KorfContainer.Parse(file).Issues);
        var doc = KorfDocument.Parse(file);
        Assert.Equal(format, doc.Format);
        Assert.Equal([("My Style", 2, 0), ("My Style", 7, 0), ("Waltz", 2, 31), ("Waltz", 7, 31)],
            doc.Items.Select(i => (i.Name, (int)i.Kind, (int)i.Slot)));
        Assert.Equal((byte)0x10, doc.Bank);
        // Saving an unchanged document reproduces the input byte for byte.
        Assert.Equal(file, doc.Save());
    }
}
