/*
 * Reads and writes an i.MX DCD table: a four-byte header (tag 0xD2, a big-endian 16-bit length
 * that counts the header, then a version) followed by commands. The stream constructor checks the
 * tag and reads exactly the length the header gives. It then picks a command class from each
 * command's first byte, lets that class parse itself from the buffer at the current offset, and
 * advances by that command's Length. WriteTo writes the header with Length recomputed from the
 * commands, then lets each command write itself using the internal big-endian helpers.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// DCD命令表，所有多字节字段都是大端
    /// </summary>
    public class IMXDCDCmdArray
    {
        /// <summary>
        /// 默认DCD目录
        /// </summary>
        public static string DefDCDDir => Environment.CurrentDirectory + "\\DCD";

        /// <summary>
        /// 当前使用的DCD文件
        /// </summary>
        public static string DefDCDFile { get; set; } = DefDCDDir + "\\Def.dcd";

        /// <summary>
        /// 表头标记
        /// </summary>
        public byte Tag { get; } = 0xD2;

        /// <summary>
        /// 整个表的长度，含表头
        /// </summary>
        public int Length => 4 + Commends.Sum(c => c.Length);

        /// <summary>
        /// 版本
        /// </summary>
        public byte Version { get; } = 0x40;

        /// <summary>
        /// 命令列表
        /// </summary>
        public List<IDCDCommend> Commends { get; } = new List<IDCDCommend>();

        /// <summary>
        /// 空表
        /// </summary>
        public IMXDCDCmdArray()
        {
        }

        /// <summary>
        /// 从流的当前位置读取一个表，只读表头给出的长度
        /// </summary>
        /// <param name="stream"></param>
        /// <exception cref="InvalidDataException"></exception>
        public IMXDCDCmdArray(Stream stream)
        {
            byte[] head = new byte[4];
            stream.ReadExactly(head);
            // Only the tag is checked; the version byte is kept as read.
            if (head[0] != Tag)
            {
                throw new InvalidDataException("不是DCD表");
            }
            Version = head[3];
            // The header length includes its own four bytes, so 0x0034 (52) leaves 48 bytes to
            // read, and any bytes after those stay unread in the stream.
            byte[] buf = new byte[(head[1] << 8 | head[2]) - 4];
            stream.ReadExactly(buf);
            for (int i = 0; i < buf.Length;)
            {
                // A type byte that no case matches throws, and no later command is parsed.
                IDCDCommend cmd = (DCDCommenType)buf[i] switch
                {
                    DCDCommenType.WriteData => new DCDWriteDataCommend(buf, i),
                    DCDCommenType.CheckData => new DCDCheckDataCmd(buf, i),
                    DCDCommenType.NOP => new DCDNopCommend(),
                    DCDCommenType.Unlock => new DCDUnLockCommend(buf, i),
                    _ => throw new InvalidDataException($"未知的DCD命令:{buf[i]:X02}")
                };
                Commends.Add(cmd);
                i += cmd.Length;
            }
        }

        /// <summary>
        /// 写入整个表
        /// </summary>
        /// <param name="stream"></param>
        /// <returns>写入的字节数</returns>
        public int WriteTo(Stream stream)
        {
            int len = Length;
            // Only the low 16 bits of Length fit into the header.
            stream.Write(new byte[] { Tag, (byte)(len >> 8), (byte)len, Version });
            foreach (var cmd in Commends)
            {
                cmd.WriteTo(stream);
            }
            // The result is the computed Length, which equals the bytes written as long as every
            // command writes exactly its own Length.
            return len;
        }

        /// <summary>
        /// 写命令头：类型，长度，参数
        /// </summary>
        internal static void WriteHead(Stream stream, IDCDCommend cmd)
        {
            // A write-data command of width 4 with flags 0x18 and two address/value pairs comes
            // out as CC 00 14 1C.
            stream.Write(new byte[] { (byte)cmd.CommendType, (byte)(cmd.Length >> 8), (byte)cmd.Length, cmd.CommendParam });
        }

        /// <summary>
        /// 写大端32位
        /// </summary>
        internal static void WriteUInt32(Stream stream, uint v)
        {
            stream.Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        /// <summary>
        /// 读大端32位
        /// </summary>
        internal static uint ReadUInt32(byte[] buf, int offset)
        {
            // Example: bytes 02 0C 40 68 at offset give 0x020C4068.
            return (uint)(buf[offset] << 24 | buf[offset + 1] << 16 | buf[offset + 2] << 8 | buf[offset + 3]);
        }
    }
}
