/*
 * Reads bytes 1 to 4 of an HID report with ID 3 as a big-endian status word and compares it with
 * two fixed values named for closed and open mode.
 */
using WindowsAPI;

namespace IMX6ULLTfBuilder.Sdp
{
    /// <summary>
    /// Report3
    /// </summary>
    public class HABSecurity : HIDReport
    {
        /// <summary>
        /// 开启安全启动被打开？
        /// </summary>
        public bool IsClosedMode => ResponseStatue == 0x12343412;

        /// <summary>
        /// 没有开启安全启动?
        /// </summary>
        public bool IsOpenMode => ResponseStatue == 0x56787856;

        /// <summary>
        /// 可能出错了？
        /// </summary>
        public int ResponseStatue => SourceData[1] << 24 | SourceData[2] << 16 | SourceData[3] << 8 | SourceData[4];

        /// <summary>
        /// 这个是Report3
        /// </summary>
        /// <param name="buff"></param>
        public HABSecurity(byte[] buff) : base(buff)
        {
            // The first byte must be 3; this check runs only after the base constructor has taken
            // the buffer.
            if (buff[0] != 3)
            {
                throw new ArgumentException("不是report3响应");
            }
        }

        public HABSecurity(int size) : base(3, new byte[size])
        {
        }
    }
}
