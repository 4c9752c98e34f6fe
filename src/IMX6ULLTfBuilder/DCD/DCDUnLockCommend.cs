/*
 * A DCD unlock command that carries an engine byte as its parameter and a list of 32-bit values,
 * parsed from a table or built in code, and writes them back in list order.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 解锁命令 0xB2，参数为引擎
    /// </summary>
    public class DCDUnLockCommend : IDCDCommend
    {
        public DCDCommenType CommendType => DCDCommenType.Unlock;

        public byte CommendParam { get; set; }

        public int Length => 4 + 4 * Values.Count;

        /// <summary>
        /// 解锁值
        /// </summary>
        public List<uint> Values { get; } = new List<uint>();

        public DCDUnLockCommend(byte engine)
        {
            CommendParam = engine;
        }

        /// <summary>
        /// 从表中读取
        /// </summary>
        internal DCDUnLockCommend(byte[] buf, int offset)
        {
            CommendParam = buf[offset + 3];
            int len = buf[offset + 1] << 8 | buf[offset + 2];
            // Values start after the 4-byte header and run up to the big-endian length, so a
            // length of 12 yields two values and a length of 4 yields none.
            for (int i = 4; i < len; i += 4)
            {
                Values.Add(IMXDCDCmdArray.ReadUInt32(buf, offset + i));
            }
        }

        public int WriteTo(Stream stream)
        {
            IMXDCDCmdArray.WriteHead(stream, this);
            foreach (var v in Values)
            {
                IMXDCDCmdArray.WriteUInt32(stream, v);
            }
            return Length;
        }
    }
}
