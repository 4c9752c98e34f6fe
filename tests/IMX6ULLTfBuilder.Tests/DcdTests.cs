
/*
 * Builds a DCD table with one command of each kind, writes it, checks the raw bytes, then reads it
 * back and rewrites it to confirm the output is unchanged. Further tests cover a check-data
 * command without a count and a stream that has trailing bytes after the table.
 */
namespace IMX6ULLTfBuilder.Tests;

public class DcdTests
{
    private static IMXDCDCmdArray MakeTable()
    {
        var dcd = new IMXDCDCmdArray();
        var w = new DCDWriteDataCommend(DCDWriteDataCommend.WriteDataMask.Set, WriteWidth.bit32);
        // The eight bytes hold the address and then the value, both big-endian, which the
        // read-back below shows as 0x020C4068 and 0xFFFFFFFF.
        w.RegValues.Add(new WriteDataCmdParam(new byte[] { 0x02, 0x0C, 0x40, 0x68, 0xFF, 0xFF, 0xFF, 0xFF }, 0));
        w.RegValues.Add(new WriteDataCmdParam(new byte[8], 0) { Addr = 0x020E04B4, Value = 0x000C0000 });
        dcd.Commends.Add(w);
        dcd.Commends.Add(new DCDCheckDataCmd(DCDCheckDataCmd.CheckDataMask.UnEqual0, WriteWidth.bit16) { Address = 0x021B0018, Mask = 0x00000001, Count = 0x10 });
        dcd.Commends.Add(new DCDNopCommend());
        var u = new DCDUnLockCommend(0x14);
        u.Values.Add(0xAABBCCDD);
        dcd.Commends.Add(u);
        return dcd;
    }

    [Fact]
    public void TableWrittenAndReadBackKeepsEveryCommand()
    {
        using var ms = new MemoryStream();
        // 52 = 4 header + 20 write-data (4 plus two 8-byte pairs) + 16 check-data with count + 4
        // NOP + 8 unlock with one value.
        Assert.Equal(52, MakeTable().WriteTo(ms));
        byte[] b = ms.ToArray();
        // 表头 D2 0034 40，第一个命令 CC 0014 1C 020C4068 FFFFFFFF
        Assert.Equal(new byte[] { 0xD2, 0x00, 0x34, 0x40, 0xCC, 0x00, 0x14, 0x1C, 0x02, 0x0C, 0x40, 0x68, 0xFF }, b[..13]);
        // 检查命令 CF 0010 1A
        Assert.Equal(new byte[] { 0xCF, 0x00, 0x10, 0x1A }, b[24..28]);

        ms.Position = 0;
        var back = new IMXDCDCmdArray(ms);
        Assert.Equal(52, back.Length);
        Assert.Equal(0x40, back.Version);
        var w = Assert.IsType<DCDWriteDataCommend>(back.Commends[0]);
        // 0x1C carries width 4 in its low three bits and the flag bits 0x18 above them.
        Assert.Equal(0x1C, w.CommendParam);
        Assert.Equal(new[] { (0x020C4068u, 0xFFFFFFFFu), (0x020E04B4u, 0x000C0000u) }, w.RegValues.Select(p => (p.Addr, p.Value)));
        var c = Assert.IsType<DCDCheckDataCmd>(back.Commends[1]);
        Assert.Equal((0x021B0018u, 1u, (uint?)0x10, (byte)0x1A), (c.Address, c.Mask, c.Count, c.CommendParam));
        Assert.IsType<DCDNopCommend>(back.Commends[2]);
        var u = Assert.IsType<DCDUnLockCommend>(back.Commends[3]);
        Assert.Equal((byte)0x14, u.CommendParam);
        Assert.Equal(new[] { 0xAABBCCDDu }, u.Values);
        using var again = new MemoryStream();
        back.WriteTo(again);
        // A byte-for-byte match shows that parsing keeps everything writing needs.
        Assert.Equal(b, again.ToArray());
    }

    [Fact]
    public void CheckDataWithoutCountIsTwelveBytesAndReadsBackWithoutCount()
    {
        var dcd = new IMXDCDCmdArray();
        dcd.Commends.Add(new DCDCheckDataCmd(DCDCheckDataCmd.CheckDataMask.Equal, WriteWidth.bit32) { Address = 0x10, Mask = 0x20 });
        dcd.Commends.Add(new DCDNopCommend());
        using var ms = new MemoryStream();
        dcd.WriteTo(ms);
        // Without a count the check command is 12 bytes (header, address, mask), so the whole
        // table is 20 bytes.
        Assert.Equal(4 + 12 + 4, ms.Length);
        ms.Position = 0;
        var back = new IMXDCDCmdArray(ms);
        var c = Assert.IsType<DCDCheckDataCmd>(back.Commends[0]);
        Assert.Null(c.Count);
        Assert.Equal(0x20u, c.Mask);
        Assert.IsType<DCDNopCommend>(back.Commends[1]);
    }

    [Fact]
    public void ReadingStopsAtTheHeadersLength()
    {
        using var ms = new MemoryStream();
        MakeTable().WriteTo(ms);
        // 旧文件残留的字节：表头之后不再读
        ms.Write(new byte[] { 0xCC, 0x00, 0x0C, 0x04, 1, 2, 3, 4, 5, 6, 7, 8 });
        ms.Position = 0;
        var back = new IMXDCDCmdArray(ms);
        Assert.Equal(4, back.Commends.Count);
        // The constructor stops after the 52 bytes the header gives, so the 12 appended bytes stay
        // unread and add no fifth command.
        Assert.Equal(52, ms.Position);
    }
}
