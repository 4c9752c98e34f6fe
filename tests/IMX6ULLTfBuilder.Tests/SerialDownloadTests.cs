/*
 * Drives IMX6SerialIO against an ImxBoard stub reached through its serial port, which records
 * memory and the last jump target. One test sends a DCD file and a built image with
 * WriteAndRunImx, then reads registers and memory back. The other calls the single download
 * operations one at a time. Each test instance owns its own board and temp directory, and Dispose
 * releases both.
 */
using BoardStub;
using static IMX6ULLTfBuilder.Sdp.SDPCommend;

namespace IMX6ULLTfBuilder.Tests;

public class SerialDownloadTests : IDisposable
{
    private readonly ImxBoard board = new();
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        board.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SerialDownloadSetsUpTheBoardWritesTheImageAndRunsIt()
    {
        string bin = Path.Combine(dir, "a.bin"), dcdFile = Path.Combine(dir, "a.dcd");
        File.WriteAllBytes(bin, ImxBuildTests.Bin(256));
        var dcd = ImxBuildTests.TwoCommandDcd();
        using (var fs = File.Create(dcdFile))
        {
            dcd.WriteTo(fs);
        }
        // Uses the same arguments as the build test, so the IVT sits at 0x877FF400 and the payload
        // at 0x87800000.
        var imx = IMXIVTBuilder.WriteTo(0x1000, 0x400, bin + ".imx", bin, 0, 0x87800000, 0x87800000, dcd);
        float last = 0;

        using var io = new IMX6SerialIO(board.PortName);
        io.WriteAndRunImx(dcdFile, imx.ImxFileInfo.FullName, imx.IVTStruct.SelfAddr, p => last = p);

        // Reads come back little-endian, so 0x000C0000 arrives as 00 00 0C 00.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, io.ReadReg(0x020C4068, 4, AccessFormat.AF_32));
        Assert.Equal(new byte[] { 0x00, 0x00, 0x0C, 0x00 }, io.ReadReg(0x020E04B4, 4, AccessFormat.AF_32));
        Assert.Equal(ImxBuildTests.Bin(256), io.ReadReg(0x87800000, 256, AccessFormat.AF_32));
        // The board reports the IVT entry address, not the self address passed to WriteAndRunImx.
        Assert.Equal(0x87800000u, board.JumpedTo);
        Assert.Equal(100f, last);
    }

    [Fact]
    public void DownloaderButtonsAnswerAsTheRomDoes()
    {
        using var io = new IMX6SerialIO(board.PortName);
        io.OpenDevice(board.PortName);
        Assert.True(io.IsOpened);
        Assert.True(io.WriteReg(0x80000000, 4, 0x12345678, AccessFormat.AF_32));
        Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, io.ReadReg(0x80000000, 4, AccessFormat.AF_32));

        using var ms = new MemoryStream();
        ImxBuildTests.TwoCommandDcd().WriteTo(ms);
        Assert.True(io.WriteDCD(IMX6SerialIO.DCDTempAddr, ms.ToArray()));
        Assert.Equal(0xFFFFFFFFu, board.ReadMemory(0x020C4068));
        Assert.True(io.SkipDCD());

        // No image was written at 0x1234, so the jump fails with a nonzero code that GetErrStatue
        // repeats, and the board records no jump.
        int err = io.JumpTo(0x00001234);
        Assert.NotEqual(0, err);
        Assert.Equal(err, io.GetErrStatue());
        Assert.Null(board.JumpedTo);
    }
}
