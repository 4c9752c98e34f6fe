namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// ImgPath and Text start empty rather than null, so a new instance never holds a null path or
    /// text even when only one of them is set.
    /// </summary>
    internal class LcdNewParam
    {
        #region 控制界面显示部分
        /// <summary>
        /// 指定要显示的是图片
        /// </summary>
        public bool IsImage { get; set; }
        /// <summary>
        /// 起始坐标
        /// </summary>
        public int StartX { get; set; }
        /// <summary>
        /// StartY pairs with StartX as the box's starting coordinate.
        /// </summary>
        public int StartY { get; set; }
        /// <summary>
        /// 在这个坐标行显示的方框大小
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        #endregion

        #region 显示的实际数据

        /// <summary>
        /// 当要显示的是图片时的路径
        /// </summary>
        public string ImgPath { get; set; } = string.Empty;
        /// <summary>
        /// 当显示的是文本，要显示的实际文字内容
        /// </summary>
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// 画笔颜色
        /// </summary>
        public int FontColor { get; set; }
        /// <summary>
        /// 画笔大小
        /// </summary>
        public int FontSize { get; set; }
        #endregion
    }
}
