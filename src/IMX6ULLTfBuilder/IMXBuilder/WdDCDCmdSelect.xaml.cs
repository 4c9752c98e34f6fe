/*
 * A modal dialog that lists four DCD command kinds and, on confirm, builds a new command of the
 * chosen kind with default arguments in SelectedCmd. The dialog always closes with DialogResult
 * true, so callers must check SelectedCmd for null.
 */
using System.Windows;
using System.Windows.Controls;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// WdDCDCmdSelect.xaml 的交互逻辑
    /// </summary>
    public partial class WdDCDCmdSelect : Window
    {
        /// <summary>
        /// 选项结果
        /// </summary>
        public IDCDCommend SelectedCmd
        {
            get; private set;
        }
        public WdDCDCmdSelect()
        {
            InitializeComponent();
            // Items are replaced with the enum values themselves, so SelectedValue is the chosen
            // DCDCommenType or null when nothing is picked.
            this.CbCmdType.Items.Clear();
            this.CbCmdType.Items.Add(DCDCommenType.WriteData);
            this.CbCmdType.Items.Add(DCDCommenType.CheckData);
            this.CbCmdType.Items.Add(DCDCommenType.NOP);
            this.CbCmdType.Items.Add(DCDCommenType.Unlock);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IDCDCommend cmd;
            // With no selection the cast gives null, the default branch runs and SelectedCmd
            // becomes null even though DialogResult is still set to true.
            switch ((DCDCommenType?)this.CbCmdType.SelectedValue)
            {
                // New commands start with zero or default arguments and 32-bit width; the caller
                // edits them later.
                case DCDCommenType.WriteData:cmd=new DCDWriteDataCommend(0, WriteWidth.bit32);break;
                case DCDCommenType.CheckData:
                    cmd=new DCDCheckDataCmd(DCDCheckDataCmd.CheckDataMask.UnEqual0, WriteWidth.bit32)
                        ;break;
                case DCDCommenType.NOP:cmd=new DCDNopCommend();break;
                case DCDCommenType.Unlock:cmd=new DCDUnLockCommend(0);break;
                default:cmd = null; break;
            }
            this.SelectedCmd=cmd;
            DialogResult = true;
            this.Close();
        }
    }
}
