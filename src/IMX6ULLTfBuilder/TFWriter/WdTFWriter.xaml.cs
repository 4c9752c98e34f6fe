/*
 * Writes an .imx file to a chosen TF card drive, 512 bytes at a time, starting at a hex byte
 * offset the user types in. The start handler checks for administrator rights, a selected drive
 * and an offset of at least 1024, then pads the file to a whole number of sectors. It writes on a
 * worker thread while posting progress to the progress bar.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// WdTFWriter.xaml 的交互逻辑
    /// </summary>
    public partial class WdTFWriter : Window
    {
        /// <summary>
        /// The optional path pre-fills the box; null leaves it empty.
        /// </summary>
        public WdTFWriter(string? fp = null)
        {
            InitializeComponent();
            TbImxPath.Text = fp;
            TbImxPath.ToolTip = TbImxPath.Text;
        }

        private void BSel_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "*.imx|*.imx",
                Title = "选择一个imx文件"
            };
            if (ofd.ShowDialog() == true)
            {
                TbImxPath.Text = ofd.FileName;
                TbImxPath.ToolTip = TbImxPath.Text;
            }
        }

        private async void BStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The administrator check comes first, so no other input is validated without it.
                if (!WdBinaryView.IsAdmin())
                {
                    throw new Exception("非管理员模式无法写入TF卡的mbr表部分！请关闭本软件后用管理员身份重新运行。");
                }
                if (CbDrives.SelectedItem is not TFDiskDriveInfo dinfo)
                {
                    throw new Exception("必须选择一个可写入的TF卡设备");
                }
                long addr = Convert.ToInt64(TbWtAddr.Text, 16);
                // Offsets below 1024, the first two 512-byte sectors, are rejected before the disk
                // is opened.
                if (addr < 1024)
                {
                    throw new Exception("TF卡前2扇区不可以写入，否则会导致tf卡不可修复");
                }
                PbProg.Value = 0;
                string imxp = TbImxPath.Text;
                await Task.Run(() =>
                {
                    using var fio = new DiskIO(dinfo.Name, dinfo.LSize);
                    byte[] imxBytes = File.ReadAllBytes(imxp);
                    // Pads with zeros to a multiple of 512, so a 1300-byte file (1300 & 0x1FF =
                    // 276) gains 236 bytes and becomes 1536 bytes, three sectors.
                    imxBytes = ((imxBytes.Length & 0x1FF) > 0)
                    ? imxBytes.Concat(new byte[512 - (imxBytes.Length & 0x1FF)]).ToArray()
                    : imxBytes;
                    for (int i = 0; i < imxBytes.Length;)
                    {
                        const int BlockSize = 512;
                        // Each slice is written at the start offset plus its byte index, so sector
                        // n lands at addr + 512·n.
                        fio.WritSector(imxBytes.Skip(i).Take(BlockSize).ToArray(), addr + i);
                        i += BlockSize;
                        // InvokeAsync posts the update without making the worker wait for the UI
                        // thread between sectors.
                        Dispatcher.InvokeAsync(() => PbProg.Value = (float)(i * 100) / imxBytes.Length);
                    }
                });
                MessageBox.Show("写入完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CbDrives.Items.Clear();
            // Items is cleared first because WPF rejects ItemsSource while Items holds entries.
            CbDrives.ItemsSource = DiskIO.GetHddInfos();
        }
    }
}
