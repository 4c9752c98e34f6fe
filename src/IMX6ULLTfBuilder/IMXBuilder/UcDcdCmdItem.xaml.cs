/*
 * A row control for editing the address and value of one DCD write command as 8-digit hex text.
 * Each text box writes back to the shared Data object when it loses focus, and text that does not
 * parse reverts to the last stored value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// UcDcdCmdItem.xaml 的交互逻辑
    /// </summary>
    public partial class UcDcdCmdItem : UserControl
    {
        /// <summary>
        /// The same object the caller passes in, so edits made here are visible to whoever owns the
        /// command list.
        /// </summary>
        public WriteDataCmdParam Data { get; }
        public UcDcdCmdItem(WriteDataCmdParam data)
        {
            this.Data = data;
            InitializeComponent();
            // Shows both fields zero-padded, so 0x20C4068 appears as 020C4068.
            this.TbAddr.Text = data.Addr.ToString("X08");
            this.TbVal.Text = data.Value.ToString("X08");
        }

        private void TbAddr_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Base-16 parsing accepts an optional 0x prefix and throws on bad digits or values
                // above FFFFFFFF; the catch below then restores the previous Addr.
                this.Data.Addr = Convert.ToUInt32(this.TbAddr.Text, 16);
                this.TbAddr.Text = $"{this.Data.Addr:X08}";
            }
            catch
            {
                this.TbAddr.Text = $"{this.Data.Addr:X08}";
            }
        }

        private void TbVal_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same rule as the address box: a failed parse leaves Value unchanged and rewrites
                // the box with it.
                this.Data.Value = Convert.ToUInt32(this.TbVal.Text, 16);
                this.TbVal.Text = $"{this.Data.Value:X08}";
            }
            catch
            {
                this.TbVal.Text = $"{this.Data.Value:X08}";
            }
        }
    }
}
