// 替代厂商的 WindowsAPI 库（不是原库）：只含本程序调用的成员
namespace WindowsAPI
{
    /// <summary>
    /// HID报文，SourceData[0]为报文ID
    /// </summary>
    public class HIDReport
    {
        /// <summary>
        /// 报文原始数据，含ID
        /// </summary>
        public byte[] SourceData { get; }

        /// <summary>
        /// 用已含ID的缓冲区建立报文
        /// </summary>
        /// <param name="buff"></param>
        public HIDReport(byte[] buff)
        {
            SourceData = buff;
        }

        /// <summary>
        /// 用ID和数据建立报文
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public HIDReport(byte id, byte[] data)
        {
            SourceData = new byte[data.Length + 1];
            SourceData[0] = id;
            Array.Copy(data, 0, SourceData, 1, data.Length);
        }
    }
}
