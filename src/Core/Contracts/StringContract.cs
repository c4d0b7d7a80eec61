using System.Text;
using Json.Buffers;

namespace Json.Core.Contracts {
    public static class StringContract
    {
        /// <summary>
        /// Writes text as a JSON string in double quotes, escaping '"', '\' and control
        /// characters, so that JsonReaderT reads back the same text.
        /// </summary>
        public static void WriteString(TextBuffer json, string s)
        {
            json.Append('"');
            foreach (var c in s) {
                var escape = Escape(c);
                if (escape == null) { json.Append(c); }
                else { json.Append(escape); }
            }
            json.Append('"');
        } // WriteString

        /// <summary>
        /// Also gets dictionary keys that are not strings, so it writes the text of any value.
        /// </summary>
        public static void WriteStringStr(StringBuilder json, object value)
        {
            json.Append('"');
            foreach (var c in value.ToString()) {
                var escape = Escape(c);
                if (escape == null) { json.Append(c); }
                else { json.Append(escape); }
            }
            json.Append('"');
        } // WriteStringStr

        /// <summary>
        /// Returns null for a character that is written as it is.
        /// </summary>
        private static string Escape(char c)
        {
            switch (c) {
                case '"': return "\\\"";
                case '\\': return "\\\\";
                case '\n': return "\\n";
                case '\r': return "\\r";
                case '\t': return "\\t";
                case '\b': return "\\b";
                case '\f': return "\\f";
            }
            return c < ' ' ? "\\u" + ((int)c).ToString("x4") : null;
        } // Escape

        /// <summary>
        /// Used for GUIDs and for dictionary keys, which may hold any text, so it escapes too.
        /// </summary>
        public static void WriteFast(TextBuffer json, string s) { WriteString(json, s); }
        public static void WriteFastStr(StringBuilder json, string s) { WriteStringStr(json, s); }

        public static void WriteChar(TextBuffer json, char c) { WriteString(json, c.ToString()); }
        public static void WriteCharStr(StringBuilder json, object c) { WriteStringStr(json, c); }
        public static void WriteCharArray(TextBuffer json, char[] chars) { WriteString(json, new string(chars)); }
        public static void WriteCharArrayStr(StringBuilder json, object chars) { WriteStringStr(json, new string((char[])chars)); }
        public static void WriteTextBuffer(TextBuffer json, TextBuffer text) { WriteString(json, text.ToString()); }
        public static void WriteTextBufferStr(StringBuilder json, object text) { WriteStringStr(json, text); }

        public static object CreateString(object value) { return (string)value; }
        public static object CreateChar(object value) { return ((string)value)[0]; }
        public static object CreateCharArray(object value) { return ((string)value).ToCharArray(); }
        public static object CreateTextBuffer(object value) { return new TextBuffer((string)value); }
    } // class StringContract
}
