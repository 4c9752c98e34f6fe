// 替代厂商的 WindowsAPI 库（不是原库）：只含本程序调用的成员
using System.Runtime.InteropServices;

namespace WindowsAPI
{
    public static class Kernel32
    {
        /// <summary>
        /// 最后一次系统错误码
        /// </summary>
        /// <returns></returns>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
