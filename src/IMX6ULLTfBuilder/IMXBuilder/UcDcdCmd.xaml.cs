/*
 * Shows one DCD command as a header row. For write-data and check-data commands, two combo boxes
 * edit the mask and width bits of the parameter; for an unlock command, a text box edits the whole
 * parameter byte; TbCmd shows the command's header as hex. Every edit writes straight into the
 * wrapped command and then calls UpdateCmdHex, which UcDCDBuilder also calls after adding or
 * removing child values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// UcDcdCmd.xaml 的交互逻辑
    /// </summary>
    public partial class UcDcdCmd : UserControl
    {
        public IDCDCommend Cmd { get; }

        /// <summary>
        /// 用于包装DCD命令的控件
        /// </summary>
        /// <param name="cmd"></param>
        public UcDcdCmd(IDCDCommend cmd)
        {
            // Cmd is set before InitializeComponent and before the combo boxes are filled, so a
            // selection handler that fires during setup already finds the command.
            Cmd = cmd;
            InitializeComponent();
            if(Cmd is DCDWriteDataCommend wcmd)
            {
                CbPmMask.Items.Clear();
                CbPmMask.Items.Add(DCDWriteDataCommend.WriteDataMask.Write1);
                CbPmMask.Items.Add(DCDWriteDataCommend.WriteDataMask.Write2);
                CbPmMask.Items.Add(DCDWriteDataCommend.WriteDataMask.Clear);
                CbPmMask.Items.Add(DCDWriteDataCommend.WriteDataMask.Set);
                // Bits 3 and 4 of the parameter (mask 0x18) choose the mask option; e.g. a
                // parameter of 0x1C selects the value 0x18.
                CbPmMask.SelectedValue = (DCDWriteDataCommend.WriteDataMask)(wcmd.CommendParam & 0x18);

                CbPmWidth.Items.Clear();
                CbPmWidth.Items.Add(WriteWidth.bit8);
                CbPmWidth.Items.Add(WriteWidth.bit16);
                CbPmWidth.Items.Add(WriteWidth.bit32);
                // The width option is read from the low bits covered by WriteWidth.mask.
                CbPmWidth.SelectedValue = (WriteWidth)wcmd.CommendParam & WriteWidth.mask;
            }
            else if (Cmd is DCDCheckDataCmd ccmd)
            {
                CbPmMask.Items.Clear();
                CbPmMask.Items.Add(DCDCheckDataCmd.CheckDataMask.Equal0);
                CbPmMask.Items.Add(DCDCheckDataCmd.CheckDataMask.Equal);
                CbPmMask.Items.Add(DCDCheckDataCmd.CheckDataMask.UnEqual);
                CbPmMask.Items.Add(DCDCheckDataCmd.CheckDataMask.UnEqual0);
                CbPmMask.SelectedValue = (DCDCheckDataCmd.CheckDataMask)(ccmd.CommendParam & 0x18);

                CbPmWidth.Items.Clear();
                CbPmWidth.Items.Add(WriteWidth.bit8);
                CbPmWidth.Items.Add(WriteWidth.bit16);
                CbPmWidth.Items.Add(WriteWidth.bit32);
                CbPmWidth.SelectedValue = (WriteWidth)ccmd.CommendParam & WriteWidth.mask;
            }
            else if(Cmd is DCDNopCommend)
            {
                // Nop commands have no editable parameter, so both combo boxes are hidden.
                CbPmMask.Visibility= Visibility.Collapsed;
                CbPmWidth.Visibility = Visibility.Collapsed;
            }
            else if(Cmd is DCDUnLockCommend lcmd)
            {
                CbPmMask.Visibility = Visibility.Collapsed;
                CbPmWidth.Visibility = Visibility.Collapsed;
                TbEng.Visibility = Visibility.Visible;
                // Unlock commands show their whole parameter byte as two hex digits in place of
                // the combo boxes.
                TbEng.Text = $"{lcmd.CommendParam:X02}";
            }
            UpdateCmdHex();
        }

        /// <summary>
        /// 更新动态16进制数据
        /// </summary>
        public void UpdateCmdHex()
        {
            // Writes the type byte, the two-byte Length and the parameter byte as eight hex
            // digits; e.g. type 0x12, length 0x10 and parameter 0x1C give 1200101C.
            TbCmd.Text = $"{(byte)Cmd.CommendType:X02}{Cmd.Length:X04}{Cmd.CommendParam:X02}";
        }

        private void CbPmMask_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Cmd is DCDWriteDataCommend wcmd)
            {
                // The unboxing cast only succeeds when the enum's underlying type is byte. 0xE7
                // clears bits 3 and 4 before the new mask is ORed in, e.g. 0x1C becomes 0x04, then
                // 0x0C for a selected value of 0x08.
                byte param = (byte)CbPmMask.SelectedValue;
                wcmd.CommendParam &= 0xE7;
                wcmd.CommendParam |= param;
            }
            else if (Cmd is DCDCheckDataCmd ccmd)
            {
                byte param = (byte)CbPmMask.SelectedValue;
                ccmd.CommendParam &= 0xE7;
                ccmd.CommendParam |= param;
            }
            this.UpdateCmdHex();
        }

        private void CbPmWidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Cmd is DCDWriteDataCommend wcmd)
            {
                byte param = (byte)CbPmWidth.SelectedValue;
                // 0xF8 clears bits 0 to 2 so that only the width field changes, e.g. 0x1F becomes
                // 0x18 before the new width is ORed in.
                wcmd.CommendParam &= 0xF8;
                wcmd.CommendParam |= param;
            }
            else if (Cmd is DCDCheckDataCmd ccmd)
            {
                byte param = (byte)CbPmWidth.SelectedValue;
                ccmd.CommendParam &= 0xF8;
                ccmd.CommendParam |= param;
            }
            this.UpdateCmdHex();
        }

        private void TbEng_LostFocus(object sender, RoutedEventArgs e)
        {
            if(Cmd is DCDUnLockCommend cmd)
            {
                try
                {
                    // An optional 0x prefix is accepted. Text that is not hex or exceeds 0xFF
                    // throws, and the catch restores the stored byte.
                    byte v = Convert.ToByte(TbEng.Text.Replace("0X","").Replace("0x",""), 16);
                    cmd.CommendParam = v;
                }
                catch { TbEng.Text = $"{cmd.CommendParam:X02}"; }
                // This runs on both success and failure, so the header hex always matches the
                // stored parameter.
                this.UpdateCmdHex();
            }
        }
    }
}
