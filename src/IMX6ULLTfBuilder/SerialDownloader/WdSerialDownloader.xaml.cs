/*
 * Window code that opens one IMX6SerialIO controller over either a serial port or a HID device,
 * then sends it commands from buttons: read the error status, write a DCD table built from the
 * DBuilder editor, send an image file with a progress bar, read or write registers, jump to an
 * address and skip the DCD. Every command handler shares the IMX6Controller field and returns
 * without doing anything until a device is open. Close disposes the controller and sets the field
 * back to null, so a later open builds a new one. Hex address parse failures and device errors are
 * shown in message boxes.
 */
using static IMX6ULLTfBuilder.Sdp.SDPCommend;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using WindowsAPI;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// WdSerialDownloader.xaml 的交互逻辑
    /// </summary>
    public partial class WdSerialDownloader : Window
    {
        /// <summary>
        /// Shared by every command handler; null before the first open and after Close, and reused
        /// by later opens because of the ??= assignment.
        /// </summary>
        private IMX6SerialIO? IMX6Controller;

        /// <summary>
        /// Holds the last status read by BGetErr_Click and starts at zero, so an open reports zero
        /// until a status has been read.
        /// </summary>
        private int Imx6ErrorCode;

        public WdSerialDownloader()
        {
            InitializeComponent();
            // Subscribing here keeps the DCD tag, size and version boxes in step with the editor
            // whenever its table changes.
            DBuilder.DCDChanged += DBuilder_DCDChanged;
        }

        private void DBuilder_DCDChanged(object? sender, IMXDCDCmdArray cmd)
        {
            // Values appear as upper-case hex padded to two or four digits, so a Length of 0x1F0
            // shows as 01F0.
            TbDcdTag.Text = cmd.Tag.ToString("X02");
            TbDcdSize.Text = cmd.Length.ToString("X04");
            TbDcdVer.Text = cmd.Version.ToString("X02");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            IMX6Controller?.Dispose();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF throws if ItemsSource is set while Items still holds entries, so each list is
            // cleared first.
            CbComs.Items.Clear();
            CbComs.ItemsSource = SerialPort.GetPortNames();
            CbHids.Items.Clear();
            CbHids.ItemsSource = HIDDeviceAsyncIO.GetHidDeviceList();
            // DCD设置
            if (!Directory.Exists(IMXDCDCmdArray.DefDCDDir))
            {
                Directory.CreateDirectory(IMXDCDCmdArray.DefDCDDir);
            }
            // The default DCD file is optional: when it is absent the editor keeps its current
            // table, and ReLoadArray is called in both cases.
            if (File.Exists(IMXDCDCmdArray.DefDCDFile))
            {
                using FileStream fs = File.OpenRead(IMXDCDCmdArray.DefDCDFile);
                DBuilder.CmdArray = new IMXDCDCmdArray(fs);
            }
            DBuilder.ReLoadArray();
        }

        private void BOpenCom_Click(object sender, RoutedEventArgs e)
        {
            // 打开
            if (CbComs.SelectedItem is not string portName)
            {
                return;
            }
            // A controller is constructed only when none exists; an existing one is asked to open
            // the newly selected port.
            IMX6Controller ??= new IMX6SerialIO(portName);
            IMX6Controller.OpenDevice(portName);
            // The status text reads "connected" or "not connected" depending on IsOpened after the
            // open attempt.
            TbConnectStatue.Text = IMX6Controller.IsOpened ? "已连接" : "未连接";
            TbErrorCode.Text = $"{Imx6ErrorCode}";
        }

        private void BOpenHid_Click(object sender, RoutedEventArgs e)
        {
            if (CbHids.SelectedItem is not HIDDeviceInfo hidInfo)
            {
                return;
            }
            IMX6Controller ??= new IMX6SerialIO(hidInfo);
            IMX6Controller.OpenDevice(hidInfo);
            TbConnectStatue.Text = IMX6Controller.IsOpened ? "已连接" : "未连接";
            TbErrorCode.Text = $"{Imx6ErrorCode}";
        }

        private void BClose_Click(object sender, RoutedEventArgs e)
        {
            // 关闭串口
            try
            {
                // Clearing the field makes every command handler return early until a device is
                // reopened, and the status boxes are reset to not connected and code 0.
                IMX6Controller?.Dispose();
                IMX6Controller = null;
                TbConnectStatue.Text = "未连接";
                TbErrorCode.Text = "0";
            }
            catch
            {
            }
        }

        private void BGetErr_Click(object sender, RoutedEventArgs e)
        {
            // The != true test also covers a null controller, so the button is ignored instead of
            // throwing when nothing is open.
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                Imx6ErrorCode = IMX6Controller.GetErrStatue();
                // Shown as eight hex digits, so a status of 0x12 reads 00000012.
                TbErrorCode.Text = $"{Imx6ErrorCode:X08}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // 组装DCDValues
        private byte[] BuildDCDValues()
        {
            using MemoryStream stream = new();
            // Serialises the editor's current table. Anything over 1768 bytes throws, and the
            // caller's catch shows the message, so nothing is sent.
            DBuilder.CmdArray.WriteTo(stream);
            byte[] bytes = stream.ToArray();
            if (bytes.Length > 1768)
            {
                throw new Exception("dcd表过大！");
            }
            // Records the actual serialised length in hex, overwriting the value set by the change
            // event.
            TbDcdSize.Text = bytes.Length.ToString("X04");
            return bytes;
        }

        private void BSendDCD_Click(object sender, RoutedEventArgs e)
        {
            // 发送dcd
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                // Invalid hex text throws here and ends up in the catch below.
                uint addr = Convert.ToUInt32(TbTempDcdAddr.Text, 16);
                // BuildDCDValues runs as an argument before WriteDCD, so an oversize table stops
                // the send before any device traffic.
                _ = MessageBox.Show(
                   IMX6Controller.WriteDCD(addr, BuildDCDValues()) ? "设置写入DCD成功" : "设置写入DCD失败",
                                                   "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Appends the value from Kernel32.GetLastError to the exception text.
                _ = MessageBox.Show(ex.Message + Kernel32.GetLastError().ToString(), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BSelBin_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "*.bin|*.bin|*.imx|*.imx;",
                Title = "选择一个bin/imx文件"
            };
            // ShowDialog returns a nullable bool, so only an explicit confirmation updates the
            // path and tooltip.
            if (ofd.ShowDialog() == true)
            {
                TbBinFile.Text = ofd.FileName;
                TbBinFile.ToolTip = TbBinFile.Text;
            }
        }

        private async void BSendBin_Click(object sender, RoutedEventArgs e)
        {
            // 发送bin文件
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                string fname = TbBinFile.Text;
                // The path is checked before the address is parsed, so a missing file is reported
                // even when the address text is also bad.
                if (string.IsNullOrWhiteSpace(fname) || !File.Exists(fname))
                {
                    throw new Exception("必须选择一个存在的文件");
                }
                uint addr = Convert.ToUInt32(TbImgAddr.Text, 16);

                // The transfer runs on a thread-pool thread so the window stays responsive. The
                // progress callback goes through Dispatcher.Invoke because the bar may only be
                // touched on the UI thread. The await resumes on the UI thread before the result
                // box is shown.
                _ = MessageBox.Show(await Task.Run(() =>
                     IMX6Controller.WriteFile(addr, fname, (p) =>
                     {
                         Dispatcher.Invoke(() => PbCopyImg.Value = p);
                     }
                     ))
                        ? "设置写入镜像成功" : "设置写入镜像失败", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BReadReg_Click(object sender, RoutedEventArgs e)
        {
            // 读数据
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                uint regAddr = Convert.ToUInt32(TbRegAdd.Text, 16);
                // Index 0 maps to 8-bit access and 1 to 16-bit; any other index, including -1 for
                // no selection, falls through to 32-bit.
                var acf = CbRegFormat.SelectedIndex == 0 ? AccessFormat.AF_8 : (CbRegFormat.SelectedIndex == 1 ? AccessFormat.AF_16 : AccessFormat.AF_32);
                // The length is read as decimal, unlike the hex address.
                int len = Convert.ToInt32(TbRegLen.Text, 10);
                var datas = IMX6Controller.ReadReg(regAddr, len, acf);
                BuildDataViews(regAddr, datas);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BuildDataViews(uint addr, byte[] Datas)
        {
            LbBinLines.Items.Clear();
            // Adds one line per 16 bytes, starting at the read address. For example, 40 bytes read
            // at 0x80000000 give lines at offsets 0, 16 and 32, labelled 0x80000000, 0x80000010
            // and 0x80000020. An empty array just leaves the list cleared.
            for (int i = 0; i < Datas.Length; i += 16)
            {
                var bline = new UcBinaryLine();
                bline.UpdateContent((ulong)i + addr, i, Datas);
                _ = LbBinLines.Items.Add(bline);
            }
        }

        private void BWriteReg_Click(object sender, RoutedEventArgs e)
        {
            // 写数据
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                uint regAddr = Convert.ToUInt32(TbRegAdd.Text, 16);
                var acf = CbRegFormat.SelectedIndex == 0 ? AccessFormat.AF_8 : (CbRegFormat.SelectedIndex == 1 ? AccessFormat.AF_16 : AccessFormat.AF_32);
                // The value is parsed as hex and the length as decimal, the same as in the read
                // handler.
                uint regVal = Convert.ToUInt32(TbRegData.Text, 16);
                int len = Convert.ToInt32(TbRegLen.Text, 10);
                _ = MessageBox.Show(
                    IMX6Controller.WriteReg(regAddr, len, regVal, acf) ? "设置写入REG成功" : "设置写入REG失败",
                                                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BJumpTo_Click(object sender, RoutedEventArgs e)
        {
            // 跳转
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                uint addr = Convert.ToUInt32(TbJumpAddr.Text, 16);
                int retCode = IMX6Controller.JumpTo(addr);
                // The device's return code is shown as eight hex digits.
                _ = MessageBox.Show($"跳转执行结果码:{retCode:X08}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BSkipDCD_Click(object sender, RoutedEventArgs e)
        {
            // 跳过DCD
            if (IMX6Controller?.IsOpened != true)
            {
                return;
            }
            try
            {
                _ = MessageBox.Show(
                   IMX6Controller.SkipDCD() ? "设置跳过DCD成功" : "设置跳过DCD失败",
                                                   "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
