using System;
using System.Collections.Generic;
using System.Text;
using Json.Buffers;
using Json.Core.Utils;
using Json.Core.Writers;

namespace Json.Core.Contracts {
    public static class ObjectContract
    {
        /// <summary>
        /// Writes {"name":value,...} over the getters of the runtime type, values through the
        /// writer; null and DBNull members are left out unless SerializeNulls is set.
        /// </summary>
        public static void Write(Json2Writer w, object obj)
        {
            var first = true;
            w.Json.Append('{');
            WriteMembers(obj.GetType(), getter => {
                var value = getter.Get(obj);
                if ((value == null || value is DBNull) && !w.SerializeNulls) { return; }
                if (!first) { w.Json.Append(','); }
                first = false;
                StringContract.WriteFast(w.Json, getter.Name);
                w.Json.Append(':');
                w.Write(value);
            });
            w.Json.Append('}');
        } // Write

        public static Action<TextBuffer, object> MakeWriter(Type type)
        {
            return MakeWriter<TextBuffer>(type, Json2WriterT.GetWriter, (json, c) => json.Append(c), StringContract.WriteFast);
        }

        public static Action<StringBuilder, object> MakeWriterStr(Type type)
        {
            return MakeWriter<StringBuilder>(type, Json2WriterStrT.GetWriter, (json, c) => json.Append(c), StringContract.WriteFastStr);
        }

        /// <summary>
        /// The getters and the members' writers are looked up when writing, not when building: a
        /// type that holds itself then needs no writer in the making, and the writer is the same
        /// whatever skips were in force when it was built. Declared object, it writes the value by
        /// its runtime type.
        /// </summary>
        private static Action<TJson, object> MakeWriter<TJson>(Type type, Func<Type, Action<TJson, object>> getWriter,
                                                               Action<TJson, char> append, Action<TJson, string> writeName)
        {
            return (json, obj) => {
                if (type == typeof(object) && obj.GetType() != type) {
                    getWriter(obj.GetType())(json, obj);
                    return;
                }

                var first = true;
                append(json, '{');
                WriteMembers(type, getter => {
                    if (!first) { append(json, ','); }
                    first = false;
                    writeName(json, getter.Name);
                    append(json, ':');
                    getWriter(getter.Type)(json, getter.GetT(obj));
                });
                append(json, '}');
            };
        } // MakeWriter

        /// <summary>
        /// Takes the getters under the skips in force, then writes each member with its own
        /// constraints in force for its value.
        /// </summary>
        private static void WriteMembers(Type type, Action<Getter> writeMember)
        {
            var getters = TypeUtils.GetGetters(type);
            var mark = ConstrainedSerializationContext.Enter();
            try {
                foreach (var getter in getters) {
                    ConstrainedSerializationContext.SetMember(mark, getter.SerializationConstraints);
                    writeMember(getter);
                }
            }
            finally {
                ConstrainedSerializationContext.Exit(mark);
            }
        } // WriteMembers

        /// <summary>
        /// Reads the reader's key/value list into a new object: known keys are set through their
        /// setters, which are looked up when parsing, since a self-referencing type would recurse
        /// while its handler is built; unknown keys are ignored. For object the parsed value is
        /// the result.
        /// </summary>
        public static GenericParser MakeObjectParser(Type type)
        {
            if (type == typeof(object)) { return value => value; }

            var creator = TypeUtils.GetCreator(type);
            return value => {
                var obj = creator();
                var setters = TypeUtils.GetSetters(type);
                foreach (var item in (List<KeyValuePair<string, object>>)value) {
                    Setter setter;
                    if (setters.TryGetValue(item.Key, out setter)) {
                        setter.Set(obj, TypeUtils.Cast(setter.Handler, item.Value));
                    }
                }
                return obj;
            };
        } // MakeObjectParser
    } // class ObjectContract
}
