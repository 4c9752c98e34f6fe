/*
 * Builds and reads 16-byte command reports sent with report ID 1: bytes 1–2 hold the command, 3–6
 * the address, 7 the access format, 8–11 the data count and 12–15 the register data, each
 * multi-byte field big-endian. The static Create methods fill in only the fields their command
 * uses and pass zero for the rest, and the read-only properties decode the same bytes back.
 */
using WindowsAPI;

namespace IMX6ULLTfBuilder.Sdp
{
    /// <summary>
    /// 发给搜寻设备的指令数据报
    /// </summary>
    public class SDPCommend : HIDReport
    {
        /// <summary>
        /// 指令类型
        /// </summary>
        public int CommendType => SourceData[1] * 0x100 + SourceData[2];

        /// <summary>
        /// 指令地址
        /// </summary>
        public int CommendAddress => (SourceData[3] * 0x100 + SourceData[4]) * 0x10000 + SourceData[5] * 0x100 + SourceData[6];

        /// <summary>
        /// 数据格式
        /// </summary>
        public AccessFormat Format => (AccessFormat)SourceData[7];

        /// <summary>
        /// Bytes 8 to 11 are recombined big-endian as an int, like the address, so counts of
        /// 0x80000000 or more come back negative.
        /// </summary>
        public int DataCount => (SourceData[8] * 0x100 + SourceData[9]) * 0x10000 + SourceData[10] * 0x100 + SourceData[11];

        public int RegData => (SourceData[12] * 0x100 + SourceData[13]) * 0x10000 + SourceData[14] * 0x100 + SourceData[15];

        /// <summary>
        /// Each value is split into bytes from most to least significant; for example, addr
        /// 0x020E0068 is stored as 02, 0E, 00, 68 in bytes 3 to 6. Byte 0 is not written here; the
        /// base class is given ID 1.
        /// </summary>
        public SDPCommend(Commends cmd, uint addr, AccessFormat fmt, uint dlen, uint regdata) : base(1, new byte[16])
        {
            SourceData[1] = (byte)((int)cmd >> 8);
            SourceData[2] = (byte)((int)cmd & 0xff);
            SourceData[3] = (byte)(addr >> 24);
            SourceData[4] = (byte)((addr >> 16) & 0xff);
            SourceData[5] = (byte)((addr >> 8) & 0xff);
            SourceData[6] = (byte)(addr & 0xff);
            // The format enum's byte is stored as is; factories that have no format pass 0, which
            // matches no named member.
            SourceData[7] = (byte)fmt;
            SourceData[8] = (byte)(dlen >> 24);
            SourceData[9] = (byte)((dlen >> 16) & 0xff);
            SourceData[10] = (byte)((dlen >> 8) & 0xff);
            SourceData[11] = (byte)(dlen & 0xff);
            SourceData[12] = (byte)(regdata >> 24);
            SourceData[13] = (byte)((regdata >> 16) & 0xff);
            SourceData[14] = (byte)((regdata >> 8) & 0xff);
            SourceData[15] = (byte)(regdata & 0xff);
        }

        /// <summary>
        /// 指令数据格式
        /// </summary>
        public enum AccessFormat : byte
        {
            /// <summary>
            /// Each member's value equals the access width in bits that its name shows, such as
            /// 0x20 for 32.
            /// </summary>
            AF_8 = 0x08,

            AF_16 = 0x10,

            AF_32 = 0x20
        }

        /// <summary>
        /// 指令类型
        /// </summary>
        public enum Commends : ushort
        {
            /// <summary>
            /// Both bytes of every command code are equal, so the code reads the same in either
            /// byte order.
            /// </summary>
            READ_REGISTER = 0x0101,
            WRITE_REGISTER = 0x0202,
            WRITE_FILE = 0x0404,
            ERROR_STATUS = 0x0505,
            DCD_WRITE = 0x0a0a,
            JUMP_ADDRESS = 0x0b0b,
            SKIP_DCD_HEADER = 0x0c0c,
        }

        /// <summary>
        /// 创建读寄存器指令
        /// </summary>
        /// <param name="addr">读寄存器地址</param>
        /// <param name="fmt">指令格式</param>
        /// <param name="dlen">数据大小，可以为1，2，4个字节，具体由目标板支持</param>
        /// <returns>指令</returns>
        public static SDPCommend CreateReadReg(uint addr, AccessFormat fmt, uint dlen)
        {
            // Register data has no use in a read and is sent as 0.
            return new SDPCommend(Commends.READ_REGISTER, addr, fmt, dlen, 0);
        }

        /// <summary>
        /// 创建写寄存器指令
        /// </summary>
        /// <param name="addr">写寄存器地址</param>
        /// <param name="fmt">指令格式</param>
        /// <param name="dlen">数据大小，可以为1，2，4个字节，具体由目标板支持</param>
        /// <param name="data">数据</param>
        /// <returns>指令</returns>
        public static SDPCommend CreateWriteReg(uint addr, AccessFormat fmt, uint dlen, uint data)
        {
            return new SDPCommend(Commends.WRITE_REGISTER, addr, fmt, dlen, data);
        }

        /// <summary>
        /// 创建写文件指令
        /// </summary>
        /// <param name="addr">写入文件的地址</param>
        /// <param name="dlen">数据大小</param>
        /// <returns>指令</returns>
        public static SDPCommend CreateWriteFile(uint addr, uint dlen)
        {
            // No access format applies, so 0 is passed; the address and count are the only fields
            // set.
            return new SDPCommend(Commends.WRITE_FILE, addr, 0, dlen, 0);
        }

        /// <summary>
        /// 创建错误状态指令
        /// </summary>
        /// <returns>指令</returns>
        public static SDPCommend CreateErrorStatue()
        {
            // Every field other than the command is zero.
            return new SDPCommend(Commends.ERROR_STATUS, 0, 0, 0, 0);
        }

        /// <summary>
        /// 创建写DCD指令
        /// </summary>
        /// <param name="addr">写入DCD的地址</param>
        /// <param name="dlen">数据大小</param>
        /// <returns>指令</returns>
        public static SDPCommend CreateDCDWrite(uint addr, uint dlen)
        {
            return new SDPCommend(Commends.DCD_WRITE, addr, 0, dlen, 0);
        }

        /// <summary>
        /// 创建跳过DCD指令
        /// </summary>
        /// <returns>指令</returns>
        public static SDPCommend CreateSkipDCD()
        {
            return new SDPCommend(Commends.SKIP_DCD_HEADER, 0, 0, 0, 0);
        }

        /// <summary>
        /// 创建跳转到指定地址执行指令
        /// </summary>
        /// <param name="addr">要跳转到的地址</param>
        /// <returns>指令</returns>
        public static SDPCommend CreateJumpAddress(uint addr)
        {
            // Only the command and address are set; format, count and data are zero.
            return new SDPCommend(Commends.JUMP_ADDRESS, addr, 0, 0, 0);
        }
    }
}
