/*
 * A window shows a byte array as a hex dump, with one UcBinaryLine per 16 bytes, and can replace
 * it with any file chosen in an open dialog. It also offers a static check of whether the current
 * Windows identity is an administrator.
 */
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 二进制查看窗口
    /// </summary>
    public partial class WdBinaryView : Window
    {
        public WdBinaryView(byte[] data)
        {
            InitializeComponent();
            BuildDataViews(data);
        }

        /// <summary>
        /// 是否以管理员身份运行
        /// </summary>
        /// <returns></returns>
        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void BuildDataViews(byte[] data)
        {
            LbBinLines.Items.Clear();
            // Each row's address is its byte offset, so 40 bytes give rows at 00000000, 00000010
            // and 00000020, and the last row holds 8 bytes.
            for (int i = 0; i < data.Length; i += 16)
            {
                var bline = new UcBinaryLine();
                bline.UpdateContent((ulong)i, i, data);
                LbBinLines.Items.Add(bline);
            }
        }

        private void BOpen_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择一个文件"
            };
            if (ofd.ShowDialog() == true)
            {
                BuildDataViews(File.ReadAllBytes(ofd.FileName));
            }
        }
    }
}
