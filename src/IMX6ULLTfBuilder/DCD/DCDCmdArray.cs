/*
 * Access-width flags, one bit per 8-, 16- or 32-bit width, plus a mask of all three.
 */
namespace IMX6ULLTfBuilder
{
    public enum WriteWidth : byte
    {
        bit8 = 0b001,// piont 1 byte
        bit16 = 0b010,
        bit32 = 0b100,
        mask = 0b111,
    }
}
