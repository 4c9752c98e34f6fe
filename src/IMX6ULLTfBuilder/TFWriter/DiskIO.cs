/*
 * Finds removable disks through the WMI Win32_DiskDrive class and writes raw bytes to one of them
 * at chosen byte offsets. GetHddInfos returns the device path, model and size that a caller can
 * pass to the DiskIO constructor, which opens the path as a read-write FileStream. WritSector then
 * seeks, writes and flushes on each call, bounded by the size given to the constructor rather than
 * by the stream's own length.
 */
using System.IO;
using System.Management;

#pragma warning disable CA1416

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// TF卡设备信息
    /// </summary>
    public class TFDiskDriveInfo
    {
        /// <summary>
        /// 设备路径，如\\.\PHYSICALDRIVE1
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 型号
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// 磁盘大小（字节）
        /// </summary>
        public long LSize { get; set; }

        public override string ToString()
        {
            // Integer division rounds down, so 31914983424 bytes show as 30436MB.
            return $"{Model} ({LSize / 1024 / 1024}MB)";
        }
    }

    /// <summary>
    /// 按扇区直接读写磁盘
    /// </summary>
    public class DiskIO : IDisposable
    {
        private readonly FileStream stream;

        private readonly long size;

        /// <summary>
        /// 当前电脑上的可移动磁盘（TF/SD卡）
        /// </summary>
        /// <returns></returns>
        public static List<TFDiskDriveInfo> GetHddInfos()
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID, Model, Size FROM Win32_DiskDrive WHERE MediaType LIKE 'Removable%'");
            return searcher.Get().Cast<ManagementObject>().Select(d => new TFDiskDriveInfo
            {
                Name = $"{d["DeviceID"]}",
                Model = $"{d["Model"]}",
                LSize = Convert.ToInt64(d["Size"] ?? 0UL)
            }).ToList();
        }

        /// <summary>
        /// 打开磁盘，需要管理员权限
        /// </summary>
        /// <param name="name">设备路径</param>
        /// <param name="size">磁盘大小</param>
        public DiskIO(string name, long size)
        {
            // A buffer size of 0 makes the FileStream unbuffered, so each Write goes straight to
            // the handle.
            stream = new FileStream(name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            this.size = size;
        }

        /// <summary>
        /// 在offset字节处写入扇区数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <exception cref="IOException"></exception>
        public void WritSector(byte[] data, long offset)
        {
            // A write may end exactly at size: with size 4096, 512 bytes at 3584 pass, while at
            // 3840 they throw and nothing is written.
            if (offset + data.Length > size)
            {
                throw new IOException("写入位置超出磁盘大小");
            }
            stream.Position = offset;
            stream.Write(data);
            stream.Flush();
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
