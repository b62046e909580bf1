using System;
using System.Linq;
using System.Text;
using VelleLia;
using VelleLia.Entity;
using VelleLia.Exceptions;
using LoggerrStandard;

namespace VelleLia
{
    /// <summary>
    /// NORRELIXFisCat Call DLL Extensions Methods for internal use
    /// </summary>
    static class Extensions
    {
        /// <summary>
        /// Get the decimal places of a decimal parameter in a int.
        /// </summary>
        /// <param name="input">The decimal for decimal place check</param>
        /// <returns></returns>
        internal static int GetDecimalPlaces(this decimal input)
        {
            // The fourth element of GetBits holds the scale in bits 16 to 23, so byte 2 is the
            // scale. Trailing zeros count: 1.50m gives 2, while 1.5m gives 1.
            return BitConverter.GetBytes(decimal.GetBits(input)[3])[2];
        }
        /// <summary>
        /// Get the string from a decimal with max 10 decimals and the decimal separator is a dot
        /// </summary>
        /// <param name="input">The decimal for make the string</param>
        /// <returns></returns>
        internal static string GetDecimalStringWithDot(this decimal input)
        {
            // Keeps at most 10 decimals and drops trailing zeros, with no group separators. The
            // Replace makes the result independent of culture: 1.50m gives "1.5".
            return input.ToString("0.##########").Replace(',','.');
        }
        /// <summary>
        /// Get the string from a decimal with max 10 decimals and the decimal separator is a comma.
        /// </summary>
        internal static string GetDecimalStringWithComma(this decimal input)
        {
            // Same formatting as the dot version, but the separator is always a comma: 1.50m gives
            // "1,5".
            return input.ToString("0.##########").Replace('.',',');
        }
        /// <summary>
        /// Get the string from a decimal with max 10 decimals
        /// </summary>
        /// <param name="input">The decimal for make the string</param>
        /// <returns></returns>
        internal static string GetDecimalString(this decimal input)
        {
            return input.ToString("0.##########");
        }
    }
}
