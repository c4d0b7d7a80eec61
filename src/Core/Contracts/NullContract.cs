/*
 * Writes the JSON null literal into either output buffer type.
 */
namespace Json.Core.Contracts {
    public static class NullContract
    {
        public static void Write(Buffers.TextBuffer json) { json.Append("null", 0, 0); }
        public static void WriteStr(System.Text.StringBuilder json) { json.Append("null"); }
    } // class NullContract
} // ns
