
/*
 * Uses a temporary 8192-byte file filled with 0xFF in place of a card, checking that an image
 * lands at byte 1024 in whole sectors and that a write past the given size throws and changes
 * nothing.
 */
namespace IMX6ULLTfBuilder.Tests;

public class DiskIOTests : IDisposable
{
    private readonly string card = Path.GetTempFileName();

    public DiskIOTests() => File.WriteAllBytes(card, Enumerable.Repeat((byte)0xFF, 8192).ToArray());

    public void Dispose() => File.Delete(card);

    [Fact]
    public void ImxStandsAtByte1024AndTheFirstSectorsAreUntouched()
    {
        byte[] imx = ImxBuildTests.Bin(700);
        // 与BDownTF_Click一样：按512字节补齐，逐扇区写在1024 + i
        byte[] data = imx.Concat(new byte[512 - (imx.Length & 0x1FF)]).ToArray();
        using (var dio = new DiskIO(card, 8192))
        {
            for (int i = 0; i < data.Length; i += 512)
            {
                dio.WritSector(data.Skip(i).Take(512).ToArray(), 1024 + i);
            }
        }
        byte[] after = File.ReadAllBytes(card);
        Assert.All(after[..1024], b => Assert.Equal(0xFF, b));
        Assert.Equal(data, after[1024..2048]);
        Assert.All(after[2048..], b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void RefusesToWritePastTheDiskSize()
    {
        using (var dio = new DiskIO(card, 4096))
        {
            // 3840 + 512 ends at 4352, past the 4096 given to DiskIO, even though the file itself
            // is 8192 bytes.
            Assert.Throws<IOException>(() => dio.WritSector(new byte[512], 3584 + 256));
        }
        Assert.All(File.ReadAllBytes(card), b => Assert.Equal(0xFF, b));
    }
}
