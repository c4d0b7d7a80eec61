namespace Json.Core.Contracts {
    public static class BoolContract
    {
        /// <summary>
        /// The reader gives true and false as bool.
        /// </summary>
        public static object CreateBool(object value) { return (bool)value; }

        public static void Write(Buffers.TextBuffer json, bool b) { json.Append(b ? "true" : "false"); }
        public static void WriteStr(System.Text.StringBuilder json, object b) { json.Append((bool)b ? "true" : "false"); }
    } // class BoolContract
} // ns
