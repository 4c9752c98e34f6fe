/*
 * A WPF main window for an i.MX6ULL board tool with three jobs. It turns a .bin plus a DCD file
 * into an IMX boot image and downloads it over a serial port, a HID device or raw TF card sectors.
 * Over a serial port opened in TransPort, it drives the board's 800x480 LCD: fills, bitmap
 * uploads, touch tests and a text console. It also reads and writes SD and eMMC blocks. Most
 * device handlers return quietly while TransPort is null. TbDownOut.Tag caches the last built
 * image between downloads. VirtuallyBitmap is an off-screen canvas that UpdateVirtuallyBitmap
 * copies into the preview image.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsAPI;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Security.Cryptography;

#pragma warning disable CA1416

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serial link to the board, opened and closed by CbImxComStatue_Checked; null means no
        /// link. The LCD, touch, console and block handlers all share it.
        /// </summary>
        private SerialPort? TransPort=null;
        /// <summary>
        /// 800x480 24bpp canvas that mirrors what can be sent to the board's LCD. It is created
        /// once in Window_SizeChanged, drawn into by the load, add and clear handlers, and read
        /// pixel by pixel by GetBitmapColors.
        /// </summary>
        private Bitmap? VirtuallyBitmap = null;
        /// <summary>
        /// Set from CbVCSendLine; while true, TbVirtualConsole_TextChanged sends each line as soon
        /// as it ends with a newline.
        /// </summary>
        private Boolean IsSendLine = false;
        /// <summary>
        /// Set from CbVCReplace; while true, console text goes through ReplaceChars before it is
        /// sent.
        /// </summary>
        private Boolean IsReplace = false;
        /// <summary>
        /// Holds the selection rectangle in preview coordinates; it is filled by the mouse handlers
        /// and read by BLcdUpdateRectBitmap_Click.
        /// </summary>
        private class DrawingRect
        {
            public Boolean IsDrawing { get; set; } = false;
            public int StartX { get; set; }
            public int StartY {get; set; }
            public int EndX {get; set; }
            public int EndY { get; set; }
            /// <summary>
            /// A selection counts only if the end lies strictly right of and below the start. For
            /// example, start (10,20) and end (110,70) is valid, but a drag from bottom-right to
            /// top-left gives negative sizes and is rejected.
            /// </summary>
            public Boolean IsValid => EndX > 0 && ((EndX - StartX) > 0) && EndY > 0 && ((EndY - StartY) > 0);
            
        }
        /// <summary>
        /// The one selection shared by the mouse handlers, the clear button and the rectangle
        /// upload.
        /// </summary>
        private readonly DrawingRect drawingRect = new DrawingRect();
        /// <summary>
        /// Brush used to paint incoming touch points. TbTouchColor_TextChanged replaces it, and
        /// Window_Closing disposes it.
        /// </summary>
        private System.Drawing.Brush? pointBrush = new SolidBrush(System.Drawing.Color.Blue);
        public MainWindow()
        {
            InitializeComponent();
        }

        private void BImx6Loader_Down(object sender, MouseButtonEventArgs e)
        {
            new WdSerialDownloader().Show();
        }

        private void BTFWriter_Down(object sender, MouseButtonEventArgs e)
        {
            new WdTFWriter(null).Show();
        }

        private void BBinView_Down(object sender, MouseButtonEventArgs e)
        {
            // Opens the viewer with an empty buffer, so it starts with nothing loaded.
            new WdBinaryView(Array.Empty<byte>()).Show();
        }

        private void BImxMaker_Down(object sender, MouseButtonEventArgs e)
        {
            new WdIMXBuilder().Show();
        }

        private void BDCDBuilder_Down(object sender, MouseButtonEventArgs e)
        {
            // Unlike the other tool windows, this one is modal and blocks the main window until it
            // closes.
            new WdRegBitViewer().ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the DCD path already held in the shared static property when the window opens.
            TbDownDcd.Text = IMXDCDCmdArray.DefDCDFile;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Releases the GDI brush and bitmap and the serial port, nulling each field so nothing
            // uses a disposed object afterwards.
            pointBrush?.Dispose();
            pointBrush = null;
            VirtuallyBitmap?.Dispose();
            VirtuallyBitmap = null;
            TransPort?.Dispose();
            TransPort= null;
        }

        //点击BDownSelBin后选择一个bin
        private void BDownSelBin_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "*.bin|*.bin|*.imx|*.imx;",
                Title = "选择一个bin/imx文件",
            };
            if (dialog.ShowDialog() == true)
            {
                // A new source file makes any cached image stale, so both Tags are cleared and the
                // next download or save rebuilds from this file.
                TbDownFile.Text = dialog.FileName;
                TbDownFile.ToolTip = TbDownFile.Text;
                //更新缓存数据
                TbDownOut.Tag = null;
                TbDownFile.Tag = null;
            }
            
        }

        //点击选择一个dcd文件的时候
        private void BDownSelDCD_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "*.dcd|*.dcd",
                Title = "选择一个dcd文件",
            };
            if (dialog.ShowDialog() == true)
            {
                TbDownDcd.Text = dialog.FileName;
                // The path is kept in the static IMXDCDCmdArray.DefDCDFile, which BindImxFile and
                // every download handler read. The textbox is only a display.
                IMXDCDCmdArray.DefDCDFile = dialog.FileName;
                TbDownDcd.ToolTip = TbDownDcd.Text;
            }

        }

        private void CbDownCom_DropDownOpened(object? sender, EventArgs e)
        {
            // The list is rebuilt each time the dropdown opens, so ports attached after startup
            // appear.
            CbDownCom.ItemsSource = SerialPort.GetPortNames();
        }

        private void CbDownHid_DropDownOpened(object? sender, EventArgs e)
        {
            // HID devices are re-enumerated each time the dropdown opens.
            CbDownHid.ItemsSource = HIDDeviceAsyncIO.GetHidDeviceList();
        }

        private void CbDownTf_DropDownOpened(object? sender, EventArgs e)
        {
            // Disks are re-enumerated each time the dropdown opens, so a card inserted later can
            // be picked.
            CbDownTf.ItemsSource = DiskIO.GetHddInfos();
        }

        /// <summary>
        /// Builds an IMX image from a raw binary. It reads the link, entry and file-offset values
        /// as hex from the textboxes, where bad text throws FormatException to the caller's message
        /// box. It then parses the current DCD file and lets IMXIVTBuilder.WriteTo write the image
        /// to outfile using the given header size and IVT offset. It returns the output file and
        /// hands back the builder through imx.
        /// </summary>
        private FileInfo BindImxFile(FileInfo df,string outfile,uint headsize,uint headoffect,out IMXIVTBuilder imx)
        {
            FileInfo fi = new (outfile);
            uint link = Convert.ToUInt32(TbDownLinkAddr.Text, 16);
            uint Load = Convert.ToUInt32(TbDownEntyStart.Text, 16);
            uint offect = Convert.ToUInt32(TbDownFileOffect.Text, 16);
            using (FileStream fs = File.OpenRead(IMXDCDCmdArray.DefDCDFile))
            {
                IMXDCDCmdArray dcd = new (fs);
                imx = IMXIVTBuilder.WriteTo(headsize,headoffect,fi.FullName, df.FullName, offect, link, Load, dcd);
                // Shows the entry length the builder computed, padded to eight hex digits; for
                // example, 0x1A2B0 shows as 0001A2B0.
                TbDownEntySize.Text = imx.BootDataStruct.EntryLength.ToString("X08");
                return fi;
            }
        }
        /// <summary>
        /// 当点击开始下载的时候
        /// </summary>
        /// <exception cref="Exception"></exception>
        private async void BDownCom_Click(object sender, RoutedEventArgs e)
        {
            // Validates the selection and files, builds the image or reuses the cached one, then
            // runs the serial download on a worker thread. Any failure, including one from inside
            // the awaited task, ends in the message box below.
            try
            {
                //检查
                string? com = CbDownCom.SelectedItem as string;
                if (com == null)
                {
                    throw new Exception("先选择一个com口");
                }
                //检查数据
                if (string.IsNullOrWhiteSpace(TbDownFile.Text) || !File.Exists(TbDownFile.Text))
                {
                    throw new Exception("请选择一个下载文件");
                }
                if (!File.Exists(IMXDCDCmdArray.DefDCDFile))
                {
                    throw new Exception("找不到DCD文件，必须先加载一个dcd");
                }
                //由于重复生成，而用户没修改的时候可以直接使用tag里面缓存的数据
                IMXIVTBuilder? imx = TbDownOut.Tag as IMXIVTBuilder;
                if (imx == null)
                {
                    //生成并加载数据
                    uint hsize = (uint)(CbFlashType.SelectedIndex == 0 ? 8192 : CbFlashType.SelectedIndex == 1 ? 1024 : 4096);
                    uint hoffect = (uint)(CbFlashType.SelectedIndex == 0 ? 4096 : CbFlashType.SelectedIndex == 1 ? 256 : 1024);
                    PbDown.Value = 0.0f;
                    FileInfo fi = new(TbDownFile.Text);
                    //如果是bin则必须自动构加一个imx
                    if (fi.Extension == ".bin")
                    {
                        // A .bin is wrapped into "<name>.bin.imx" beside the source, overwriting
                        // any earlier build. Any other extension is loaded directly as an existing
                        // image.
                        fi = BindImxFile(fi, fi.FullName + ".imx", hsize,hoffect, out imx);
                    }
                    else
                    {
                        imx = new IMXIVTBuilder(fi);
                    }
                    //缓存数据
                    TbDownOut.Tag = imx;
                }
                using IMX6SerialIO imxdwer = new (com);
                //开始直接写入数据
                await Task.Run(() => {
                    // The download runs on the thread pool. Each progress value is pushed to the
                    // progress bar with a blocking Dispatcher.Invoke, so the UI updates in step
                    // with the transfer. The downloader is disposed when the method leaves the try
                    // after the await.
                    imxdwer.WriteAndRunImx(IMXDCDCmdArray.DefDCDFile, imx.ImxFileInfo.FullName, imx.IVTStruct.SelfAddr,
                        p => Dispatcher.Invoke(() =>
                        {
                            return PbDown.Value = p;
                        }));
                });
            }
            catch (Exception ex)
            {
                // The inner exception's message is shown when there is one, because errors raised
                // inside wrapped calls carry the useful text there.
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as the serial download, except the downloader is built over the chosen HID
        /// device instead of a COM port name.
        /// </summary>
        private async void BDownHID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //检查
                HIDDeviceInfo? hidinfo = CbDownHid.SelectedItem as HIDDeviceInfo;
                if (hidinfo == null)
                {
                    throw new Exception("先选择一个HID设备");
                }
                //检查数据
                if (string.IsNullOrWhiteSpace(TbDownFile.Text) || !File.Exists(TbDownFile.Text))
                {
                    throw new Exception("请选择一个下载文件");
                }
                if (!File.Exists(IMXDCDCmdArray.DefDCDFile))
                {
                    throw new Exception("找不到DCD文件，必须先加载一个dcd");
                }
                //由于重复生成，而用户没修改的时候可以直接使用tag里面缓存的数据
                IMXIVTBuilder? imx = TbDownOut.Tag as IMXIVTBuilder;
                if (imx == null)
                {
                    //生成并加载数据
                    uint hsize = (uint)(CbFlashType.SelectedIndex == 0 ? 8192 : CbFlashType.SelectedIndex == 1 ? 1024 : 4096);
                    uint hoffect = (uint)(CbFlashType.SelectedIndex == 0 ? 4096 : CbFlashType.SelectedIndex == 1 ? 256 : 1024);
                    FileInfo fi = new(TbDownFile.Text);
                    //如果是bin则必须自动构加一个imx
                    if (fi.Extension == ".bin")
                    {
                        fi = BindImxFile(fi, fi.FullName + ".imx",hsize,hoffect, out imx);
                    }
                    else
                    {
                        imx = new IMXIVTBuilder(fi);
                    }
                    //缓存数据
                    TbDownOut.Tag = imx;
                }
                using IMX6SerialIO imxdwer = new(hidinfo);
                //开始直接写入数据
                await Task.Run(() => {
                    // Runs the HID transfer off the UI thread with synchronous progress
                    // marshalling, as in the serial case.
                    imxdwer.WriteAndRunImx(IMXDCDCmdArray.DefDCDFile, imx.ImxFileInfo.FullName, imx.IVTStruct.SelfAddr,
                        p => Dispatcher.Invoke(() =>
                        {
                            return PbDown.Value = p;
                        }));
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the image straight onto a TF card's raw sectors. Raw disk writes need
        /// administrator rights, so that is checked before anything else.
        /// </summary>
        private async void BDownTF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //必须是admin才可以直接做到写入
                if (!WdBinaryView.IsAdmin())
                {
                    throw new Exception("非管理员模式无法写入TF卡的mbr表部分！请关闭本软件后用管理员身份重新运行。");
                }
                // An IVT that does not sit 1024 bytes after the boot data start means the cache
                // came from another flash type. In that case the image is rebuilt with the TF
                // layout.
                TFDiskDriveInfo? tf = CbDownTf.SelectedItem as TFDiskDriveInfo;
                if (tf == null)
                {
                    throw new Exception("先选择一个TF卡");
                }

                //检查数据
                if (string.IsNullOrWhiteSpace(TbDownFile.Text) || !File.Exists(TbDownFile.Text))
                {
                    throw new Exception("请选择一个下载文件");
                }
                if (!File.Exists(IMXDCDCmdArray.DefDCDFile))
                {
                    throw new Exception("找不到DCD文件，必须先加载一个dcd");
                }
                //由于重复生成，而用户没修改的时候可以直接使用tag里面缓存的数据
                IMXIVTBuilder? imx = TbDownOut.Tag as IMXIVTBuilder;
                //缓存的镜像由别的Flash类型生成时（IVT偏移不是1024）也要重新生成
                if (imx == null || imx.IVTStruct.SelfAddr - imx.BootDataStruct.StartAddr != 1024)
                {
                    //生成并加载数据
                    CbFlashType.SelectedIndex = 2;
                    // The flash type combobox is set to the TF entry first, so the UI shows the
                    // 4096/1024 layout that is used to build this image.
                    FileInfo fi = new(TbDownFile.Text);
                    //如果是bin则必须自动构加一个imx
                    if (fi.Extension == ".bin")
                    {
                        fi = BindImxFile(fi, fi.FullName + ".imx", 4096, 1024, out imx);
                    }
                    else
                    {
                        imx = new IMXIVTBuilder(fi);
                    }
                    //缓存数据
                    TbDownOut.Tag = imx;
                }
                // The disk writes happen on a worker thread so the window stays responsive during
                // a long card write.
                await Task.Run(() =>
                {
                    using DiskIO dio = new(tf.Name,tf.LSize);
                    // The whole image is read into memory before writing.
                    byte[] data = File.ReadAllBytes(imx.ImxFileInfo.FullName);
                    //修正为按512字节对齐
                    data = (data.Length & 0x1FF) > 0 ? data.Concat(new byte[512 - (data.Length & 0x1FF)]).ToArray() : data;
                    // Each pass writes one 512-byte chunk. Its target is 1024 + i, which starts at
                    // 1024 and advances in step with the bytes written.
                    for (int i = 0; i < data.Length;)
                    {
                        int wl = 512;
                        dio.WritSector(data.Skip(i).Take(wl).ToArray(), 1024 + i);
                        i += wl;
                        // Progress is posted without waiting; for a 2048-byte image the bar reads
                        // 25 after the first chunk and 100 after the fourth.
                        PbDown.Dispatcher.InvokeAsync(()=>PbDown.Value= (float)(i * 100) / data.Length);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves an image to a path the user picks. A .bin is built there and cached for later
        /// downloads; an existing image is copied there unless the target is the source itself.
        /// </summary>
        private void BDownFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //检查数据
                if (string.IsNullOrWhiteSpace(TbDownFile.Text) || !File.Exists(TbDownFile.Text))
                {
                    throw new Exception("请选择一个下载文件");
                }
                Microsoft.Win32.SaveFileDialog saveFileDialog = new()
                {
                    Filter = "*.imx|*.imx;",
                    Title = "选择一个bin/imx文件",
                };
                // Cancelling the dialog ends the handler with nothing written.
                if (saveFileDialog.ShowDialog() != true) return;
                FileInfo fi = new(TbDownFile.Text);
                if(fi.Extension == ".bin")
                {
                    // The DCD file is needed only when a .bin must be wrapped, so an existing .imx
                    // can be saved without one.
                    if (!File.Exists(IMXDCDCmdArray.DefDCDFile))
                    {
                        throw new Exception("找不到DCD文件，必须先加载一个dcd");
                    }
                    //生成并加载数据
                    uint hsize = (uint)(CbFlashType.SelectedIndex == 0 ? 8192 : CbFlashType.SelectedIndex == 1 ? 1024 : 4096);
                    uint hoffect = (uint)(CbFlashType.SelectedIndex == 0 ? 4096 : CbFlashType.SelectedIndex == 1 ? 256 : 1024);
                    // The image is written straight to the chosen path, and the Tag cache now
                    // points at that saved file.
                    fi = BindImxFile(fi, saveFileDialog.FileName, hsize, hoffect,out IMXIVTBuilder imx);
                    //缓存数据
                    TbDownOut.Tag = imx;
                }
                else if (!fi.FullName.Equals(Path.GetFullPath(saveFileDialog.FileName), StringComparison.OrdinalIgnoreCase))
                {
                    //imx文件直接复制到保存位置
                    fi = fi.CopyTo(saveFileDialog.FileName, true);
                }
                // Shows the built file, the copy, or the original path when source and target were
                // the same file.
                TbDownOut.Text = fi.FullName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TbDownOut_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(TbDownOut.Text))
                {
                    // Opens the output file's folder in the shell. Any failure is swallowed, since
                    // this is only a convenience action.
                    Process.Start(new ProcessStartInfo(Path.GetDirectoryName(TbDownOut.Text)!) { UseShellExecute = true });
                }
            }
            catch { }
        }

        private void CbImxCom_DropDownOpened(object? sender, EventArgs e)
        {
            // The port list is refreshed each time the dropdown opens.
            CbImxCom.ItemsSource = SerialPort.GetPortNames();
        }
        //点击以后开启一个内部绑定的端口
        private void CbImxComStatue_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The baud rate is parsed before anything else, so a non-numeric value is reported
                // even when no port is chosen.
                int baud = int.Parse(TbImxComBaud.Text);
                if (string.IsNullOrWhiteSpace(CbImxCom.Text))
                {
                    throw new Exception("必须在左侧选择一个可用的com");
                }
                // The checkbox state decides the action, so this one handler both opens and closes
                // the link.
                if (CbImxComStatue.IsChecked == true)
                {
                    // Any earlier port is disposed before a new one is made, so the same COM port
                    // is not held twice.
                    TransPort?.Dispose();
                    TransPort = new SerialPort(CbImxCom.Text)
                    {
                        BaudRate = baud,
                        DataBits = 8,
                        Encoding = Encoding.Default,
                        Parity = Parity.None,
                        StopBits = StopBits.One,
                        ReadTimeout = 3000,
                        WriteTimeout = 3000
                    };
                    // Opening can throw, for example when another program holds the port; the
                    // error is shown by the catch below.
                    TransPort.Open();
                }
                else if (CbImxComStatue.IsChecked == false)
                {
                    // Unchecking closes the port and nulls the field, which turns every later
                    // device command into a no-op.
                    TransPort?.Dispose();
                    TransPort = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CbIMXUIBackLed_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TransPort == null)
                {
                    return;
                }
                // Sends the backlight on or off state to match the checkbox.
                IMXPortCmdLib.SetLCDBackLedStatue(TransPort, CbIMXUIBackLed.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Previews the typed ARGB hex colour. The preview element can still be null while the
        /// window is being built, so that case is skipped.
        /// </summary>
        private void TbLcdFullColor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (TbLcdFullColorShow == null)
                {
                    return;
                }
                // The hex text is read as an ARGB value. For example, "80FF0000" gives alpha 0x80,
                // red 0xFF, green 0 and blue 0. Six digits such as "FF0000" leave alpha 0, so the
                // preview is transparent.
                int r = Convert.ToInt32(TbLcdFullColor.Text, 16);
                byte a = (byte)(r >> 24);
                byte R = (byte)(r >> 16);
                byte G = (byte)(r >> 8);
                byte B = (byte)r;
                TbLcdFullColorShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, R, G, B));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                //颜色还没输入完整，不提示
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BLcdFullColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Position and size are decimal and the colour is hex. All are parsed before the
                // port check, so bad input is reported even with no link.
                int x = Convert.ToInt32(TbLcdFullX.Text, 10);
                int y = Convert.ToInt32(TbLcdFullY.Text, 10);
                int w = Convert.ToInt32(TbLcdFullW.Text, 10);
                int h = Convert.ToInt32(TbLcdFullH.Text, 10);
                int c = Convert.ToInt32(TbLcdFullColor.Text, 16);
                byte alpha = (byte)(c>>24);
                if (TransPort == null)
                {
                    return;
                }
                // A fully opaque colour (alpha 0xFF) is sent as a direct set and any other alpha
                // as a blended set. For example, "FF00FF00" is direct and "00FF00" (alpha 0) is
                // blended.
                IMXPortCmdLib.FullRect(TransPort, x, y, w, h,alpha == 0xff? IMXPortCmdLib.ImxBitmapMethod.directSet: IMXPortCmdLib.ImxBitmapMethod.alphaSet, c);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void BLcdFullClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TransPort == null)
                {
                    return;
                }
                // Clears the whole 800x480 screen to white with a direct set.
                IMXPortCmdLib.FullRect(TransPort,0,0,800,480,IMXPortCmdLib.ImxBitmapMethod.directSet, 0xFFFFFF);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void BLcdUpdateAllBitmap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TransPort == null)
                {
                    return;
                }
                // Uploads the entire canvas, 800*480 = 384000 colours, starting at pixel offset 0.
                IMXPortCmdLib.DrawBitmap(TransPort, 0, GetBitmapColors(0,0,800,480), IMXPortCmdLib.ImxBitmapMethod.directSet);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Recreates both preview surfaces at 800x480 for the current DPI. The DPI is 72 scaled by
        /// the device transform, for example 108 at 150% scaling, or plain 72 before the window is
        /// connected to a presentation source. The Bgr24 format matches the byte order of GDI's
        /// Format24bppRgb, which lets the update methods wrap the back buffer directly.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            IgVirtuallyScreen.Source = new WriteableBitmap(800, 480, source == null ? 72 : 72 * source.CompositionTarget.TransformToDevice.M11, source == null ? 72 : 72 * source.CompositionTarget.TransformToDevice.M22,PixelFormats.Bgr24,null);
            IgTouchScreen.Source = new WriteableBitmap(800, 480, source == null ? 72 : 72 * source.CompositionTarget.TransformToDevice.M11, source == null ? 72 : 72 * source.CompositionTarget.TransformToDevice.M22, PixelFormats.Bgr24, null);
            //更新虚拟像素
            //只在第一次创建时填充白色，改变窗口大小不清除已画的内容
            bool isNewBitmap = VirtuallyBitmap == null;
            // The canvas is created and whitened only on the first call, so resizing keeps
            // whatever has been drawn. The touch preview, in contrast, is cleared to white every
            // time.
            VirtuallyBitmap ??= new Bitmap(800, 480, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            for (int y = 0; isNewBitmap && y < 480; y++)
            {
                for (int x = 0; x < 800; x++)
                {
                    VirtuallyBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(0xff, 0xff, 0xff));
                }
            }
            UpdateVirtuallyBitmap();
            UpdateTouchBitmap((g)=> g.FillRectangle(System.Drawing.Brushes.White, 0, 0, 800, 480));
        }

        /// <summary>
        /// Returns the pixels of a canvas region in row-major order. The origin is clamped into
        /// 0..800 and 0..480, and the width and height are shortened so the region stays inside.
        /// For example, x=750 with w=100 gives w=50, and x=800 gives an empty array.
        /// </summary>
        private System.Drawing.Color[] GetBitmapColors(int x,int y,int w,int h)
        {
            //钳位
            x = x < 0 ? 0 : x > 800 ? 800 : x;
            y = y < 0 ? 0 : y > 480 ? 480 : y;
            w = w + x > 800 ? 800 - x : w;
            h = h + y > 480 ? 480 - y : h;
            System.Drawing.Color[] colors = new System.Drawing.Color[w*h];
            for (int cy=0;cy< h; cy++)
            {
                for (int cx = 0; cx < w; cx++)
                {
                    var c = VirtuallyBitmap!.GetPixel(x + cx, y + cy);
                    colors[cy * w + cx] = System.Drawing.Color.FromArgb(c.A,c.R,c.G,c.B);
                }
            }
            return colors;
        }
        /// <summary>
        /// Redraws the preview from the canvas. It locks the WriteableBitmap and wraps its back
        /// buffer, using the buffer's own stride, as a GDI bitmap that shares the memory. It then
        /// draws the canvas and an optional overlay, marks the whole area dirty and unlocks. The
        /// overlay goes only onto the preview, never into the canvas.
        /// </summary>
        private void UpdateVirtuallyBitmap(Action<Graphics>? drawOther=null)
        {
            // Does nothing until Window_SizeChanged has created both the canvas and the preview
            // surface.
            if (VirtuallyBitmap == null || !(IgVirtuallyScreen.Source is WriteableBitmap))
            {
                return;
            }
            WriteableBitmap drawBitmap = (WriteableBitmap)IgVirtuallyScreen.Source;
            drawBitmap.Lock();
            using Bitmap cBitmap = new(800, 480, drawBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, drawBitmap.BackBuffer);
            // The Graphics is disposed before the dirty rect is added, so all drawing is finished
            // before WPF is told the buffer changed.
            using (Graphics g = Graphics.FromImage(cBitmap))
            {
                g.DrawImage(VirtuallyBitmap, 0, 0, 800, 480);
                drawOther?.Invoke(g);
            }
            drawBitmap.AddDirtyRect(new Int32Rect(0, 0, 800, 480));
            drawBitmap.Unlock();
        }

        /// <summary>
        /// Draws onto the touch preview the same way but without copying the canvas first. Touch
        /// dots therefore accumulate until the next resize clears the surface.
        /// </summary>
        private void UpdateTouchBitmap(Action<Graphics>? drawning)
        {
            if(!(IgTouchScreen.Source is WriteableBitmap drawBitmap))
            {
                return;
            }
            drawBitmap.Lock();
            using Bitmap cBitmap = new(800, 480, drawBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, drawBitmap.BackBuffer);
            using (Graphics g = Graphics.FromImage(cBitmap))
            {
                drawning?.Invoke(g);
            }
            drawBitmap.AddDirtyRect(new Int32Rect(0, 0, 800, 480));
            drawBitmap.Unlock();
        }
        /// <summary>
        /// Whitens the canvas pixel by pixel and redraws the preview; the check on the preview
        /// surface also ensures the canvas has been created.
        /// </summary>
        private void BLcdClearBitmap_Click(object sender, RoutedEventArgs e)
        {
            if (!(IgVirtuallyScreen.Source is WriteableBitmap))
            {
                return;
            }
            //更新虚拟像素
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 800; x++)
                {
                    VirtuallyBitmap!.SetPixel(x, y, System.Drawing.Color.FromArgb(0xff, 0xff, 0xff));
                }
            }
            UpdateVirtuallyBitmap();
        }

        private void BLcdLoadImage_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "图像文件(*.jpg;*.png;*.gif;*.jpeg;*.bmp)|*.jpg;*.png;*.gif;*.jpeg;*.bmp",
                Title = "选择一个图片文件",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The picked image is stretched to the full 800x480, ignoring its aspect ratio.
            using var virtuallyBitmapGraphics = Graphics.FromImage(VirtuallyBitmap!);
            using var inputImage = System.Drawing.Image.FromFile(dialog.FileName);
            virtuallyBitmapGraphics.DrawImage(inputImage, 0, 0,800,480);
            UpdateVirtuallyBitmap();
        }

        /// <summary>
        /// A left press starts a drag at the pointer position, rounded to whole preview pixels.
        /// </summary>
        private void IgVirtuallyScreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                drawingRect.IsDrawing = true;
                var pt = e.GetPosition(IgVirtuallyScreen);
                drawingRect.StartX = (int)Math.Round(pt.X);
                drawingRect.StartY = (int)Math.Round(pt.Y);
            }
        }

        private void IgVirtuallyScreen_MouseMove(object sender, MouseEventArgs e)
        {
            if (drawingRect.IsDrawing)
            {
                var pt = e.GetPosition(IgVirtuallyScreen);
                // While dragging, the canvas is redrawn with a grey outline on top, so the
                // previous outline disappears on each move.
                UpdateVirtuallyBitmap((g)=> g.DrawRectangle(System.Drawing.Pens.Gray, drawingRect.StartX, drawingRect.StartY, (int)pt.X - drawingRect.StartX, (int)pt.Y - drawingRect.StartY));
            }
        }


        private void IgVirtuallyScreen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing any button ends the drag, but only a left release records the end point.
            drawingRect.IsDrawing = false;
            if (e.ChangedButton == MouseButton.Left)
            {
                var pt = e.GetPosition(IgVirtuallyScreen);
                drawingRect.EndX = (int)Math.Round(pt.X);
                drawingRect.EndY = (int)Math.Round(pt.Y);
            }
        }

        /// <summary>
        /// Starts a selection anchored at the canvas origin, so moving over the preview outlines a
        /// rectangle from (0,0).
        /// </summary>
        private void ImStartSel_Click(object sender, RoutedEventArgs e)
        {
            drawingRect.IsDrawing = true;
            drawingRect.StartX = 0;
            drawingRect.StartY = 0;
        }

        /// <summary>
        /// Zeroing the end point makes IsValid false, and the redraw removes the outline.
        /// </summary>
        private void BLcdClearSel_Click(object sender, RoutedEventArgs e)
        {
            drawingRect.IsDrawing = false;
            drawingRect.EndX= 0;
            drawingRect.EndY= 0;
            UpdateVirtuallyBitmap();
        }

        /// <summary>
        /// Uploads the selected rectangle one row at a time with blending. Pixels matching the
        /// transparency key colour become fully transparent white, and all others get the alpha
        /// taken from TbLcdBlockAlpha.
        /// </summary>
        private void BLcdUpdateRectBitmap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!drawingRect.IsValid)
                {
                    throw new Exception("请先选择一个区域，点住鼠标左键拖动进行选择");
                }
                int trscolor = Convert.ToInt32(TbLcdBlockTransColor.Text, 16);

                byte r = (byte)(trscolor >> 16), g= (byte)(trscolor >> 8), b = (byte)(trscolor);
                // The alpha is a fraction scaled to a byte; for example, 0.5 gives 127 because
                // 127.5 is truncated.
                float alphaF = float.Parse(TbLcdBlockAlpha.Text);
                byte taf = (byte)(alphaF * 0xff);
                var drawingline = Enumerable.Range(drawingRect.StartY, drawingRect.EndY - drawingRect.StartY);
                foreach (var line in drawingline)
                {
                    var aLineArray = GetBitmapColors(drawingRect.StartX, line, drawingRect.EndX - drawingRect.StartX, 1);
                    aLineArray= aLineArray.Select(x => (x.R == r && x.G == g && x.B == b)
                        ? System.Drawing.Color.FromArgb(0x00, 0xff, 0xff, 0xff) : System.Drawing.Color.FromArgb(taf,x.R,x.G,x.B)).ToArray();
                    // The port check sits inside the loop after all parsing, so input errors are
                    // still reported with no link, and the handler stops at the first row.
                    if (TransPort == null)
                    {
                        return;
                    }
                    // The target is a linear pixel index on the 800-wide screen; for example, a
                    // row starting at (10,20) goes to 10 + 20*800 = 16010.
                    IMXPortCmdLib.DrawBitmap(TransPort, drawingRect.StartX + line * 800, aLineArray, IMXPortCmdLib.ImxBitmapMethod.alphaSet);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Previews the transparency key colour, which is always shown opaque because only its RGB
        /// part is used for matching.
        /// </summary>
        private void TbLcdBlockTransColor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

            try
            {
                if (TbLcdBlockTransColorShow == null)
                {
                    return;
                }
                int trscolor = Convert.ToInt32(TbLcdBlockTransColor.Text, 16);

                byte r = (byte)(trscolor >> 16), g = (byte)(trscolor >> 8), b = (byte)(trscolor);
                TbLcdBlockTransColorShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xff, r, g, b));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                //颜色还没输入完整，不提示
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Adds an image or a text item to the canvas using the parameters returned by the dialog.
        /// Images are scaled into the given rectangle. Text uses the given size and ARGB colour, so
        /// a colour with alpha 0 draws invisible text.
        /// </summary>
        private void BAddNew_Click(object sender, RoutedEventArgs e)
        {
            WdLcdAddNew wd = new();
            if (wd.ShowDialog() == true)
            {
                using Graphics g = Graphics.FromImage(VirtuallyBitmap!);
                if (wd.LcdNewParams.IsImage)
                {//图片
                    using var inputImage = System.Drawing.Image.FromFile(wd.LcdNewParams.ImgPath);
                    g.DrawImage(inputImage, wd.LcdNewParams.StartX, wd.LcdNewParams.StartY, wd.LcdNewParams.Width, wd.LcdNewParams.Height);
                    
                }
                else
                {//文本
                    using SolidBrush brush = new (System.Drawing.Color.FromArgb(wd.LcdNewParams.FontColor));
                    using Font font = new ("宋体", wd.LcdNewParams.FontSize);
                    g.DrawString(wd.LcdNewParams.Text, font, brush, wd.LcdNewParams.StartX, wd.LcdNewParams.StartY);
                }
                UpdateVirtuallyBitmap();
            }
        }


        private void CbTouchToImxScreen_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TransPort == null)
                {
                    return;
                }
                // Tells the board whether to draw touches on its own screen.
                IMXPortCmdLib.SetTouchOutToScreen(TransPort, CbTouchToImxScreen.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void BSetTouchColour_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The touch colour is parsed before the port check and sent as the raw hex value.
                int cl = Convert.ToInt32(TbTouchColor.Text, 16);
                if (TransPort == null)
                {
                    return;
                }
                IMXPortCmdLib.SetTouchColour(TransPort, cl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void TbTouchColor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (TbTouchColorShow == null)
                {
                    return;
                }
                // Builds a new point brush from the typed ARGB colour, disposing the old brush
                // first; later touch points use the new colour.
                int r = Convert.ToInt32(TbTouchColor.Text, 16);
                byte a = (byte)(r >> 24);
                byte R = (byte)(r >> 16);
                byte G = (byte)(r >> 8);
                byte B = (byte)r;
                pointBrush?.Dispose();
                pointBrush = new SolidBrush(System.Drawing.Color.FromArgb(a,R,G,B));
                TbTouchColorShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, R, G, B));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                //颜色还没输入完整，不提示
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        //开始测试
        private void CbTouchToPC_Checked(object sender, RoutedEventArgs e)
        {
            // Turns streaming of touch points to the PC on or off. Each reported point is painted
            // on the touch preview through the UI dispatcher.
            try
            {
                if (TransPort == null)
                {
                    return;
                }
                IMXPortCmdLib.SetTouchOutToPC(TransPort, CbTouchToPC.IsChecked == true, (item) =>
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        UpdateTouchBitmap((g) =>
                        {
                            if (item.PointX >= 0 && item.PointY >= 0 && item.SizeW > 0)
                            {
                                // Paints a filled ellipse at the point; a height below 1 falls
                                // back to the width, giving a circle, and the 360-degree sweep
                                // closes the shape.
                                g.FillPie(pointBrush, item.PointX, item.PointY, item.SizeW, item.SizeH < 1 ? item.SizeW: item.SizeH, 360, 360);
                            }
                        });
                    });
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns two-character escapes typed in the console into control characters; for example, a
        /// typed "a\tb" becomes "a", a tab, then "b". No key overlaps another, so the order of the
        /// rules does not change the result.
        /// </summary>
        private static string ReplaceChars(string src)
        {
            var rules = new KeyValuePair<string, string>[] {
               new("\\r", "\r"),
            new("\\n", "\n"),
            new("\\b", "\b"),
            new("\\t", "\t"),
            new("\\f", "\f"),
            new("\\v", "\v"),
            new("\\a", "\a") };
            foreach (var kv in rules)
            {
                src = src.Replace(kv.Key, kv.Value);
            }
            return src;
        }
        /// <summary>
        /// In send-line mode, a text change that leaves the console ending in a newline sends the
        /// last line, including its newline.
        /// </summary>
        private void TbVirtualConsole_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!IsSendLine)
            {
                return;
            }
            //检查是不是以换行结尾
            if (!TbVirtualConsole.Text.EndsWith('\n'))
            {
                return;
            }

            try
            {
                // Finds the start of the last line by searching for the previous newline before
                // the final one. For example, "ab\ncd\n" gives index 2 and so sends "cd\n", while
                // "ab\n" finds none and sends the whole text.
                int lastLine = TbVirtualConsole.Text.LastIndexOf('\n', TbVirtualConsole.Text.Length - 2) + 1;
                if (lastLine < 0)
                {
                    lastLine = 0;
                }
                int color = Convert.ToInt32(TbVCFullColor.Text, 16);
                string line = TbVirtualConsole.Text[lastLine..];
                if (TransPort == null)
                {
                    return;
                }
                IMXPortCmdLib.PrintString(TransPort, IsReplace ? ReplaceChars(line) : line, color);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Previews the console text colour. Unlike the other colour previews, every parse error
        /// here reaches the message box, including errors from half-typed text.
        /// </summary>
        private void TbVCFullColor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (TbVCFullColorShow == null)
                {
                    return;
                }
                int r = Convert.ToInt32(TbVCFullColor.Text, 16);
                byte a = (byte)(r >> 24);
                byte R = (byte)(r >> 16);
                byte G = (byte)(r >> 8);
                byte B = (byte)r;
                TbVCFullColorShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, R, G, B));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void CbVCSendLine_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the flag in step with the checkbox for the TextChanged handler.
            IsSendLine = CbVCSendLine.IsChecked == true;
        }

        private void BVCSendAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int color = Convert.ToInt32(TbVCFullColor.Text, 16);
                string content = TbVirtualConsole.Text;
                if (TransPort == null)
                {
                    return;
                }
                IMXPortCmdLib.PrintString(TransPort, IsReplace ? ReplaceChars(content) : content, color);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CbVCReplace_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the flag in step with the checkbox for both send paths.
            IsReplace = CbVCReplace.IsChecked == true;
        }

        private void BSelWRBin_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "*.wav|*.wav;",
                Title = "选择一个wav文件",
            };
            if (dialog.ShowDialog() == true)
            {
                // The path is stored only in the textbox, where the write handlers read it.
                TbWRPath.Text = dialog.FileName;
                TbWRPath.ToolTip = TbWRPath.Text;
            }
        }

        /// <summary>
        /// Writes a file to the board's SD card through the serial link. The start sector is read
        /// as hex, with any "0x" removed, and must be at least 2. The file is sent in chunks of up
        /// to 4096 bytes, each padded to a whole number of 512-byte sectors.
        /// </summary>
        private async void BWRWriteSD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                uint offect = Convert.ToUInt32(TbWROffect.Text.Replace("0x","").Replace("0X",""), 16);
                if (offect < 2)
                {
                    throw new Exception("前两个扇区禁止写入！");
                }
                string path = TbWRPath.Text;
                PbWRWriting.Value=0.0;
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new Exception("必须选择一个bin文件");
                }
                await Task.Run(() =>
                {
                    using FileStream fst = File.OpenRead(path);
                    for (int i = 0; i < fst.Length;)
                    {
                        int blen = Math.Min((int)fst.Length - i, 4096);
                        // The buffer is rounded up to a sector multiple; for example, 1000 bytes
                        // gives (1000+511) & -512 = 1024, and the tail stays zero.
                        byte[] dataBlock = new byte[(blen + 511) & -512];
                        fst.Read(dataBlock,0, blen);
                        // The link is checked inside the worker for each chunk. Exceptions thrown
                        // here come back through the await into the catch below.
                        if (TransPort == null)
                        {
                            throw new Exception("无法链接到设备");
                        }
                        if (!IMXPortCmdLib.WriteSdBlock(TransPort, offect, dataBlock))
                        {
                            throw new Exception("无法链接到设备");
                        }
                        i += blen;
                        // The sector advances by whole sectors written, 8 for a full 4096-byte
                        // chunk; a shorter final chunk ends the loop anyway.
                        offect += (uint)(blen / 512);
                        float p = i * 100f / fst.Length;
                        // Progress is posted without waiting; for a 10000-byte file the bar shows
                        // 40.96 after the first chunk.
                        PbWRWriting.Dispatcher.InvokeAsync(() => PbWRWriting.Value = p);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same chunked write as the SD handler, sent with the eMMC block command instead.
        /// </summary>
        private async void BWRWriteEMMC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                uint offect = Convert.ToUInt32(TbWROffect.Text.Replace("0x", "").Replace("0X", ""), 16);
                if(offect < 2)
                {
                    throw new Exception("前两个扇区禁止写入！");
                }
                string path = TbWRPath.Text;
                PbWRWriting.Value = 0.0;
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new Exception("必须选择一个bin文件");
                }
                await Task.Run(() =>
                {
                    using FileStream fst = File.OpenRead(path);
                    for (int i = 0; i < fst.Length;)
                    {
                        int blen = Math.Min((int)fst.Length - i, 4096);
                        byte[] dataBlock = new byte[(blen + 511) & -512];
                        fst.Read(dataBlock, 0, blen);
                        if (TransPort == null)
                        {
                            throw new Exception("无法链接到设备");
                        }
                        if (!IMXPortCmdLib.WriteEmmcBlock(TransPort, offect, dataBlock))
                        {
                            throw new Exception("无法链接到设备");
                        }
                        i += blen;
                        offect += (uint)(blen / 512);
                        float p = i * 100f / fst.Length;
                        PbWRWriting.Dispatcher.InvokeAsync(() => PbWRWriting.Value = p);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void BWRCheckSD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no link the check simply reports that no card is inserted.
                bool isin = TransPort == null?false: IMXPortCmdLib.IsSdIn(TransPort);
                MessageBox.Show(this, isin ? "SD卡已经插入并可读写。" : "SD卡未插入！",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the hex view with one line per 16 bytes. Each line's address is the sector
        /// times 512 plus its byte index; for example, sector 0x10 and index 32 gives 0x2020.
        /// </summary>
        private void BuildDataViews(uint addr,byte[] dts)
        {
            LbWRBinLines.Items.Clear();
            for(int i=0;i< dts.Length; i += 16)
            {
                UcBinaryLine bl = new();
                bl.UpdateContent((ulong)i+((ulong)addr * 512), i,dts);
                LbWRBinLines.Items.Add(bl);
            }
        }
        private void BWRReadSD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                uint offect = Convert.ToUInt32(TbWRReadOffect.Text.Replace("0x", "").Replace("0X", ""), 16);
                // Reads 4 units from the given hex sector. No link or a null result shows an empty
                // view, which still clears the old lines.
                var dt=TransPort == null ? null : IMXPortCmdLib.ReadSdBlock(TransPort, offect, 4);
                dt??= Array.Empty<byte>();
                BuildDataViews(offect, dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BWRReadEMMC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                uint offect = Convert.ToUInt32(TbWRReadOffect.Text.Replace("0x", "").Replace("0X", ""), 16);
                // Same as the SD read, using the eMMC read command.
                var dt = TransPort == null ? null : IMXPortCmdLib.ReadEmmcBlock(TransPort, offect, 4);
                dt??= Array.Empty<byte>();
                BuildDataViews(offect, dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
