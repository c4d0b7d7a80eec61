/*
 * Parses integers from JSON text and writes numbers in invariant culture, so the decimal separator
 * is always a dot.
 */
using System;
using System.Linq;
using System.Globalization;
using Json.Core.Utils;

namespace Json.Core.Contracts {
    public static class NumberContract
    {
        public static int CreateInt(string s)
        {
            return (int)CreateLong(s);
        }

        /// <summary>
        /// Parses digit by digit with no range or format checks. A '-' or '+' sets the sign, and
        /// any other character is taken as a digit by subtracting '0'. A '.' stops parsing and
        /// returns the truncated value. For example, "-12.9" gives 1, then 12, then returns -12.
        /// </summary>
        public static long CreateLong(string s)
        {
            long result = 0;
            var neg = false;

            foreach (char c in s) {
                switch (c) {
                    case '-':
                        neg = true;
                        continue;
                    case '+':
                        neg = false;
                        continue;
                    case '.':
                        return neg ? -result : result;
                    default:
                        result *= 10;
                        result += c - '0';
                        break;
                }
            }

            if (!neg) { return result; }
            return -result;
        } // CreateLong

        public static void WriteLong(Buffers.TextBuffer json, object obj)
        {
            json.Append(((IConvertible)obj).ToString(NumberFormatInfo.InvariantInfo), 0, 0);
        }

        /// <summary>
        /// "R" round-trip formatting gives text that parses back to the same float or double.
        /// </summary>
        public static void WriteFloat(Buffers.TextBuffer json, object obj)
        {
            var s = ((IFormattable)obj).ToString("R", NumberFormatInfo.InvariantInfo);
            json.Append(s, 0, 0);
        }

        // Must be called through explicit call: WriteInt<int>
        public static void WriteInt<T>(Buffers.TextBuffer json, T obj)
        {
            json.Append(((IConvertible)obj).ToString(NumberFormatInfo.InvariantInfo), 0, 0);
        }

        // Must be called through explicit call: WriteDouble<double>
        public static void WriteDouble<T>(Buffers.TextBuffer json, T obj)
        {
            var s = ((IFormattable)obj).ToString("R", NumberFormatInfo.InvariantInfo);
            json.Append(s, 0, 0);
        }

        public static void WriteDecimal(Buffers.TextBuffer json, decimal obj)
        {
            // "G" on decimal keeps the value's scale, so 1.50m is written as 1.50.
            var s = obj.ToString("G", NumberFormatInfo.InvariantInfo);
            json.Append(s, 0, 0);
        }

        public static void WriteLongStr(System.Text.StringBuilder json, object obj)
        {
            json.Append(((IConvertible)obj).ToString(NumberFormatInfo.InvariantInfo));
        }

        public static void WriteFloatStr(System.Text.StringBuilder json, object obj)
        {
            var s = ((IFormattable)obj).ToString("R", NumberFormatInfo.InvariantInfo);
            json.Append(s);
        }

        // Must be called through explicit call: WriteIntStr<int>
        public static void WriteIntStr<T>(System.Text.StringBuilder json, T obj)
        {
            json.Append(((IConvertible)obj).ToString(NumberFormatInfo.InvariantInfo));
        }

        // Must be called through explicit call: WriteDoubleStr<double>
        public static void WriteDoubleStr<T>(System.Text.StringBuilder json, T obj)
        {
            var s = ((IFormattable)obj).ToString("R", NumberFormatInfo.InvariantInfo);
            json.Append(s);
        }

        /// <summary>
        /// The cast unboxes, so the argument must be a boxed decimal.
        /// </summary>
        public static void WriteDecimalStr(System.Text.StringBuilder json, object decimalObj)
        {
            var obj = (decimal) decimalObj;
            var s = obj.ToString("G", NumberFormatInfo.InvariantInfo);
            json.Append(s);
        }
    } // class NumberContract
}
