/*
 * Describes one bit field of a register, read from and written to JSON as an offset, a hex mask
 * string, a description and an access string. It also holds a field value in memory that is not
 * serialized. SetValue pulls the field out of a whole register word into TempValue, and GetValue
 * writes TempValue back into a register word without touching its other bits.
 */
using System.Text.Json.Serialization;

namespace IMX6ULLTfBuilder;

/// <summary>
/// 寄存器位
/// </summary>
public class RegBitMask
{
    /// <summary>
    /// 获取字段值
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    public uint GetValue(uint src)
    {
        // Clears the field's bits in src, then ORs in TempValue masked and shifted; e.g. mask 0x3,
        // offset 4, TempValue 1, src 0xFF: 0xFF & ~0x30 = 0xCF, then 0xCF | 0x10 = 0xDF.
        src &= ~(BitMask << BitOffect);
        return src | ((TempValue & BitMask) << BitOffect);
    }

    public void SetValue(uint val)
    {
        // Reverses GetValue by shifting down and then masking, so SetValue(0xDF) with offset 4 and
        // mask 0x3 gives 0xD & 0x3 = 1.
        TempValue = (val >> BitOffect) & (BitMask);
    }

    /// <summary>
    /// 是否选中
    /// </summary>
    [JsonIgnore] public bool IsSelected
    {
        // Selected means every mask bit is set in the field value; setting it false clears the
        // value to 0.
        get => TempValue == BitMask;
        set => TempValue = value ? BitMask : 0;
    }

    /// <summary>
    /// 临时值
    /// </summary>
    [JsonIgnore]
    public uint TempValue { get; set; }

    /// <summary>
    /// 位偏移
    /// </summary>
    [JsonPropertyName("offect")]
    public int BitOffect { get; set; }

    /// <summary>
    /// 是否只读
    /// </summary>
    [JsonIgnore] public bool IsReadOnly => WRStr.ToLower().Trim().Equals("r");

    /// <summary>
    /// 是否只写
    /// </summary>
    [JsonIgnore] public bool IsWriteOnly => WRStr.ToLower().Trim().Equals("w");

    /// <summary>
    /// Unlike IsReadOnly, which needs exactly "r", these only look for the letter, so "rw" or "wr"
    /// counts as both readable and writable.
    /// </summary>
    [JsonIgnore]
    public bool CanRead => WRStr.Contains('r', StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool CanWrite => WRStr.Contains('w', StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 是否预留
    /// </summary>
    [JsonIgnore] public bool Reserved => string.IsNullOrWhiteSpace(WRStr);

    /// <summary>
    /// 位掩码
    /// </summary>
    [JsonIgnore] public uint BitMask
    {
        get
        {
            // A mask string that is empty or whitespace after the prefix is stripped yields 0; any
            // other non-hex text makes Convert.ToUInt32 throw.
            var str = BitMaskStr.Replace("0x", "").Replace("0X", "");
            return string.IsNullOrWhiteSpace(str) ? 0 : Convert.ToUInt32(str, 16);
        }
    }

    /// <summary>
    /// 位掩码字符串
    /// </summary>
    [JsonPropertyName("bitmask")]
    public string BitMaskStr { get; set; } = string.Empty;

    /// <summary>
    /// 描述信息
    /// </summary>
    [JsonPropertyName("desc")]
    public string Describe { get; set; } = string.Empty;

    /// <summary>
    /// 读写状态r读,w写,rw可读可写,空表示保留
    /// </summary>
    [JsonPropertyName("wrstat")]
    public string WRStr { get; set; } = string.Empty;
}
