/*
 * Runs a modal WPF dialog that collects the settings for one screen item, either a line of text or
 * an image file, and writes them into the single LcdNewParams object that the window exposes. Each
 * confirm handler parses its own text boxes into that object, sets IsImage to mark which group of
 * fields applies, and closes with DialogResult true only after every parse has succeeded. Any
 * error shows a message box and leaves the window open. The colour box also drives a live preview
 * swatch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IMX6ULLTfBuilder;

/// <summary>
/// 添加文字和推送图像窗口的代码隐藏类。
/// 该窗口支持两种功能：在屏幕上添加文字（指定文本、字号、颜色和坐标），
/// 或推送本地图像文件到屏幕（指定路径、尺寸和坐标）。
/// </summary>
public partial class WdLcdAddNew : Window
{
    /// <summary>
    /// 获取窗口关闭时封装的参数对象，包含用户通过UI输入的所有参数值。
    /// </summary>
    internal LcdNewParam LcdNewParams { get; } = new ();
    
    /// <summary>
    /// 构造函数。初始化窗口并加载对应的XAML界面资源。
    /// </summary>
    public WdLcdAddNew()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 取消按钮的点击事件处理。
    /// 设置DialogResult为false并关闭窗口，表示用户放弃添加操作。
    /// 此方法被添加文字和推送图像两个模块共用，因为取消操作的逻辑相同。
    /// </summary>
    private void BCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false gives a false result to whoever opened the window modally.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 确认添加文字按钮的点击事件处理。
    /// 执行前进行输入校验，将UI输入框中的值解析后写入LcdNewParams对象。
    /// 注意：FontColor由十六进制字符串（如"FFFF0000"）解析得到的ARGB颜色值。
    /// </summary>
    private void BAddFont_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throwing here sends control to the catch block, which shows the text and keeps the
            // dialog open.
            if (string.IsNullOrWhiteSpace(TbText.Text))
                throw new Exception("必须填写文字");

            LcdNewParams.Text       = TbText.Text;
            // int.Parse throws on empty or non-numeric input, and fields already assigned stay in
            // LcdNewParams even though the result is not set.
            LcdNewParams.StartX     = int.Parse(TbTextPointX.Text);
            LcdNewParams.StartY     = int.Parse(TbTextPointY.Text);
            LcdNewParams.FontSize   = int.Parse(TbTextSize.Text);
            // 颜色以十六进制字符串输入（如"FF00FF00"），解析为整数
            LcdNewParams.FontColor  = Convert.ToInt32(TbLcdFullColor.Text, 16);
            // The base-16 parse above treats the value as 32-bit two's complement, so "FFFF0000"
            // becomes -65536, and nine or more digits throw OverflowException.
            LcdNewParams.IsImage    = false;
            DialogResult            = true;
            Close();
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists; GetWindow(this) makes
            // this dialog the owner of the box.
            MessageBox.Show(GetWindow(this), ex.InnerException?.Message ?? ex.Message, "提示",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 确认推送图像按钮的点击事件处理。
    /// 执行前校验路径非空，并转换图像尺寸参数的字符串。
    /// </summary>
    private void BAddImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(TbImgPath.Text))
                throw new Exception("必须选择图片");

            LcdNewParams.ImgPath = TbImgPath.Text;
            LcdNewParams.Width   = int.Parse(TbImgW.Text);
            LcdNewParams.Height  = int.Parse(TbImgH.Text);
            LcdNewParams.StartX  = int.Parse(TbImgPointX.Text);
            LcdNewParams.StartY  = int.Parse(TbImgPointY.Text);
            LcdNewParams.IsImage = true;

            DialogResult         = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(GetWindow(this), ex.InnerException?.Message ?? ex.Message, "提示",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// "选择图片"按钮的点击事件处理。
    /// 打开WPF文件选择对话框，过滤常见图像格式（jpg/png/gif/bmp）。
    /// 用户选择后，将完整路径填入文本框并设置ToolTip显示完整路径。
    /// </summary>
    private void BSel_Click(object sender, RoutedEventArgs e)
    {
        var select = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图像文件(*.jpg;*.png;*.gif;*.jpeg;*.bmp)|*.jpg;*.png;*.gif;*.jpeg;*.bmp",
            Title = "选择一个图片文件"
        };
        if (select.ShowDialog() == true)
        {
            // The path is stored as chosen and is not checked here.
            TbImgPath.Text  = select.FileName;
            TbImgPath.ToolTip = TbImgPath.Text;
        }
    }
    
    /// <summary>
    /// 颜色预览框同步函数。
    /// 当用户修改"全屏颜色(ARGB16进制)"文本框的内容时触发，
    /// 将十六进制颜色字符串解析为ARGB分量并实时更新右边颜色预览块的Background属性，
    /// 使用户可以直观确认当前输入的颜色效果。
    /// </summary>
    private void TbLcdFullColor_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            // TextChanged can fire while the XAML is still loading, before the preview control
            // field has been assigned.
            if (TbLcdFullColorShow == null)
                return;
            int color = Convert.ToInt32(TbLcdFullColor.Text, 16);
            // 拆分十六进制颜色值为Alpha、Red、Green、Blue四个分量
            byte alpha = (byte)(color >> 24);
            // Each byte cast keeps only the low 8 bits. For example, "FF00FF00" gives alpha 255, r
            // 0, g 255 and b 0, which is opaque green.
            byte r     = (byte)(color >> 16);
            byte g     = (byte)(color >> 8);
            byte b     = (byte)color;

            TbLcdFullColorShow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, r, g, b));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            //颜色还没输入完整，不提示
        }
        catch (Exception ex)
        {
            // Only failures other than incomplete or invalid colour text reach this box.
            MessageBox.Show(this, ex.InnerException?.Message ?? ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
