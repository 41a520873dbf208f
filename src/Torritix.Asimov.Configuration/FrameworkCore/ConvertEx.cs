using System;

namespace Torritix.Asimov.FrameworkCore
{
    /// <summary>
    /// Conversions that <see cref="Convert"/> lacks.
    /// </summary>
    public static class ConvertEx
    {
        /// <summary>
        /// Encodes bytes as hex text, two digits a byte.
        /// </summary>
        public static string HexStringEncode(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
