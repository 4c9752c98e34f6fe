using WindowsAPI;

namespace IMX6ULLTfBuilder.Sdp;

/// <summary>
/// Report4
/// </summary>
public class SDPResponseData : HIDReport
{
    /// <summary>
    /// 写寄存器完成
    /// </summary>
    public bool IsWriteRegComplete => ResponseStatue == 0x128a8a12;

    /// <summary>
    /// 写DCD完成
    /// </summary>
    public bool IsWriteDCDComplete => ResponseStatue == 0x12828212;

    /// <summary>
    /// 写文件完成
    /// </summary>
    public bool IsWriteFileComplete => ResponseStatue == unchecked((int)0x88888888);

    /// <summary>
    /// 跳过DCD完成
    /// </summary>
    public bool IsSkipDCDComplete => ResponseStatue == unchecked((int)0x900DD009) || ResponseStatue == 0x09D00D90;

    /// <summary>
    /// 可能出错了？
    /// </summary>
    public int ResponseStatue => SourceData[1] << 24 | SourceData[2] << 16 | SourceData[3] << 8 | SourceData[4];

    /// <summary>
    /// 这个是Report4
    /// </summary>
    /// <param name="buff"></param>
    public SDPResponseData(byte[] buff) : base(buff)
    {
        if (buff[0] != 4)
        {
            throw new ArgumentException("不是report4响应");
        }
    }

    public SDPResponseData(int size) : base(4, new byte[size])
    {

    }
}
