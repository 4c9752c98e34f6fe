/*
 * Wraps one firmware chunk of up to 1024 bytes as an HID report with ID 2; larger images must be
 * sent as several reports.
 */
using WindowsAPI;

namespace IMX6ULLTfBuilder.Sdp
{
    /// <summary>
    /// 发给搜寻设备的原始数据报、分包的IMX6ULL的固件img文件，数据大小不能超过1024字节、每传输数据的第一个字节为标识符
    /// </summary>
    public class SDPCommendData : HIDReport
    {
        /// <summary>
        /// 一包数据大小
        /// </summary>
        public const int CommendDataPakeSize = 1024;

        /// <summary>
        /// 建立发给搜寻设备的原始数据报
        /// </summary>
        /// <param name="buff"></param>
        public SDPCommendData(byte[] buff) : base(2, buff)
        {
            // This check runs after the base constructor; exactly 1024 bytes is allowed, while
            // 1025 throws.
            if (buff.Length > CommendDataPakeSize)
            {
                throw new ArgumentException("数据内容超出报文大小，必须分包发出");
            }
        }

        /// <summary>
        /// 建立发给搜寻设备的原始数据报
        /// </summary>
        /// <param name="size"></param>
        public SDPCommendData(int size) : base(new byte[size + 1])
        {
            SourceData[0] = 2;
        }
    }
}
