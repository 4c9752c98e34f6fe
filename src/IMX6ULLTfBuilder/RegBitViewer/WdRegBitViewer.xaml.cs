/*
 * Window for browsing and editing a JSON register configuration and for picking a register from
 * it. On load it reads the default config and builds a two-level tree of registers with their bit
 * fields as children, with each node's Tag pointing at its model object. Selecting a register
 * fills the address, value and description boxes and a list of UcBitMask editors, and their
 * ValueChanged events rebuild that list. The add and delete menu items change the model list and
 * the tree together. Choosing a register sets Addr and Value, sets DialogResult true and closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IMX6ULLTfBuilder;

public partial class WdRegBitViewer : Window
{
    /// <summary>
    /// Result for the caller once DialogResult is true, set from the register last shown by
    /// UpdateSel.
    /// </summary>
    public uint Addr { get; set; }
    public uint Value { get; set; }


    /// <summary>
    /// Starts as a default instance so handlers never see null, and it is replaced only when
    /// ReadFrom returns non-null.
    /// </summary>
    private RegConfigs regConfigs = new RegConfigs();

    public WdRegBitViewer()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TbCfgPath.Text = RegConfigs.DefCfgPath;
        regConfigs = RegConfigs.ReadFrom(RegConfigs.DefCfgPath) ?? regConfigs;
        LoadCfgView();
    }

    /// <summary>
    /// 显示当前配置的版本、描述和寄存器树
    /// </summary>
    private void LoadCfgView()
    {
        TbCfgVer.Text = regConfigs.Var;
        TbCfgDesc.Text = regConfigs.Describe;
        // Clears the whole tree and rebuilds it from the model, so any tree nodes created earlier
        // are discarded.
        TvRegs.Items.Clear();
        foreach (var reg in regConfigs.RegArray)
        {
            var ti = new TreeViewItem
            {
                Header = reg.RegAddrStr + "(" + reg.RegName + ")",
                ToolTip = reg.Describe,
                Tag = reg
            };

            foreach (var bm in reg.Bits)
            {
                var tib = new TreeViewItem
                {
                    Header = $"bit{bm.BitOffect}({bm.WRStr})({bm.BitMaskStr})",
                    ToolTip = bm.Describe,
                    Tag = bm
                };
                ti.Items.Add(tib);
            }

            TvRegs.Items.Add(ti);
        }
    }

    private void BOpenCfg_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog()
        {
            Filter = "*.json|*.json",
            Title = "选择一个json文件"
        };
        var r = ofd.ShowDialog();
        if (r == true)
        {
            TbCfgPath.Text = ofd.FileName;
            // If ReadFrom returns null, the previous configuration is kept, but the path box now
            // shows the chosen file, so a later save writes there.
            regConfigs = RegConfigs.ReadFrom(ofd.FileName) ?? regConfigs;
            LoadCfgView();
        }
    }

    private void BSaveCfg_Click(object sender, RoutedEventArgs e)
    {
        // While the path box still shows the default path, saving first asks for a location;
        // cancelling returns without writing anything.
        if (TbCfgPath.Text == RegConfigs.DefCfgPath)
        {
            var sfd = new SaveFileDialog()
            {
                Filter = "*.json|*.json",
                Title = "选择一个保存位置"
            };
            var r = sfd.ShowDialog();
            if (r == true)
            {
                TbCfgPath.Text = sfd.FileName;
            }
            else
                return;
        }

        // Version and description are copied from their text boxes into the model only here, at
        // save time.
        regConfigs.Var = TbCfgVer.Text;
        regConfigs.Describe = TbCfgDesc.Text;
        regConfigs.SaveTo(TbCfgPath.Text);
    }

    private void BSelReg_Click(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                UpdateSel(reg);
            }
        }

        // DialogResult becomes true even when no register node is selected; Addr and Value then
        // keep whatever the last UpdateSel set, or 0.
        DialogResult = true;
        this.Close();
    }

    private void UpdateSel(RegClass reg)
    {
        Addr = reg.RegAddr;
        TbRegAddr.Text = $"{Addr:X08}";
        Value = reg.RegValue;
        TbRegValue.Text = $"{Value:X08}";
        TbRegDesc.Text = reg.Describe;

        // Clears all bit editors and recreates them on every call, so they pick up the register's
        // current mask and value data.
        CbBits.Items.Clear();
        foreach (var bm in reg.Bits)
        {
            var uc = new UcBitMask(reg, bm);
            uc.ValueChanged += Bm_ValueChanged;
            CbBits.Items.Add(uc);
        }
    }

    private void Bm_ValueChanged(object? sender, RegClass e)
    {
        // A committed bit edit re-runs UpdateSel for the owning register, which replaces the
        // editor that raised the event.
        UpdateSel(e);
    }


    private void TvRegs_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                UpdateSel(reg);
            }
        }
    }

    private void TbRegAddr_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                try
                {
                    var addr = Convert.ToUInt32(TbRegAddr.Text, 16);
                    // The address is stored as an eight-digit uppercase hex string; on a parse
                    // error the box is refilled from reg.RegAddr.
                    reg.RegAddrStr = $"{addr:X08}";
                    TbRegAddr.Text = reg.RegAddrStr;
                }
                catch
                {
                    TbRegAddr.Text = $"{reg.RegAddr:X08}";
                }
            }
        }
    }

    private void TbRegValue_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                try
                {
                    var val = Convert.ToUInt32(TbRegValue.Text, 16);
                    reg.RegValue = val;
                    // After a new value is stored, the bit editors are rebuilt from the register.
                    UpdateSel(reg);
                }
                catch
                {
                    TbRegValue.Text = $"{reg.RegValue:X08}";
                }
            }
        }
    }

    private void TbRegDesc_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                reg.Describe = TbRegDesc.Text;
            }
        }
    }

    private void MiAddReg_Click(object sender, RoutedEventArgs e)
    {
        var reg = new RegClass();
        var ti = new TreeViewItem
        {
            Header = reg.RegAddrStr + "(" + reg.RegName + ")",
            ToolTip = reg.Describe,
            Tag = reg
        };
        // The new register, built with RegClass defaults, is added to both the model list and the
        // tree so the two stay in step.
        regConfigs.RegArray.Add(reg);
        TvRegs.Items.Add(ti);
    }

    private void MiAddRegBit_Click(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                var bm = new RegBitMask();
                var tib = new TreeViewItem
                {
                    Header = $"bit{bm.BitOffect}({bm.WRStr})({bm.BitMaskStr})",
                    ToolTip = bm.Describe,
                    Tag = bm
                };
                tvi.Items.Add(tib);

                // The bit is added to the register's Bits as well as under its tree node, so a
                // later save includes it.
                reg.Bits.Add(bm);
            }
        }
    }

    private void MiDelReg_Click(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegClass reg)
            {
                // The register's bit nodes are children of tvi, so they leave the tree together
                // with it.
                regConfigs.RegArray.Remove(reg);
                TvRegs.Items.Remove(tvi);
            }
        }
    }

    private void MiDelRegBit_Click(object sender, RoutedEventArgs e)
    {
        if (TvRegs.SelectedItem is TreeViewItem tvi)
        {
            if (tvi.Tag is RegBitMask bm)
            {
                // The selected node must be a bit whose parent item is a register node; the bit is
                // then removed from that register's Bits and from the tree.
                if (tvi.Parent is TreeViewItem p)
                {
                    if (p.Tag is RegClass reg)
                    {
                        reg.Bits.Remove(bm);
                        p.Items.Remove(tvi);
                    }
                }
            }
        }
    }
}
