/*
 * Drives the serial-port command extensions against the ImxBoard stub over a pseudo-terminal and
 * checks the stub's state after each command: backlight and frame-buffer drawing, console text, SD
 * and eMMC sectors, touch output to the PC, and PCM playback. Each test gets a fresh board and a
 * port opened on the board's slave name, and both are disposed afterwards.
 */
using System.Drawing;
using System.IO.Ports;
using System.Text;
using BoardStub;

namespace IMX6ULLTfBuilder.Tests;

public class BoardCommandTests : IDisposable
{
    private readonly ImxBoard board = new();
    private readonly SerialPort port;

    public BoardCommandTests()
    {
        // 与MainWindow.CbImxComStatue_Checked打开TransPort一样
        port = new SerialPort(board.PortName)
        {
            BaudRate = 115200,
            DataBits = 8,
            Encoding = Encoding.Default,
            Parity = Parity.None,
            StopBits = StopBits.One,
            ReadTimeout = 3000,
            WriteTimeout = 3000
        };
        port.Open();
    }

    public void Dispose()
    {
        port.Dispose();
        board.Dispose();
    }

    [Fact]
    public void LcdFillAndBitmapLandInTheFrameBuffer()
    {
        Assert.True(port.SetLCDBackLedStatue(true));
        Assert.True(board.BackLight);
        Assert.True(port.FullRect(10, 20, 30, 40, IMXPortCmdLib.ImxBitmapMethod.directSet, unchecked((int)0xFF0000FF)));
        // The fill covers x 10 to 39 and y 20 to 59, so (39,59) is the last blue pixel and (40,59)
        // stays zero.
        Assert.Equal(0xFF0000FFu, board.Pixel(39, 59));
        Assert.Equal(0u, board.Pixel(40, 59));
        Assert.True(port.DrawBitmap(11 + 21 * 800, new[] { Color.FromArgb(255, 255, 0, 0), Color.FromArgb(255, 0, 255, 0) }, IMXPortCmdLib.ImxBitmapMethod.directSet));
        Assert.Equal(0xFFFF0000u, board.Pixel(11, 21));
        Assert.Equal(0xFF00FF00u, board.Pixel(12, 21));
        // The bitmap starts at pixel index 11 + 21*800, which is (11,21); its two colours cover
        // (11,21) and (12,21), and (13,21) keeps the blue fill.
        Assert.Equal(0xFF0000FFu, board.Pixel(13, 21));
    }

    [Fact]
    public void ConsolePrintsTextAndRefusesLongStrings()
    {
        Assert.True(port.PrintString("hello imx\n", unchecked((int)0xFF000000)));
        Assert.Equal("hello imx\n", board.ConsoleText);
        // The stub reads each 0x23 command's length as a single byte and takes console text from
        // offset 5 of the body; a 250-character string is expected to throw.
        Assert.Throws<ArgumentException>(() => port.PrintString(new string('a', 250), 0));
    }

    [Fact]
    public void SectorsWrittenToSdAndEmmcReadBack()
    {
        byte[] data = Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray();
        Assert.True(port.WriteSdBlock(2, data));
        // The 1024 bytes cover sectors 2 and 3.
        Assert.Equal(data, port.ReadSdBlock(2, 2));
        Assert.True(port.WriteEmmcBlock(5, data));
        // The 1024 bytes fill sectors 5 and 6; sector 7 was never written, so the stub returns 512
        // zero bytes for it.
        Assert.Equal(data.Concat(new byte[512]), port.ReadEmmcBlock(5, 3));
        Assert.True(port.IsSdIn());
    }

    [Fact]
    public async Task TouchPointsReachThePcWhileListening()
    {
        var got = new TaskCompletionSource<IMXPortCmdLib.TouchPoint>();
        var second = new TaskCompletionSource<IMXPortCmdLib.TouchPoint>();
        // The handler puts the first point into got; after that, TrySetResult on got returns
        // false, so the next point goes to second.
        Assert.True(port.SetTouchOutToPC(true, pt => { if (!got.TrySetResult(pt)) second.TrySetResult(pt); }));
        // 每个点都逐字节到达：长度头和数据要读全，下一帧才能对齐
        board.Touch(300, 400, 5, 6);
        var p = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((300, 400, 5, 6), (p.PointX, p.PointY, p.SizeW, p.SizeH));
        board.Touch(700, 20, 3, 4);
        p = await second.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((700, 20, 3, 4), (p.PointX, p.PointY, p.SizeW, p.SizeH));
        // While touch output to the PC is on, other commands are expected to throw with this
        // message until it is switched off.
        var ex = Assert.Throws<IOException>(() => port.IsSdIn());
        Assert.Equal("先关闭虚拟控制台再操作！", ex.Message);
        Assert.True(port.SetTouchOutToPC(false, null));
        Assert.False(board.TouchToPC);
        Assert.True(port.IsSdIn());
    }

    [Fact]
    public void PcmPlaysOnlyOnceARateIsSet()
    {
        // The stub answers play-data with one byte only after a sample rate is set and with an
        // empty reply otherwise, which gives the results 1 and 0 here.
        Assert.Equal(0, port.PCMPlayData(new byte[16]));
        Assert.True(port.PCMSetSampleRote(44100, 16, 2));
        Assert.Equal(44100, board.SampleRate);
        Assert.Equal(1, port.PCMPlayData(new byte[16]));
        Assert.True(port.PCMStopPlay());
        Assert.Equal(0, port.PCMPlayData(new byte[16]));
    }

    [Fact]
    public void CommandOnAClosedPortFails()
    {
        port.Close();
        var ex = Assert.Throws<IOException>(() => port.SetTouchColour(0x12345678));
        Assert.Equal("没有打开串口", ex.Message);
    }
}
