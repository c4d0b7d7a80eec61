using System;
using Json.Buffers;
using Json.Core.Readers;
using Json.Core.Utils;
using Json.Core.Writers;

namespace Json.Core
{
    /// <summary>
    /// The entry points behind JsonMain's extension calls.
    /// </summary>
    internal static class JsonCore
    {
        /// <summary>
        /// Json2Writer is used because it alone also handles decimal, DBNull and Stack order.
        /// </summary>
        public static void Serialize(TextBuffer json, object obj)
        {
            new Json2Writer(json).Serialize(obj);
        }

        public static object Deserialize(TextBuffer json, Type type, int pos)
        {
            var raw = new JsonReaderT(json, pos).Parse();
            return TypeUtils.Cast(TypeUtils.GetTypeHandler(type), raw);
        }

        public static string SerializeStr(object obj)
        {
            return new Json2WriterStrT().Serialize(obj).ToString();
        }

        public static object DeserializeStr(string json, Type type)
        {
            using (var buffer = new TextBuffer(json))
            {
                return Deserialize(buffer, type, 0);
            }
        }
    }
}
