namespace Rentetor.Tools.Extensions
{
    /// <summary>
    /// Bit flags packed in an int.
    /// </summary>
    public static class IntFlagExtensions
    {
        public static bool HasFlag(this int value, int flag) => (value & flag) == flag;

        public static int SetFlag(this int value, int flag, bool on) => on ? value | flag : value & ~flag;
    }
}
