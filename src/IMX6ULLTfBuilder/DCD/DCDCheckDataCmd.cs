/*
 * Models the DCD check-data command, which is built from a condition and width or parsed from a
 * DCD table, then serialized back with the shared IMXDCDCmdArray helpers. It is 12 bytes long, or
 * 16 when the optional poll count is present.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 检查数据命令 0xCF
    /// </summary>
    public class DCDCheckDataCmd : IDCDCommend
    {
        /// <summary>
        /// 检查条件，参数的bit3-4
        /// </summary>
        public enum CheckDataMask : byte
        {
            Equal0 = 0x00,
            Equal = 0x10,
            UnEqual = 0x08,
            UnEqual0 = 0x18
        }

        public DCDCommenType CommendType => DCDCommenType.CheckData;

        public byte CommendParam { get; set; }

        /// <summary>
        /// The size is the 4-byte header plus 4 for the address and 4 for the mask, with 4 more
        /// when Count is set.
        /// </summary>
        public int Length => Count == null ? 12 : 16;

        /// <summary>
        /// 要检查的地址
        /// </summary>
        public uint Address { get; set; }

        /// <summary>
        /// 掩码
        /// </summary>
        public uint Mask { get; set; }

        /// <summary>
        /// 可选的轮询计数
        /// </summary>
        public uint? Count { get; set; }

        public DCDCheckDataCmd(CheckDataMask mask, WriteWidth width)
        {
            // The condition bits and the width are ORed into one parameter byte, so the two must
            // not occupy the same bits.
            CommendParam = (byte)((byte)mask | (byte)width);
        }

        /// <summary>
        /// 从表中读取
        /// </summary>
        internal DCDCheckDataCmd(byte[] buf, int offset)
        {
            CommendParam = buf[offset + 3];
            Address = IMXDCDCmdArray.ReadUInt32(buf, offset + 4);
            Mask = IMXDCDCmdArray.ReadUInt32(buf, offset + 8);
            // The header's big-endian length decides whether Count exists; for example, bytes 00
            // 10 give 16, so a count is read at offset 12.
            if ((buf[offset + 1] << 8 | buf[offset + 2]) >= 16)
            {
                Count = IMXDCDCmdArray.ReadUInt32(buf, offset + 12);
            }
        }

        public int WriteTo(Stream stream)
        {
            IMXDCDCmdArray.WriteHead(stream, this);
            IMXDCDCmdArray.WriteUInt32(stream, Address);
            IMXDCDCmdArray.WriteUInt32(stream, Mask);
            if (Count != null)
            {
                IMXDCDCmdArray.WriteUInt32(stream, Count.Value);
            }
            return Length;
        }
    }
}
