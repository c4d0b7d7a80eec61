using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Json.Buffers;
using Json.Core.Writers;

namespace Json.Core.Contracts {
    public static class ArrayContract
    {
        /// <summary>
        /// A byte[] is written as a quoted Base64 string, which TypeUtils reads back with
        /// Convert.FromBase64String.
        /// </summary>
        public static void Write(TextBuffer json, byte[] bytes)
        {
            StringContract.WriteFast(json, Convert.ToBase64String(bytes));
        }

        public static void WriteStr(StringBuilder json, object bytes)
        {
            StringContract.WriteFastStr(json, Convert.ToBase64String((byte[])bytes));
        }

        public static void Write(Json2Writer w, IEnumerable items)
        {
            w.Json.Append('[');
            var first = true;
            foreach (var item in items) {
                if (!first) { w.Json.Append(','); }
                first = false;
                w.Write(item);
            }
            w.Json.Append(']');
        } // Write

        public static Action<TextBuffer, object> MakeWriter(Type type)
        {
            return MakeWriter<TextBuffer>(type, Json2WriterT.GetWriter, (json, c) => json.Append(c));
        }

        public static Action<StringBuilder, object> MakeWriterStr(Type type)
        {
            return MakeWriter<StringBuilder>(type, Json2WriterStrT.GetWriter, (json, c) => json.Append(c));
        }

        /// <summary>
        /// Items are written by the writer of the declared item type (the object writer when there
        /// is none), looked up when writing. A Stack or Stack&lt;T&gt; is copied through the Stack
        /// constructor first, so it is written in push order, as Json2Writer.Write does.
        /// </summary>
        private static Action<TJson, object> MakeWriter<TJson>(Type type, Func<Type, Action<TJson, object>> getWriter, Action<TJson, char> append)
        {
            var itemType = GetItemType(type);
            var isStack = type == typeof(Stack) || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Stack<>));

            return (json, obj) => {
                var writeItem = getWriter(itemType);
                append(json, '[');
                var first = true;
                foreach (var item in isStack ? new Stack((ICollection)obj) : (IEnumerable)obj) {
                    if (!first) { append(json, ','); }
                    first = false;
                    writeItem(json, item);
                }
                append(json, ']');
            };
        } // MakeWriter

        private static Type GetItemType(Type type)
        {
            foreach (var i in type.GetInterfaces().Prepend(type)) {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)) {
                    return i.GetGenericArguments()[0];
                }
            }
            return typeof(object);
        } // GetItemType
    } // class ArrayContract
}
