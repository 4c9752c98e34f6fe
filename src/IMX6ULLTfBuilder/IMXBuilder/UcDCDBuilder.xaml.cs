/*
 * Edits a DCD command list through a tree view. Each top-level node wraps one command from
 * CmdArray in a UcDcdCmd header and carries that command in its Tag, and child nodes hold the
 * editable parts of write-data, check-data and unlock commands. ReLoadArray rebuilds the whole
 * tree from CmdArray, while the add, delete and add-item menu handlers change the tree and the
 * shared CmdArray together to keep them in step. Hex text boxes write back into the command on
 * LostFocus and fall back to the stored value when parsing fails. Loading an .imx file replaces
 * CmdArray, rebuilds the tree and saves the commands to the default DCD file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// DCD编辑构建器
    /// </summary>
    public partial class UcDCDBuilder : UserControl
    {
        public UcDCDBuilder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 当前的DCD命令数组
        /// </summary>
        public IMXDCDCmdArray CmdArray { get; set; } = new IMXDCDCmdArray();

        /// <summary>
        /// 当DCD数据改变时触发
        /// </summary>
        public event EventHandler<IMXDCDCmdArray>? DCDChanged;

        public void ReLoadArray()
        {
            // The property has a public setter, so it can be null; in that case the tree is left
            // as it was and no listener is notified.
            if (CmdArray == null)
            {
                return;
            }
            // Listeners are notified before the tree is rebuilt and receive the same array
            // instance the tree will show.
            DCDChanged?.Invoke(this, CmdArray);
            // Clearing first means repeated calls rebuild the tree rather than appending duplicate
            // nodes.
            TvDcdCmds.Items.Clear();
            foreach (var cmd in CmdArray.Commends)
            {
                // The command goes in Tag because MiDelDcdCmd_Click and MiAddEmptyDcdCmdItem_Click
                // recognise top-level nodes and their command kind by the Tag type.
                TreeViewItem ti = new TreeViewItem() { Header = new UcDcdCmd(cmd), Tag = cmd, IsExpanded = true };
                TvDcdCmds.Items.Add(ti);
                if (cmd is DCDWriteDataCommend wcmd)
                {
                    foreach (var param in wcmd.RegValues)
                    {
                        // Each register value row is tagged with its WriteDataCmdParam, so
                        // deletion can remove that exact object from RegValues.
                        TreeViewItem tiparam = new TreeViewItem() { Header = new UcDcdCmdItem(param), Tag = param };
                        ti.Items.Add(tiparam);
                    }
                }
                else if (cmd is DCDCheckDataCmd ccmd)
                {
                    // Check-data commands get three untagged rows for address, mask and count;
                    // because they have no Tag, the delete handler leaves these rows in place.
                    TextBox t1 = new TextBox() { Text = $"{ccmd.Address:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t1.LostFocus += (s, e) =>
                    {
                        try
                        {
                            // Text is parsed as hex and echoed back padded to eight digits, e.g.
                            // "1a2b" is stored as 0x1A2B and shown as 00001A2B; text that is not
                            // hex or exceeds 32 bits throws, and the catch restores the last
                            // stored address.
                            ccmd.Address = Convert.ToUInt32(t1.Text, 16);
                            t1.Text = $"{ccmd.Address:X08}";
                        }
                        catch { t1.Text = $"{ccmd.Address:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t1, ToolTip = "要检查的地址" });

                    TextBox t2 = new TextBox() { Text = $"{ccmd.Mask:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t2.LostFocus += (s, e) =>
                    {
                        try
                        {
                            ccmd.Mask = Convert.ToUInt32(t2.Text, 16);
                            t2.Text = $"{ccmd.Mask:X08}";
                        }
                        catch { t2.Text = $"{ccmd.Mask:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t2, ToolTip = "检查时用到的掩码" });

                    TextBox t3 = new TextBox() { Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t3.LostFocus += (s, e) =>
                    {
                        try
                        {
                            // Blank or whitespace text stores null, the unlimited count described
                            // by the tooltip; any other text must parse as 32-bit hex.
                            ccmd.Count = string.IsNullOrWhiteSpace(t3.Text) ? null : Convert.ToUInt32(t3.Text, 16);
                            t3.Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}";
                        }
                        catch { t3.Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t3, ToolTip = "可选轮询计数。如果未指定计数，则此命令将无限期轮询，直到满足退出条件。" });
                }
                else if (cmd is DCDUnLockCommend lcmd)
                {
                    // Each unlock value becomes one row, tagged with that value's current position
                    // in Values.
                    for (int i = 0; i < lcmd.Values.Count; i++)
                    {
                        // Per-row copy, so each closure gets its own index instead of sharing the
                        // loop variable.
                        int index = i;
                        TextBox t1 = new TextBox() { Text = $"{lcmd.Values[i]:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                        TreeViewItem tiv = new TreeViewItem() { Header = t1, Tag = i };
                        t1.LostFocus += (s, e) =>
                        {
                            try
                            {
                                //删除前面的值后序号会变，取项中当前的序号
                                index = (int)tiv.Tag;
                                lcmd.Values[index] = Convert.ToUInt32(t1.Text, 16);
                                t1.Text = $"{lcmd.Values[index]:X08}";
                            }
                            catch { t1.Text = $"{lcmd.Values.ElementAtOrDefault(index):X08}"; }
                        };
                        ti.Items.Add(tiv);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a new command in a dialog, then appends it both to the tree and to
        /// CmdArray.Commends so their order matches. Only check-data commands get child rows here;
        /// other commands start with just their header node.
        /// </summary>
        private void MiAddDcdCmd_Click(object sender, RoutedEventArgs e)
        {
            WdDCDCmdSelect w = new WdDCDCmdSelect();
            if (w.ShowDialog() == true && w.SelectedCmd != null)
            {
                TreeViewItem ti = new TreeViewItem() { Header = new UcDcdCmd(w.SelectedCmd), Tag = w.SelectedCmd };
                TvDcdCmds.Items.Add(ti);
                CmdArray.Commends.Add(w.SelectedCmd);
                var cmd = w.SelectedCmd;
                if (cmd is DCDCheckDataCmd ccmd)
                {
                    // These are the same address, mask and count editors that ReLoadArray builds
                    // for a loaded check-data command.
                    TextBox t1 = new TextBox() { Text = $"{ccmd.Address:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t1.LostFocus += (s, e) =>
                    {
                        try
                        {
                            ccmd.Address = Convert.ToUInt32(t1.Text, 16);
                            t1.Text = $"{ccmd.Address:X08}";
                        }
                        catch { t1.Text = $"{ccmd.Address:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t1, ToolTip = "要检查的地址" });

                    TextBox t2 = new TextBox() { Text = $"{ccmd.Mask:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t2.LostFocus += (s, e) =>
                    {
                        try
                        {
                            ccmd.Mask = Convert.ToUInt32(t2.Text, 16);
                            t2.Text = $"{ccmd.Mask:X08}";
                        }
                        catch { t2.Text = $"{ccmd.Mask:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t2, ToolTip = "检查时用到的掩码" });

                    TextBox t3 = new TextBox() { Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                    t3.LostFocus += (s, e) =>
                    {
                        try
                        {
                            ccmd.Count = string.IsNullOrWhiteSpace(t3.Text) ? null : Convert.ToUInt32(t3.Text, 16);
                            t3.Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}";
                        }
                        catch { t3.Text = ccmd.Count == null ? "" : $"{ccmd.Count:X08}"; }
                    };
                    ti.Items.Add(new TreeViewItem() { Header = t3, ToolTip = "可选轮询计数。如果未指定计数，则此命令将无限期轮询，直到满足退出条件。" });
                }
            }
        }

        /// <summary>
        /// Removes the selected node from the tree and the matching object from the model. A
        /// top-level command is matched by its Tag; a child row is handled through its parent
        /// node's command, and rows whose parent header is not a UcDcdCmd are ignored.
        /// </summary>
        private void MiDelDcdCmd_Click(object sender, RoutedEventArgs e)
        {
            if (TvDcdCmds.SelectedItem is not TreeViewItem ti)
            {
                return;
            }
            if (ti.Tag is IDCDCommend cmd)
            {
                TvDcdCmds.Items.Remove(ti);
                CmdArray.Commends.Remove(cmd);
            }
            else if (ti.Parent is TreeViewItem pti && pti.Header is UcDcdCmd ucdcmd)
            {
                if (ti.Tag is WriteDataCmdParam param)
                {
                    if (pti.Tag is DCDWriteDataCommend wcmd)
                    {
                        wcmd.RegValues.Remove(param);
                        pti.Items.Remove(ti);
                        // The parent header re-reads the command so its hex text reflects the
                        // removed value.
                        ucdcmd.UpdateCmdHex();
                    }
                }
                else if (pti.Tag is DCDUnLockCommend lcmd)
                {
                    if (ti.Tag is int index)
                    {
                        lcmd.Values.RemoveAt(index);
                        pti.Items.Remove(ti);
                        // Tags are renumbered to match list positions, because the LostFocus
                        // handlers read them. For example, with values [A, B, C], removing index 0
                        // leaves [B, C] and the remaining rows' Tags become 0 and 1.
                        for (int i = 0; i < pti.Items.Count; i++)
                        {
                            if (pti.Items[i] is TreeViewItem tti)
                            {
                                tti.Tag = i;
                            }
                        }
                        ucdcmd.UpdateCmdHex();
                    }
                }
            }
        }

        /// <summary>
        /// Appends an empty item to the selected command, or to the parent command when a child row
        /// is selected.
        /// </summary>
        private void MiAddEmptyDcdCmdItem_Click(object sender, RoutedEventArgs e)
        {
            if (TvDcdCmds.SelectedItem is not TreeViewItem ti)
            {
                return;
            }
            if (ti.Header is not UcDcdCmd cucmd)
            {
                // A selected child row is replaced by its parent node, so the new item goes to the
                // command that owns it.
                ti = ti.Parent as TreeViewItem;
                cucmd = ti?.Header as UcDcdCmd;
            }
            if (ti?.Tag is DCDWriteDataCommend cmd)
            {
                // The new register entry is built from eight zero bytes and 0, and it is shown
                // through UcDcdCmdItem for editing.
                var param = new WriteDataCmdParam(new byte[8], 0);
                cmd.RegValues.Add(param);
                ti.Items.Add(new TreeViewItem() { Header = new UcDcdCmdItem(param), Tag = param });
                cucmd.UpdateCmdHex();
            }
            else if (ti!=null && ti.Tag is DCDUnLockCommend lcmd)
            {
                // The new value's index is the old count (e.g. 2 when two values exist), matching
                // the Tag scheme used by ReLoadArray.
                var index = lcmd.Values.Count;
                lcmd.Values.Add(0x00000000);
                TextBox t1 = new TextBox() { Text = $"{lcmd.Values[index]:X08}", Width = 98, Margin = new Thickness(0, 2, 32, 2) };
                TreeViewItem tiv = new TreeViewItem() { Header = t1,Tag= index };
                t1.LostFocus += (s, e) =>
                {
                    try
                    {
                        //删除前面的值后序号会变，取项中当前的序号
                        index = (int)tiv.Tag;
                        lcmd.Values[index] = Convert.ToUInt32(t1.Text, 16);
                        t1.Text = $"{lcmd.Values[index]:X08}";
                    }
                    catch { t1.Text = $"{lcmd.Values.ElementAtOrDefault(index):X08}"; }
                };
                ti.Items.Add(tiv);
                cucmd.UpdateCmdHex();
            }
        }

        /// <summary>
        /// 根据IMX文件来读取数据
        /// </summary>
        /// <param name="fp"></param>
        private void LoadImx(string fp)
        {
            // Failures reading or parsing the file propagate to MiReadFromImx_Click, which shows
            // their message.
            var builder = new IMXIVTBuilder(fp);
            CmdArray = builder.DCDCmds;
            DCDChanged?.Invoke(this, CmdArray);
            this.ReLoadArray();
            // File.Create overwrites any existing default DCD file. The save runs after the tree
            // is rebuilt, so a write failure still leaves the new commands on screen.
            using var fs = System.IO.File.Create(IMXDCDCmdArray.DefDCDFile);
            CmdArray.WriteTo(fs);
        }

        private void MiReadFromImx_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "*.imx|*.imx";
                openFileDialog.Title = "选择一个imx文件";
                if (openFileDialog.ShowDialog() == true)
                {
                    LoadImx(openFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors from the dialog, from loading or from saving are shown to the user
                // instead of escaping the click handler.
                MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void TvDcdCmds_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete reuses the menu handler, and marking the event handled stops the key from
            // routing any further.
            if(e.Key == Key.Delete)
            {
                this.MiDelDcdCmd_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
