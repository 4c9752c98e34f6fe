/*
 * A DCD write-data command made of a parameter byte, which combines a write mode in bits 3-4 with
 * a width, followed by address/value pairs. It can be built in code or parsed from a table.
 * WriteTo returns Length, computed as the 4-byte header plus 8 bytes per pair, rather than
 * counting what reaches the stream.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 写数据命令 0xCC
    /// </summary>
    public class DCDWriteDataCommend : IDCDCommend
    {
        /// <summary>
        /// 写入方式，参数的bit3-4
        /// </summary>
        public enum WriteDataMask : byte
        {
            Write1 = 0x00,
            Write2 = 0x10,
            Clear = 0x08,
            Set = 0x18
        }

        public DCDCommenType CommendType => DCDCommenType.WriteData;

        public byte CommendParam { get; set; }

        public int Length => 4 + 8 * RegValues.Count;

        /// <summary>
        /// 地址和值
        /// </summary>
        public List<WriteDataCmdParam> RegValues { get; } = new List<WriteDataCmdParam>();

        public DCDWriteDataCommend(WriteDataMask mask, WriteWidth width)
        {
            CommendParam = (byte)((byte)mask | (byte)width);
        }

        /// <summary>
        /// 从表中读取
        /// </summary>
        internal DCDWriteDataCommend(byte[] buf, int offset)
        {
            CommendParam = buf[offset + 3];
            int len = buf[offset + 1] << 8 | buf[offset + 2];
            // Each pair takes 8 bytes after the header, so a length of 20 reads pairs at offsets 4
            // and 12.
            for (int i = 4; i < len; i += 8)
            {
                RegValues.Add(new WriteDataCmdParam(buf, offset + i));
            }
        }

        public int WriteTo(Stream stream)
        {
            IMXDCDCmdArray.WriteHead(stream, this);
            foreach (var p in RegValues)
            {
                // The address is written before the value, matching the order in which
                // WriteDataCmdParam reads them back.
                IMXDCDCmdArray.WriteUInt32(stream, p.Addr);
                IMXDCDCmdArray.WriteUInt32(stream, p.Value);
            }
            return Length;
        }
    }

    /// <summary>
    /// 写数据命令的一对地址和值
    /// </summary>
    public class WriteDataCmdParam
    {
        public uint Addr { get; set; }

        public uint Value { get; set; }

        /// <summary>
        /// 从buf的offset处读取大端的地址和值
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="offset"></param>
        public WriteDataCmdParam(byte[] buf, int offset)
        {
            // Both words use IMXDCDCmdArray.ReadUInt32, the same reader the commands use, so pairs
            // decode the same way as the rest of the table.
            Addr = IMXDCDCmdArray.ReadUInt32(buf, offset);
            Value = IMXDCDCmdArray.ReadUInt32(buf, offset + 4);
        }
    }
}
