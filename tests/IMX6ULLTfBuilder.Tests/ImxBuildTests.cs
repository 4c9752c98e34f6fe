
/*
 * Builds .imx images from a raw binary and a DCD command list with IMXIVTBuilder.WriteTo, then
 * checks the header, the boot data, the DCD bytes and where the payload lands against worked
 * addresses. Each test instance gets its own temp directory, which Dispose removes. TwoCommandDcd
 * and Bin are shared with the serial download tests.
 */
namespace IMX6ULLTfBuilder.Tests;

public class ImxBuildTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Holds two write commands, each a single 32-bit Write1 address/value pair; the serial tests
    /// read these same addresses back to show the DCD ran.
    /// </summary>
    internal static IMXDCDCmdArray TwoCommandDcd()
    {
        var dcd = new IMXDCDCmdArray();
        foreach (var (a, v) in new[] { (0x020C4068u, 0xFFFFFFFFu), (0x020E04B4u, 0x000C0000u) })
        {
            var w = new DCDWriteDataCommend(DCDWriteDataCommend.WriteDataMask.Write1, WriteWidth.bit32);
            w.RegValues.Add(new WriteDataCmdParam(new byte[8], 0) { Addr = a, Value = v });
            dcd.Commends.Add(w);
        }
        return dcd;
    }

    /// <summary>
    /// Byte i is (i*7+1) cut to a byte, so Bin(3) is 1, 8, 15. Because 7 is odd, the pattern
    /// repeats only every 256 bytes, so a shifted copy fails the comparison.
    /// </summary>
    internal static byte[] Bin(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + 1)).ToArray();

    [Fact]
    public void BuildsImxFromBinAndReadsItBack()
    {
        string bin = Path.Combine(dir, "a.bin"), imx = Path.Combine(dir, "a.imx");
        File.WriteAllBytes(bin, Bin(300));
        var dcd = TwoCommandDcd();
        IMXIVTBuilder.WriteTo(0x1000, 0x400, imx, bin, 0, 0x87800000, 0x87800000, dcd);

        var r = new IMXIVTBuilder(imx);
        var ivt = r.IVTStruct;
        Assert.Equal((0xD1, 0x20, 0x40), (ivt.Tag, ivt.Length, ivt.Version));
        // With 0x1000 and 0x400, the IVT sits at 0x87800000 - 0x1000 + 0x400 = 0x877FF400, with
        // the boot data 0x20 after it and the DCD 0x2C after it.
        Assert.Equal((0x87800000u, 0x877FF42Cu, 0x877FF420u, 0x877FF400u, 0u), (ivt.EntryEnterAddr, ivt.DCDAddr, ivt.BootDataAddr, ivt.SelfAddr, ivt.CSFAddr));
        Assert.Equal((0x877FF000u, 0x1000u + 300, 0u), (r.BootDataStruct.StartAddr, r.BootDataStruct.EntryLength, r.BootDataStruct.PluginAddr));
        using var a = new MemoryStream();
        using var b = new MemoryStream();
        dcd.WriteTo(a);
        r.DCDCmds.WriteTo(b);
        Assert.Equal(a.ToArray(), b.ToArray());
        byte[] file = File.ReadAllBytes(imx);
        // The file begins at the IVT, so the payload starts at file offset 0x87800000 - 0x877FF400
        // = 0xC00.
        Assert.Equal(Bin(300), file[(int)(ivt.EntryEnterAddr - ivt.SelfAddr)..]);
    }

    [Fact]
    public void BinOffsetSkipsTheStartOfTheBin()
    {
        string bin = Path.Combine(dir, "b.bin"), imx = Path.Combine(dir, "b.imx");
        File.WriteAllBytes(bin, Bin(300));
        var r = IMXIVTBuilder.WriteTo(0x400, 0x100, imx, bin, 0x10, 0x80000000, 0x80000000, new IMXDCDCmdArray());
        Assert.Equal(0x400u + 300 - 0x10, r.BootDataStruct.EntryLength);
        // 0x80000000 - 0x400 + 0x100 = 0x7FFFFD00, and the 0x10-byte bin offset comes off both the
        // length and the payload, which starts at file offset 0x300.
        Assert.Equal(0x7FFFFD00u, r.IVTStruct.SelfAddr);
        Assert.Equal(Bin(300)[0x10..], File.ReadAllBytes(imx)[0x300..]);
    }
}
