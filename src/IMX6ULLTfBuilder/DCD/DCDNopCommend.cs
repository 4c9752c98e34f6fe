/*
 * An empty DCD command that is only its 4-byte header, written through IMXDCDCmdArray.WriteHead,
 * with a settable parameter byte.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 空命令 0xC0
    /// </summary>
    public class DCDNopCommend : IDCDCommend
    {
        public DCDCommenType CommendType => DCDCommenType.NOP;

        public byte CommendParam { get; set; }

        public int Length => 4;

        public int WriteTo(Stream stream)
        {
            IMXDCDCmdArray.WriteHead(stream, this);
            return Length;
        }
    }
}
