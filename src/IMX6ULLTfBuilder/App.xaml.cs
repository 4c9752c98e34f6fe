using System.Windows;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
    }
}
