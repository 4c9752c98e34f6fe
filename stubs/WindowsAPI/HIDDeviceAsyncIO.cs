// 替代厂商的 WindowsAPI 库（不是原库）：只含本程序调用的成员，读写交给 HidSharp
using HidSharp;

namespace WindowsAPI
{
    /// <summary>
    /// 打开的HID设备，按报文读写
    /// </summary>
    public class HIDDeviceAsyncIO : IDisposable
    {
        private readonly HidStream stream;

        /// <summary>
        /// 当前电脑上的HID设备
        /// </summary>
        /// <returns></returns>
        public static List<HIDDeviceInfo> GetHidDeviceList()
        {
            return DeviceList.Local.GetHidDevices().Select(d => new HIDDeviceInfo(d)).ToList();
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="info"></param>
        public HIDDeviceAsyncIO(HIDDeviceInfo info)
        {
            stream = info.Device.Open();
            stream.ReadTimeout = 3000;
            stream.WriteTimeout = 3000;
        }

        /// <summary>
        /// 读超时（毫秒）
        /// </summary>
        public int ReadTimeout
        {
            get => stream.ReadTimeout;
            set => stream.ReadTimeout = value;
        }

        /// <summary>
        /// 写一个输出报文
        /// </summary>
        /// <param name="report"></param>
        public void WriteReport(HIDReport report)
        {
            stream.Write(report.SourceData);
        }

        /// <summary>
        /// 读一个输入报文，[0]为报文ID
        /// </summary>
        /// <returns></returns>
        public byte[] ReadReport()
        {
            return stream.Read();
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
