/*
 * Names four command-type byte codes and declares a command contract: a fixed type, a settable
 * parameter byte, a length, and writing itself to a stream.
 */
using System.IO;

namespace IMX6ULLTfBuilder
{
    public enum DCDCommenType : byte
    {
        WriteData = 0xCC,
        CheckData = 0xCF,
        NOP = 0xC0,
        Unlock = 0xB2
    }

    public interface IDCDCommend
    {
        public DCDCommenType CommendType { get; }
        public byte CommendParam { get; set; }
        public int Length { get; }

        public int WriteTo(Stream stream);
    }
}
