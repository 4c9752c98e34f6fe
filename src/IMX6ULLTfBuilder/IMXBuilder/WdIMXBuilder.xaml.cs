/*
 * A window for reading and rebuilding i.MX boot images. It shows the IVT, boot data and DCD header
 * fields of a loaded .imx file as hex text and lets the DBuilder control edit the DCD command
 * list. It writes a new image from a chosen .bin file and the edited DCD commands. The DCD array
 * is persisted to a default file when an image is loaded and restored from that file when the
 * window opens, so edits carry across sessions.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// WdIMXBuilder.xaml 的交互逻辑
    /// </summary>
    public partial class WdIMXBuilder : Window
    {
        public WdIMXBuilder()
        {
            InitializeComponent();
            // Keeps the DCD tag, size and version boxes in step with edits made in the builder
            // control.
            this.DBuilder.DCDChanged+=DBuilder_DCDChanged;
        }

        private void DBuilder_DCDChanged(object? sender, IMXDCDCmdArray cmd)
        {
            this.TbDcdTag.Text = cmd.Tag.ToString("X02");
            // Length is shown as four hex digits, so a 0x1E8-byte DCD appears as 01E8.
            this.TbDcdSize.Text = cmd.Length.ToString("X04");
            this.TbDcdVer.Text = cmd.Version.ToString("X02");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Creates the default DCD folder on first run, then restores any command array saved
            // there by a previous LoadImx.
            if (!Directory.Exists(IMXDCDCmdArray.DefDCDDir))
            {
                Directory.CreateDirectory(IMXDCDCmdArray.DefDCDDir);
            }
            if (File.Exists(IMXDCDCmdArray.DefDCDFile))
            {
                // The using declaration keeps the stream open until the method ends, after the
                // array has been read from it.
                using var stm=File.OpenRead(IMXDCDCmdArray.DefDCDFile);
                this.DBuilder.CmdArray=new IMXDCDCmdArray(stm);
            }
            this.DBuilder.ReLoadArray();
        }
        private void LoadImx(string fp)
        {
            var impbld = new IMXIVTBuilder(fp);
            this.TbIvtTag.Text = impbld.IVTStruct.Tag.ToString("X02");
            this.TbIvtSize.Text = impbld.IVTStruct.Length.ToString("X04");
            this.TbIvtVer.Text = impbld.IVTStruct.Version.ToString("X02");

            this.TbIvtEnt.Text = impbld.IVTStruct.EntryEnterAddr.ToString("X08");
            // The build address starts as the image's entry address; the user may edit it before
            // saving.
            this.TbBuildAddr.Text = this.TbIvtEnt.Text;
            this.TbIvtDcd.Text = impbld.IVTStruct.DCDAddr.ToString("X08");
            this.TbIvtBoot.Text = impbld.IVTStruct.BootDataAddr.ToString("X08");
            this.TbIvtSelf.Text = impbld.IVTStruct.SelfAddr.ToString("X08");
            this.TbIvtCsf.Text = impbld.IVTStruct.CSFAddr.ToString("X08");
            this.TbBootSt.Text = impbld.BootDataStruct.StartAddr.ToString("X08");
            this.TbBootLen.Text = impbld.BootDataStruct.EntryLength.ToString("X08");
            this.TbBootPlug.Text = impbld.BootDataStruct.PluginAddr.ToString("X08");
            this.TbDcdTag.Text = impbld.DCDCmds.Tag.ToString("X02");
            this.TbDcdSize.Text = impbld.DCDCmds.Length.ToString("X04");
            this.TbDcdVer.Text = impbld.DCDCmds.Version.ToString("X02");
            this.DBuilder.CmdArray = impbld.DCDCmds;
            this.DBuilder.ReLoadArray();
            // The tooltip shows how far the entry point lies past the IVT; with entry 87800000 and
            // self 877FF400 it reads 0x00000C00.
            this.TbBinFile.ToolTip = $"起始位置:0x{impbld.IVTStruct.EntryEnterAddr - impbld.IVTStruct.SelfAddr:X08}";
            this.TbBinFile.Text = fp;
            //保存到默认位置
            using var stm = File.Create(IMXDCDCmdArray.DefDCDFile);
            // Saves the loaded DCD commands so the next Window_Loaded restores them.
            this.DBuilder.CmdArray.WriteTo(stm);
        }

        private void BuildImxTo(string outfile)
        {
            // Flash type index 0 selects 0x2000/0x1000, index 1 selects 0x400/0x100, and any other
            // index selects 0x1000/0x400 for the two values passed to WriteTo.
            uint soc_romcfg = (uint)(this.CbFlashType.SelectedIndex == 0 ? 0x2000 : (this.CbFlashType.SelectedIndex == 1 ? 0x400 : 0x1000));
            uint soc_flashpg = (uint)(this.CbFlashType.SelectedIndex == 0 ? 0x1000 : (this.CbFlashType.SelectedIndex == 1 ? 0x100 : 0x400));

            // Bad hex text throws here before anything is written; BSave_Click shows the
            // exception's message.
            uint stadd = Convert.ToUInt32(this.TbBuildAddr.Text, 16);
            uint appentry = Convert.ToUInt32(this.TbIvtEnt.Text, 16);

            uint downFilePos = Convert.ToUInt32(this.TbDownFileOffect.Text, 16);
            // Uses the bin path in TbBinFile, the edited DCD array and the addresses above; the
            // returned structures are used only to refresh the displayed fields.
            var impstruct = IMXIVTBuilder.WriteTo(soc_romcfg, soc_flashpg, outfile, this.TbBinFile.Text, downFilePos, stadd, appentry, this.DBuilder.CmdArray);

            this.TbBootSt.Text = impstruct.BootDataStruct.StartAddr.ToString("X08");
            this.TbBootLen.Text = impstruct.BootDataStruct.EntryLength.ToString("X08");
            this.TbIvtSize.Text = impstruct.IVTStruct.Length.ToString("X04");
            this.TbIvtDcd.Text = impstruct.IVTStruct.DCDAddr.ToString("X08");
            this.TbIvtBoot.Text = impstruct.IVTStruct.BootDataAddr.ToString("X08");
            this.TbIvtSelf.Text = impstruct.IVTStruct.SelfAddr.ToString("X08");
            // The DCD size is read from the array after the build, because the build may change
            // its length.
            this.TbDcdSize.Text = this.DBuilder.CmdArray.Length.ToString("X04");
        }


        private void BOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = "*.imx|*.imx";
                ofd.Title = "选择一个imx文件";
                if (ofd.ShowDialog() == true)
                {
                    LoadImx(ofd.FileName);
                }
            }
            catch (Exception ex)
            {
                // Parse or I/O errors from LoadImx are shown as a message and leave the earlier
                // display partly updated.
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private  async void BSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The extension check is case-sensitive, so a file ending in .BIN is rejected.
                if (!File.Exists(this.TbBinFile.Text) || !this.TbBinFile.Text.EndsWith(".bin"))
                {
                    throw new Exception("先选择一个.bin文件");
                }
                if(string.IsNullOrWhiteSpace(this.TbBuildAddr.Text))
                {
                    throw new Exception("必须填写编译bin文件代码的地址，默认是87800000");
                }

                var ofd = new Microsoft.Win32.SaveFileDialog();
                ofd.Filter = "*.imx|*.imx";
                ofd.Title = "选择一个保存位置";
                if (ofd.ShowDialog() == true)
                {
                    // InvokeAsync queues the build on this window's own dispatcher, so it still
                    // runs on the UI thread; any exception surfaces at the await and reaches the
                    // catch below.
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        BuildImxTo(ofd.FileName);
                    });
                    MessageBox.Show($"{ofd.FileName}文件输出完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BSelBin_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Filter = "*.bin|*.bin";
            ofd.Title = "选择一个bin文件";
            if (ofd.ShowDialog() == true)
            {
                // No try/catch is used here, because only the path text and tooltip change.
                this.TbBinFile.Text = ofd.FileName;
                this.TbBinFile.ToolTip = ofd.FileName;
            }
        }
    }
}
