/*
 * Parses an i.MX boot image by reading the IVT at the start of the file and following its
 * pointers, turned into file offsets through SelfAddr, to the Boot Data and, when present, the DCD
 * table. WriteTo builds such an image from a raw binary. It fills a header with the IVT, Boot Data
 * and DCD at fixed offsets, writes the header and binary to disk, then reopens the file through
 * the reading constructor to return the parsed result.
 */
using System.Buffers.Binary;
using System.IO;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// imx镜像：IVT、Boot Data、DCD，读取和由bin生成
    /// </summary>
    public class IMXIVTBuilder
    {
        /// <summary>
        /// IVT，32字节，头为大端，地址为小端
        /// </summary>
        public class IVTInfo
        {
            public byte Tag { get; set; } = 0xD1;
            public ushort Length { get; set; } = 0x20;
            public byte Version { get; set; } = 0x40;
            public uint EntryEnterAddr { get; set; }
            public uint DCDAddr { get; set; }
            public uint BootDataAddr { get; set; }
            public uint SelfAddr { get; set; }
            public uint CSFAddr { get; set; }
        }

        /// <summary>
        /// Boot Data，12字节，小端
        /// </summary>
        public class BootDataInfo
        {
            public uint StartAddr { get; set; }
            public uint EntryLength { get; set; }
            public uint PluginAddr { get; set; }
        }

        public IVTInfo IVTStruct { get; } = new IVTInfo();

        public BootDataInfo BootDataStruct { get; } = new BootDataInfo();

        /// <summary>
        /// 镜像中的DCD，没有时为空表
        /// </summary>
        public IMXDCDCmdArray DCDCmds { get; } = new IMXDCDCmdArray();

        /// <summary>
        /// imx文件
        /// </summary>
        public FileInfo ImxFileInfo { get; }

        public IMXIVTBuilder(string path) : this(new FileInfo(path))
        {
        }

        /// <summary>
        /// 读取一个imx文件，IVT在文件开头
        /// </summary>
        /// <param name="fi"></param>
        /// <exception cref="InvalidDataException"></exception>
        public IMXIVTBuilder(FileInfo fi)
        {
            ImxFileInfo = fi;
            using var fs = fi.OpenRead();
            byte[] ivt = new byte[32];
            fs.ReadExactly(ivt);
            // Only the tag byte is checked, and a file shorter than 32 bytes fails earlier in
            // ReadExactly with an end-of-stream error.
            if (ivt[0] != 0xD1)
            {
                throw new InvalidDataException("不是imx文件");
            }
            IVTStruct.Tag = ivt[0];
            IVTStruct.Length = BinaryPrimitives.ReadUInt16BigEndian(ivt.AsSpan(1));
            IVTStruct.Version = ivt[3];
            IVTStruct.EntryEnterAddr = BinaryPrimitives.ReadUInt32LittleEndian(ivt.AsSpan(4));
            IVTStruct.DCDAddr = BinaryPrimitives.ReadUInt32LittleEndian(ivt.AsSpan(12));
            IVTStruct.BootDataAddr = BinaryPrimitives.ReadUInt32LittleEndian(ivt.AsSpan(16));
            IVTStruct.SelfAddr = BinaryPrimitives.ReadUInt32LittleEndian(ivt.AsSpan(20));
            IVTStruct.CSFAddr = BinaryPrimitives.ReadUInt32LittleEndian(ivt.AsSpan(24));

            byte[] boot = new byte[12];
            // Because the file begins at the IVT, a file offset equals an address minus SelfAddr;
            // for example, Boot Data at SelfAddr + 0x20 is read from position 0x20.
            fs.Position = IVTStruct.BootDataAddr - IVTStruct.SelfAddr;
            fs.ReadExactly(boot);
            BootDataStruct.StartAddr = BinaryPrimitives.ReadUInt32LittleEndian(boot);
            BootDataStruct.EntryLength = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(4));
            BootDataStruct.PluginAddr = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(8));

            // A zero DCD pointer means there is no table, which leaves DCDCmds as the empty
            // default.
            if (IVTStruct.DCDAddr != 0)
            {
                fs.Position = IVTStruct.DCDAddr - IVTStruct.SelfAddr;
                DCDCmds = new IMXDCDCmdArray(fs);
            }
        }

        /// <summary>
        /// 由bin文件生成imx文件
        /// </summary>
        /// <param name="headSize">初始加载区大小</param>
        /// <param name="ivtOffset">IVT在启动介质中的偏移</param>
        /// <param name="outFile">输出的imx文件</param>
        /// <param name="binFile">bin文件</param>
        /// <param name="binOffset">从bin文件的这个位置开始取</param>
        /// <param name="linkAddr">bin的链接地址</param>
        /// <param name="entryAddr">入口地址</param>
        /// <param name="dcd">DCD表</param>
        /// <returns>生成的imx</returns>
        /// <exception cref="Exception"></exception>
        public static IMXIVTBuilder WriteTo(uint headSize, uint ivtOffset, string outFile, string binFile, uint binOffset, uint linkAddr, uint entryAddr, IMXDCDCmdArray dcd)
        {
            // Everything before binOffset is dropped, and an offset past the end of the file makes
            // the range slice throw.
            byte[] bin = File.ReadAllBytes(binFile)[(int)binOffset..];
            // The header fills the headSize bytes just below linkAddr, and the IVT sits ivtOffset
            // into it; for example, linkAddr 0x80002000, headSize 0x2000 and ivtOffset 0x400 give
            // start 0x80000000, self 0x80000400 and a 0x1C00-byte header array.
            uint start = linkAddr - headSize;
            uint self = start + ivtOffset;
            byte[] head = new byte[headSize - ivtOffset];
            head[0] = 0xD1;
            // Byte 1 stays zero, so the big-endian length reads 0x0020, which is the 32-byte IVT.
            head[2] = 0x20;
            head[3] = 0x40;
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), entryAddr);
            // The layout is fixed, with the IVT at 0, Boot Data at 0x20 and the DCD at 0x2C, so
            // each pointer is self plus that offset.
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), self + 0x2C);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16), self + 0x20);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(20), self);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(0x20), start);
            // The Boot Data length covers the whole load region from start, meaning the header
            // plus the binary.
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(0x24), headSize + (uint)bin.Length);
            using var ms = new MemoryStream();
            dcd.WriteTo(ms);
            // The DCD must fit between 0x2C and the end of the header, otherwise it would run into
            // the binary written after it.
            if (0x2C + ms.Length > head.Length)
            {
                throw new Exception("dcd表过大！");
            }
            ms.ToArray().CopyTo(head, 0x2C);
            using (var fs = File.Create(outFile))
            {
                fs.Write(head);
                fs.Write(bin);
            }
            return new IMXIVTBuilder(outFile);
        }
    }
}
