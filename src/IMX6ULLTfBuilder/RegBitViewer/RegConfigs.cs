/*
 * Holds a versioned list of register definitions and writes it to, or reads it from, a JSON file,
 * using the JSON names set on each property.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IMX6ULLTfBuilder;

public class RegConfigs
{
    [JsonIgnore] public static string DefCfgPath => Environment.CurrentDirectory + "\\RegCfg\\Def.json";

    /// <summary>
    /// 版本
    /// </summary>
    [JsonPropertyName("var")] public string Var { get; set; } = string.Empty;

    /// <summary>
    /// 描述
    /// </summary>
    [JsonPropertyName("desc")] public string Describe { get; set; } = string.Empty;

    /// <summary>
    /// 寄存器数组
    /// </summary>
    [JsonPropertyName("array")] public List<RegClass> RegArray { get; set; } = new List<RegClass>();

    public void SaveTo(string fp)
    {
        var json = JsonSerializer.Serialize(this);
        File.WriteAllText(fp, json);
    }

    public static RegConfigs? ReadFrom(string fp)
    {
        // The RegCfg folder under the current directory is created whatever fp points to; a
        // missing file gives null, while malformed JSON makes the deserializer throw.
        var dir = Environment.CurrentDirectory + "\\RegCfg";
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (!File.Exists(fp))
        {
            return null;
        }

        return JsonSerializer.Deserialize<RegConfigs>(File.ReadAllText(fp));
    }
}
