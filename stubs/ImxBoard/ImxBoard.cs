// 替身：代替i.MX6ULL开发板（不是真实设备）。在Linux伪终端的主端回应ROM的串行下载协议，
// 以及开发板程序的0x23串口命令；从端路径(/dev/pts/N)就是程序用SerialPort打开的串口名。
using System.Runtime.InteropServices;
using System.Text;

namespace BoardStub
{
    public class ImxBoard : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] private static extern int poll(int[] fds, uint nfds, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int act, byte[] termios);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const int HABOpen = 0x56787856;
        /// <summary>跳转地址处没有IVT时的错误状态</summary>
        private const int ErrNoIvt = 0x33;

        private static readonly string[] CmdNames = { "", "drawbitmap", "printstring", "setbackled", "fullrect", "touchoutscreen", "touchoutpc", "touchcolor",
            "pcmsetsamprote", "pcmplaydata", "pcmplaystop", "emmcread", "emmcwrite", "sdin", "sdread", "sdwrite" };
        private static readonly Dictionary<int, string> SdpNames = new() { [0x0101] = "READ_REGISTER", [0x0202] = "WRITE_REGISTER", [0x0404] = "WRITE_FILE",
            [0x0505] = "ERROR_STATUS", [0x0a0a] = "DCD_WRITE", [0x0b0b] = "JUMP_ADDRESS", [0x0c0c] = "SKIP_DCD_HEADER" };

        private readonly int master, slave;
        private readonly Thread thread;
        private readonly object sendLock = new();
        private volatile bool disposed;
        private readonly Dictionary<uint, byte> memory = new();
        private readonly Dictionary<uint, byte[]> emmc = new(), sd = new();
        private readonly uint[] frame = new uint[800 * 480];
        private readonly StringBuilder console = new();
        private bool skipDcd;

        /// <summary>伪终端从端，当作串口名</summary>
        public string PortName { get; }
        /// <summary>每条命令一行日志</summary>
        public TextWriter? Log { get; set; }
        public int LastError { get; private set; }
        /// <summary>最后一次跳转到的入口地址</summary>
        public uint? JumpedTo { get; private set; }
        public bool BackLight { get; private set; }
        public bool TouchToScreen { get; private set; }
        public bool TouchToPC { get; private set; }
        public int TouchColor { get; private set; }
        public int SampleRate { get; private set; }
        public string ConsoleText { get { lock (console) return console.ToString(); } }

        public ImxBoard()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("无法打开伪终端");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master))!;
            // 自己也打开从端，串口关闭时主端不会读到EIO；并设为原始模式
            slave = open(PortName, O_RDWR | O_NOCTTY);
            byte[] tio = new byte[256];
            tcgetattr(slave, tio);
            cfmakeraw(tio);
            tcsetattr(slave, 0, tio);
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>帧缓冲中的像素ARGB</summary>
        public uint Pixel(int x, int y) => frame[x + y * 800];

        /// <summary>内存中的一个32位值（小端）</summary>
        public uint ReadMemory(uint addr) => Load(addr, 4);

        /// <summary>给开发板一个触摸点，开启触摸输出到PC时发出；像慢速串口一样逐字节到达</summary>
        public void Touch(int x, int y, int w, int h)
        {
            Log?.WriteLine($"touch {x} {y} {w} {h}");
            if (TouchToPC)
            {
                foreach (byte b in new byte[] { 0, 7, 1, (byte)x, (byte)(x >> 8), (byte)y, (byte)(y >> 8), (byte)w, (byte)h })
                {
                    Send(new[] { b });
                    Thread.Sleep(10);
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            thread.Join();
            close(slave);
            close(master);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    byte b = ReadBytes(1)[0];
                    if (b == 0x23)
                    {
                        BoardCommend();
                    }
                    else
                    {
                        SdpCommend(b);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private byte[] ReadBytes(int n)
        {
            byte[] buf = new byte[n];
            byte[] tmp = new byte[Math.Max(n, 1)];
            for (int got = 0; got < n;)
            {
                if (disposed)
                {
                    throw new OperationCanceledException();
                }
                if (poll(new[] { master, 1 }, 1, 100) <= 0)
                {
                    continue;
                }
                int r = (int)read(master, tmp, n - got);
                if (r > 0)
                {
                    Array.Copy(tmp, 0, buf, got, r);
                    got += r;
                }
            }
            return buf;
        }

        private void Send(params byte[][] parts)
        {
            byte[] all = parts.SelectMany(p => p).ToArray();
            lock (sendLock)
            {
                for (int n = 0; n < all.Length;)
                {
                    n += Math.Max(0, (int)write(master, all[n..], all.Length - n));
                }
            }
        }

        private static uint BE(byte[] b, int i, int n = 4)
        {
            uint v = 0;
            for (int k = 0; k < n; k++)
            {
                v = v << 8 | b[i + k];
            }
            return v;
        }

        private static byte[] BEBytes(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private uint Load(uint addr, int n)
        {
            uint v = 0;
            for (int k = n - 1; k >= 0; k--)
            {
                v = v << 8 | memory.GetValueOrDefault(addr + (uint)k);
            }
            return v;
        }

        private void Store(uint addr, uint v, int n)
        {
            for (int k = 0; k < n; k++)
            {
                memory[addr + (uint)k] = (byte)(v >> (8 * k));
            }
        }

        private byte[] LoadBytes(uint addr, int n) => Enumerable.Range(0, n).Select(k => memory.GetValueOrDefault(addr + (uint)k)).ToArray();

        #region ROM的串行下载协议
        private void SdpCommend(byte first)
        {
            byte[] c = new[] { first }.Concat(ReadBytes(15)).ToArray();
            int type = (int)BE(c, 0, 2);
            uint addr = BE(c, 2);
            byte fmt = c[6];
            int count = (int)BE(c, 7);
            uint data = BE(c, 11);
            // Every reply here begins with the HAB-open status because the stub has no security
            // state; the real boot ROM reports the state the chip is actually in.
            byte[] hab = BEBytes(HABOpen);
            Log?.WriteLine($"{SdpNames.GetValueOrDefault(type, $"{type:X04}")} addr={addr:X08} format={fmt:X02} count={count} data={data:X08}");
            switch (type)
            {
                case 0x0101:
                    Send(hab, LoadBytes(addr, count));
                    break;
                case 0x0202:
                    Store(addr, data, fmt == 0x08 ? 1 : fmt == 0x10 ? 2 : 4);
                    Send(hab, BEBytes(0x128A8A12));
                    break;
                case 0x0404:
                    byte[] file = ReadBytes(count);
                    for (int i = 0; i < file.Length; i++)
                    {
                        memory[addr + (uint)i] = file[i];
                    }
                    Send(hab, BEBytes(unchecked((int)0x88888888)));
                    break;
                case 0x0505:
                    Send(hab, BEBytes(LastError));
                    break;
                case 0x0a0a:
                    ApplyDcd(ReadBytes(count));
                    Send(hab, BEBytes(0x128A8A12));
                    break;
                case 0x0b0b:
                    if (memory.GetValueOrDefault(addr) != 0xD1)
                    {
                        LastError = ErrNoIvt;
                        Send(hab, BEBytes(LastError));
                        break;
                    }
                    uint dcd = Load(addr + 12, 4);
                    if (!skipDcd && dcd != 0)
                    {
                        ApplyDcd(LoadBytes(dcd, (int)BE(LoadBytes(dcd, 4), 1, 2)));
                    }
                    skipDcd = false;
                    // The stub only records the entry point from the IVT and keeps answering on
                    // the port, whereas the real ROM starts the image at that entry and stops
                    // serving download commands.
                    JumpedTo = Load(addr + 4, 4);
                    Log?.WriteLine($"jump to {JumpedTo:X08}");
                    Send(hab);
                    break;
                case 0x0c0c:
                    skipDcd = true;
                    Send(hab, BEBytes(unchecked((int)0x900DD009)));
                    break;
            }
        }

        /// <summary>执行DCD表中的写数据命令</summary>
        private void ApplyDcd(byte[] t)
        {
            if (t.Length < 4 || t[0] != 0xD2)
            {
                return;
            }
            int len = Math.Min((int)BE(t, 1, 2), t.Length);
            for (int i = 4; i + 4 <= len;)
            {
                int clen = (int)BE(t, i + 1, 2);
                int width = t[i + 3] & 0x07, flags = t[i + 3] & 0x18;
                // Only write-data commands (0xCC) change memory here; check-data, unlock and NOP
                // commands are skipped by their length, whereas the i.MX boot ROM polls a
                // check-data command's register until its condition holds or the count runs out.
                if (t[i] == 0xCC)
                {
                    for (int j = i + 4; j + 8 <= i + clen; j += 8)
                    {
                        uint a = BE(t, j), v = BE(t, j + 4);
                        uint cur = Load(a, width);
                        Store(a, flags == 0x08 ? cur & ~v : flags == 0x18 ? cur | v : v, width);
                    }
                }
                i += Math.Max(clen, 4);
            }
        }
        #endregion

        #region 开发板程序的串口命令
        private void BoardCommend()
        {
            byte[] c = ReadBytes(ReadBytes(1)[0]);
            byte[] reply = Array.Empty<byte>();
            Log?.WriteLine($"{(c[0] < CmdNames.Length ? CmdNames[c[0]] : c[0])} {Convert.ToHexString(c, 1, c.Length - 1)}");
            switch (c[0])
            {
                case 1:
                    byte[] px = ReadBytes((int)BE(c, 5, 3));
                    int off = (int)BE(c, 2, 3);
                    for (int k = 0; k * 4 < px.Length; k++)
                    {
                        SetPixel(off + k, (uint)(px[k * 4 + 3] << 24 | px[k * 4 + 2] << 16 | px[k * 4 + 1] << 8 | px[k * 4]), c[1]);
                    }
                    break;
                case 2:
                    lock (console)
                    {
                        console.Append(Encoding.ASCII.GetString(c, 5, c.Length - 5));
                    }
                    break;
                case 3: BackLight = c[1] != 0; break;
                case 4:
                    int x = (int)BE(c, 2, 2), y = (int)BE(c, 4, 2), w = (int)BE(c, 6, 2), h = (int)BE(c, 8, 2);
                    for (int cy = y; cy < Math.Min(y + h, 480); cy++)
                    {
                        for (int cx = x; cx < Math.Min(x + w, 800); cx++)
                        {
                            SetPixel(cx + cy * 800, BE(c, 10), c[1]);
                        }
                    }
                    break;
                case 5: TouchToScreen = c[1] != 0; break;
                case 6: TouchToPC = c[1] != 0; break;
                case 7: TouchColor = (int)BE(c, 1); break;
                case 8: SampleRate = (int)BE(c, 1); break;
                case 9: reply = SampleRate > 0 ? new byte[] { 1 } : reply; break;
                case 10: SampleRate = 0; break;
                case 11: reply = ReadSectors(emmc, BE(c, 1), c[5]); break;
                case 12: WriteSectors(emmc, BE(c, 1), ReadBytes(c[5] * 512)); break;
                case 13: reply = new byte[] { 1 }; break;
                case 14: reply = ReadSectors(sd, BE(c, 1), c[5]); break;
                case 15: WriteSectors(sd, BE(c, 1), ReadBytes(c[5] * 512)); break;
            }
            Send(new[] { (byte)(reply.Length >> 8), (byte)reply.Length }, reply);
        }

        private void SetPixel(int p, uint argb, byte method)
        {
            if (p < 0 || p >= frame.Length)
            {
                return;
            }
            if (method == 0)
            {
                frame[p] = argb;
                return;
            }
            uint a = argb >> 24, d = frame[p], r = 0xFF000000;
            for (int s = 0; s < 24; s += 8)
            {
                r |= (((argb >> s) & 0xFF) * a + ((d >> s) & 0xFF) * (255 - a)) / 255 << s;
            }
            frame[p] = r;
        }

        private static byte[] ReadSectors(Dictionary<uint, byte[]> disk, uint sector, int count)
        {
            return Enumerable.Range(0, count).SelectMany(k => disk.GetValueOrDefault(sector + (uint)k) ?? new byte[512]).ToArray();
        }

        private static void WriteSectors(Dictionary<uint, byte[]> disk, uint sector, byte[] data)
        {
            for (int k = 0; k * 512 < data.Length; k++)
            {
                disk[sector + (uint)k] = data[(k * 512)..((k + 1) * 512)];
            }
        }
        #endregion
    }
}
