using System;
using System.Globalization;

namespace Json.Core.Contracts {
    public static class DateTimeContract
    {
        /// <summary>
        /// DateTime is written in the round-trip format "o", which keeps its Kind, and TimeSpan in
        /// the constant format "c", both as quoted invariant text.
        /// </summary>
        public static void Write(Buffers.TextBuffer json, DateTime dt)
        {
            StringContract.WriteFast(json, dt.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void WriteStr(System.Text.StringBuilder json, object dtObj)
        {
            StringContract.WriteFastStr(json, ((DateTime)dtObj).ToString("o", CultureInfo.InvariantCulture));
        }

        public static void WriteTimeSpan(Buffers.TextBuffer json, TimeSpan ts)
        {
            StringContract.WriteFast(json, ts.ToString("c", CultureInfo.InvariantCulture));
        }

        public static void WriteTimeSpanStr(System.Text.StringBuilder json, object tsObj)
        {
            StringContract.WriteFastStr(json, ((TimeSpan)tsObj).ToString("c", CultureInfo.InvariantCulture));
        }

        public static DateTime CreateDateTime(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static TimeSpan CreateTimeSpan(string s)
        {
            return TimeSpan.ParseExact(s, "c", CultureInfo.InvariantCulture);
        }
    } // class DateTimeContract
}
