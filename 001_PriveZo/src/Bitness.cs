/*
 * Two processor architectures, each paired with a fixed underlying number.
 */
namespace PriveZo
{
    public enum Bitness
    {
        X86 = 0,
        X64 = 1
    }
}
