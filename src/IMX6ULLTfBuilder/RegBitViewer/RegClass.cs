/*
 * Describes one register loaded from JSON and derives its numeric address and whole value;
 * tempValue is shared by the RegValue getter and setter.
 */
using System.Text.Json.Serialization;

namespace IMX6ULLTfBuilder;

/// <summary>
/// 寄存器
/// </summary>
public class RegClass
{
    [JsonIgnore] private uint tempValue;

    /// <summary>
    /// 寄存器值
    /// </summary>
    [JsonIgnore]
    public uint RegValue
    {
        get
        {
            // Each mask, in list order, folds its field into the running value, starting from the
            // last value that was set.
            foreach (var bm in Bits)
            {
                tempValue = bm.GetValue(tempValue);
            }

            return tempValue;
        }
        set
        {
            tempValue = value;
            foreach (var bm in Bits)
            {
                bm.SetValue(value);
            }
        }
    }


    /// <summary>
    /// 寄存器转换后的地址
    /// </summary>
    [JsonIgnore]
    public uint RegAddr
    {
        get
        {
            // Every "0x" or "0X" is removed and the rest is parsed as hex, so "0x1F" gives 31;
            // blank text gives 0, and text that is not hex throws.
            var str = RegAddrStr.Replace("0x", "").Replace("0X", "");
            return string.IsNullOrWhiteSpace(str) ? 0 : Convert.ToUInt32(str, 16);
        }
    }

    /// <summary>
    /// 寄存器地址
    /// </summary>
    [JsonPropertyName("addr")] public string RegAddrStr { get; set; } = string.Empty;

    /// <summary>
    /// 寄存器命名
    /// </summary>
    [JsonPropertyName("name")] public string RegName { get; set; } = string.Empty;

    /// <summary>
    /// 寄存器描述
    /// </summary>
    [JsonPropertyName("desc")] public string Describe { get; set; } = string.Empty;

    /// <summary>
    /// 位掩码
    /// </summary>
    [JsonPropertyName("bits")] public List<RegBitMask> Bits { get; set; } = new();
}
