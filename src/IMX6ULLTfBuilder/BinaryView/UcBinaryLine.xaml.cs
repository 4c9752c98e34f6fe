/*
 * Renders one row of a hex dump: an eight-digit uppercase address, up to sixteen bytes as
 * space-separated hex pairs, and the same bytes as text.
 */
using System.Linq;
using System.Windows.Controls;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 一行16字节的16进制显示
    /// </summary>
    public partial class UcBinaryLine : UserControl
    {
        public UcBinaryLine()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 显示data中offset开始的16字节
        /// </summary>
        /// <param name="addr">显示的地址</param>
        /// <param name="offset"></param>
        /// <param name="data"></param>
        public void UpdateContent(ulong addr, int offset, byte[] data)
        {
            var line = data.Skip(offset).Take(16).ToArray();
            TbAddr.Text = $"{addr:X08}";
            TbHex.Text = string.Join(" ", line.Select(b => b.ToString("X02")));
            // Only bytes 0x20 through 0x7E print as characters and all others become dots; for
            // example, bytes 41 0A show as "A.".
            TbAscii.Text = new string(line.Select(b => b >= 0x20 && b < 0x7F ? (char)b : '.').ToArray());
        }
    }
}
