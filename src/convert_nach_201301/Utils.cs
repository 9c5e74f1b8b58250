/*
 * Helpers for the converter: separator-tolerant decimal parsing that returns -1 on failure, and
 * right-substring extraction.
 */
using System;
using System.Globalization;

namespace Allabex.Budget.EODConvertors.convert_nach_201301
{
    public static class Utils
    {
        public static decimal ToDecimal(this string number)
        {
            if (number.Equals(".") || number.Equals(","))
                return decimal.Zero;
            try
            {
                // Swaps '.' and ',' to the current culture's separator, so '12,5' and '12.5' both
                // give 12.5; empty or invalid text gives -1.
                switch (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                {
                    case ".":
                        return Convert.ToDecimal(number.Replace(",", "."));
                    case ",":
                        return Convert.ToDecimal(number.Replace(".", ","));
                    default:
                        return decimal.Zero;
                }
            }
            catch
            {
                return decimal.MinusOne;
            }
        }

        public static string Right(this string value, int length)
        {
            // Throws if length exceeds the string's length.
            return value.Substring(value.Length - length);
        }
    }
}
