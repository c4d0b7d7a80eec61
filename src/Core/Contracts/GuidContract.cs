/*
 * Reads and writes Guids as quoted JSON strings.
 */
using System;

namespace Json.Core.Contracts {
    public static class GuidContract
    {
        public static Guid CreateGuid(string s)
        {
            // Texts longer than 30 characters are parsed as formatted Guid strings, such as the
            // 36-character hyphenated form. Shorter ones are decoded as Base64 of the 16 raw
            // bytes, which is 24 characters.
            if (s.Length > 30) { return new Guid(s); }
            return new Guid(Convert.FromBase64String(s));
        } // CreateGuid

        public static void Write(Buffers.TextBuffer json, Guid g)
        {
            StringContract.WriteFast(json, g.ToString());
        } // Write

        public static void WriteStr(System.Text.StringBuilder json, object guidObj)
        {
            Guid g = (Guid)guidObj;
            StringContract.WriteFastStr(json, g.ToString());
        } // WriteStr
    } // class GuidContract
}
