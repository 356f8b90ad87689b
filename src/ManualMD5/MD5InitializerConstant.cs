/*
 * Defines the four 32-bit MD5 starting words, A to D, as an unsigned enum.
 */
namespace ManualMD5
{
    /// <summary>
    /// Initialization constants.
    /// </summary>
    public enum MD5InitializerConstant : uint
    {
        A = 0x67452301,
        B = 0xefcdab89,
        C = 0x98badcfe,
        D = 0x10325476,
    }
}
