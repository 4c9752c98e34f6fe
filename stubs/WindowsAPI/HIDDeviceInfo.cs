// 替代厂商的 WindowsAPI 库（不是原库）：只含本程序调用的成员
using HidSharp;

namespace WindowsAPI
{
    /// <summary>
    /// 一个HID设备
    /// </summary>
    public class HIDDeviceInfo
    {
        /// <summary>
        /// HidSharp的设备
        /// </summary>
        public HidDevice Device { get; }

        public HIDDeviceInfo(HidDevice device)
        {
            Device = device;
        }

        public override string ToString()
        {
            string name;
            try
            {
                name = Device.GetProductName();
            }
            catch
            {
                name = "HID";
            }
            return $"{name} (VID:{Device.VendorID:X04} PID:{Device.ProductID:X04})";
        }
    }
}
