/*
 * Edits one RegBitMask of a register inside the bit list. The constructor copies the mask's fields
 * into the text boxes. Each LostFocus handler parses its box, writes the model, rewrites the box
 * in a normalized form and raises ValueChanged with the owning register; if parsing throws, it
 * puts the old text back.
 */
using System.Windows;
using System.Windows.Controls;

namespace IMX6ULLTfBuilder;

public partial class UcBitMask : UserControl
{
    public RegClass Reg { get; }

    public RegBitMask Mask { get; }

    public event EventHandler<RegClass>? ValueChanged;

    public UcBitMask(RegClass reg, RegBitMask bm)
    {
        Reg = reg;
        Mask = bm;
        InitializeComponent();
        TbBitOffect.Text = $"{Mask.BitOffect}";
        TbBitValue.Text = $"0x{Mask.TempValue:X08}";
        TbBitMask.Text = Mask.BitMaskStr;
        TbBitDesc.Text = Mask.Describe;
        TbBitDesc.ToolTip = Mask.Describe;
        CbCanRead.IsChecked = Mask.CanRead;
        CbCanWrite.IsChecked = Mask.CanWrite;
    }

    private void CbCanRead_Checked(object sender, RoutedEventArgs e)
    {
        var r = CbCanRead.IsChecked == true ? "r" : "";
        var w = CbCanWrite.IsChecked == true ? "w" : "";
        // Rebuilds the access string from both check boxes with the write letter first, so both
        // ticked gives "wr" and neither gives an empty string, which Reserved treats as reserved.
        Mask.WRStr = w + r;
    }

    private void TbBitOffect_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reads hex when the text has a 0x prefix and decimal otherwise, so "0x10" and "16"
            // both set offset 16.
            var off = Convert.ToUInt32(TbBitOffect.Text, TbBitOffect.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10);
            Mask.BitOffect = (int)off;
            TbBitOffect.Text = $"{Mask.BitOffect}";
            ValueChanged?.Invoke(this, Reg);
        }
        catch
        {
            TbBitOffect.Text = $"{Mask.BitOffect}";
        }
    }

    private void TbBitValue_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // The value is always read as hex, with or without a prefix, and stored unmasked;
            // masking happens only in GetValue.
            var val = Convert.ToUInt32(TbBitValue.Text.Replace("0x", "").Replace("0X", ""), 16);
            Mask.TempValue = val;
            TbBitValue.Text = $"0x{val:X08}";
            ValueChanged?.Invoke(this, Reg);
        }
        catch
        {
            TbBitValue.Text = $"0x{Mask.TempValue:X08}";
        }
    }

    private void TbBitMask_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            var msk = Convert.ToUInt32(TbBitMask.Text.Replace("0x", "").Replace("0X", ""), 16);
            Mask.BitMaskStr = $"0x{msk:X08}";
            TbBitMask.Text = Mask.BitMaskStr;
            ValueChanged?.Invoke(this, Reg);
        }
        catch
        {
            TbBitMask.Text = Mask.BitMaskStr;
        }
    }

    private void TbBitDesc_LostFocus(object sender, RoutedEventArgs e)
    {
        // Description edits do not raise ValueChanged, so the register view is not rebuilt.
        Mask.Describe = TbBitDesc.Text;
        TbBitDesc.ToolTip = Mask.Describe;
    }
}
