
/*
 * Checks that RegConfigs survives a save and load round trip, and that a RegClass value is split
 * into its masked bit fields and rebuilt from them.
 */
namespace IMX6ULLTfBuilder.Tests;

public class RegConfigTests
{
    private static RegClass MakeReg() => new()
    {
        RegAddrStr = "0x020C4068",
        RegName = "CCGR0",
        Describe = "时钟门控",
        Bits =
        {
            new RegBitMask { BitOffect = 0, BitMaskStr = "0xF", WRStr = "rw", Describe = "低位" },
            new RegBitMask { BitOffect = 4, BitMaskStr = "0x3", WRStr = "r" }
        }
    };

    [Fact]
    public void SavedConfigReadsBackWithItsRegistersAndBits()
    {
        string fp = Path.GetTempFileName();
        new RegConfigs { Var = "1.0", Describe = "imx6ull", RegArray = { MakeReg() } }.SaveTo(fp);
        var back = RegConfigs.ReadFrom(fp)!;
        File.Delete(fp);
        Assert.Equal(("1.0", "imx6ull"), (back.Var, back.Describe));
        var reg = Assert.Single(back.RegArray);
        // The hex address string comes back parsed as a number, and the second field's unset
        // Describe reads back as an empty string.
        Assert.Equal((0x020C4068u, "CCGR0", "时钟门控"), (reg.RegAddr, reg.RegName, reg.Describe));
        Assert.Equal(new[] { (0, 0xFu, "rw", "低位"), (4, 0x3u, "r", "") }, reg.Bits.Select(b => (b.BitOffect, b.BitMask, b.WRStr, b.Describe)));
    }

    [Fact]
    public void RegValueIsComposedFromItsBitFields()
    {
        var reg = MakeReg();
        // 0xA7 is 1010 0111, so field 0 is 0xA7 & 0xF = 7 and field 1 is (0xA7 >> 4) & 0x3 = 2.
        reg.RegValue = 0xA7;
        Assert.Equal(7u, reg.Bits[0].TempValue);
        Assert.Equal(2u, reg.Bits[1].TempValue);
        // Bits 4 and 5 become 01: 0xA7 & ~0x30 = 0x87, then 0x87 | 0x10 = 0x97, while bit 7 stays
        // set.
        reg.Bits[1].TempValue = 1;
        // 字段以外的位保持不变
        Assert.Equal(0x97u, reg.RegValue);
        // 超出掩码的字段值不溢出到相邻的位
        reg.Bits[1].TempValue = 7;
        // The value 7 is cut to the 0x3 mask, which gives 0x87 | 0x30 = 0xB7.
        Assert.Equal(0xB7u, reg.RegValue);
    }
}
