/*
 * Turns text fields into typed values, throwing FisCatConversionException with the field name and
 * the offending text when a parse fails, instead of returning a default. Numbers lose their spaces
 * first, and decimals also accept a comma as separator. The list and array overloads reuse the
 * single-value decimal parse, and enum parsing adds a range check through Helper.EnumCheck.
 */
using VelleLia.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using VelleLia;
using VelleLia.Entity;

namespace VelleLia
{
    class ConverterHelp
    {
        internal static int TryInt(string value, string exceptionvaluename)
        {
            int result;
            // Spaces are removed before parsing, so "1 234" gives 1234.
            string s = value.Replace(" ", "");

            if (!int.TryParse(s, out result))
            {
                throw new FisCatConversionException(exceptionvaluename, s);
            }

            return result;
        }

        internal static decimal TryDecimal(string value, string exceptionvaluename)
        {
            double result;
            // Commas become dots, and the text is then parsed as a double with the invariant culture
            // before the cast to decimal.
            string s = value.Replace(" ", "").Replace(",", ".");

            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                throw new FisCatConversionException(exceptionvaluename,s);
            }

            // Worked example: "1 234,5" becomes "1234.5", parses as a double and is cast to
            // 1234.5m.
            return (decimal)result;
        }

        internal static List<decimal> TryDecimal(List<string> value, string exceptionvaluename)
        {
            var decimalslist = new List<decimal>();
            // The first item that fails to parse throws, so no partial list is returned.
            foreach (var item in value)
            {
                decimalslist.Add(TryDecimal(item, exceptionvaluename));
            }
            return decimalslist;
        }

        internal static decimal[] TryDecimal(string[] value, string exceptionvaluename)
        {
            // A null array gives null rather than an empty array or an exception.
            if (value == null)
            {
                return null;
            }
            else
            {
                return TryDecimal(value.ToList(), exceptionvaluename).ToArray();
            }

        }

        internal static DateTime TryDateTime(string value, string exceptionvaluename)
        {
            DateTime result;

            // Parses with the current culture, so the forms accepted depend on the machine's
            // settings.
            if (!DateTime.TryParse(value, out result))
            {
                throw new FisCatConversionException(exceptionvaluename, value);
            }

            return result;
        }

        internal static DateTime TryDateTime(string value, string exceptionvaluename, string stringformat)
        {
            DateTime result;

            // A null provider also means the current culture, and the text must match the format
            // exactly.
            if (!DateTime.TryParseExact(value, stringformat, null, System.Globalization.DateTimeStyles.None, out result))
            {
                throw new FisCatConversionException(exceptionvaluename, value);
            }

            return result;
        }

        internal static DateTime TryDateTime(string value, string exceptionvaluename, string[] stringformats)
        {
            DateTime result;
            if (!DateTime.TryParseExact(value, stringformats, null, System.Globalization.DateTimeStyles.None, out result))
            {
                throw new FisCatConversionException(exceptionvaluename, value);
            }
            return result;
        }
        internal static bool TryBool(string value, string exceptionvaluename)
        {
            bool result;
            if (!bool.TryParse(value, out result))
            {
                throw new FisCatConversionException(exceptionvaluename, value);
            }
            return result;
        }
        internal static T TryEnum<T>(string value) where T : Enum
        {
            // Enum.Parse also accepts numeric text for undefined values, so the range check below
            // is what rejects "7" when the defined values run from 0 to 3. The value checked is
            // the parsed value's hash code.
            T result = (T)Enum.Parse(typeof(T), value);
            Helper.EnumCheck<T>(result.GetHashCode());
            return result;
        }
    }
}
