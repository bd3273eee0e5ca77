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
        byte[] file = Bank(format, 0x10, ("My Style", 2, 0), ("My Style", 7, 0), ("Waltz", 2, 31), ("Waltz", 7, 31));

        Assert.Empty(KorfContainer.Parse(file).Issues);
        var doc = KorfDocument.Parse(file);
        Assert.Equal(format, doc.Format);
        Assert.Equal([("My Style", 2, 0), ("My Style", 7, 0), ("Waltz", 2, 31), ("Waltz", 7, 31)],
            doc.Items.Select(i => (i.Name, (int)i.Kind, (int)i.Slot)));
        Assert.Equal((byte)0x10, doc.Bank);
        Assert.Equal(file, doc.Save());

        // A renamed slot saves into a file that parses again with the new name.
        doc.Items[2] = doc.Items[2].WithName("Polka");
        Assert.Equal("Polka", KorfDocument.Parse(doc.Save()).Items[2].Name);
    }

    [Fact]
    public void EndBlockListsTheOffsetsOfIndexAndContentBlocks()
    {
        var doc = KorfDocument.CreateEmpty(KorfIndexFormat.Fixed24);
        doc.Items.Add(new KorfItem(Record(KorfIndexFormat.Fixed24, "My Style", 2, 0x10, 0), KorfWriter.MakeBlock(0x02000000, new byte[32]), KorfIndexFormat.Fixed24));
        doc.Items.Add(new KorfItem(Record(KorfIndexFormat.Fixed24, "My Style", 7, 0x10, 0), KorfWriter.MakeBlock(0x07000000, new byte[16]), KorfIndexFormat.Fixed24));

        byte[] file = doc.Save();

        Assert.Equal(180, file.Length);
        Assert.Equal("01000114000000AC02000018", Convert.ToHexString(file, 0, 12));
        Assert.Equal("FE000018000000184B4245470000001C000000540000007C4B454E4400000003", Convert.ToHexString(file[^32..]));
    }
}
