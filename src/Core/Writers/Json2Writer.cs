/*
 * Turns an object graph into JSON text appended to a TextBuffer, choosing a writer from the
 * contract classes by the value's runtime type. Write tests types in a fixed order, and for
 * dictionaries, collections and plain objects it passes itself rather than just the buffer to the
 * contract. SerializeNulls and Depth are public for those contracts; Write itself reads neither.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Json.Buffers;
using Json.Core.Contracts;

namespace Json.Core.Writers
{
    public class Json2Writer
    {
        public readonly bool SerializeNulls;
        public readonly TextBuffer Json;

        public int Depth;

        /// <summary>
        /// With no buffer given, the writer creates an empty TextBuffer of its own.
        /// </summary>
        public Json2Writer(TextBuffer buf = null, bool serializeNulls = false)
        {
            Json = buf ?? new TextBuffer(0);
            SerializeNulls = serializeNulls;
        }

        /// <summary>
        /// Returns the writer's own buffer instance, the same one held in Json.
        /// </summary>
        public TextBuffer Serialize(object obj)
        {
            Write(obj);
            return Json;
        }

        public void Write(object obj)
        {
            // DBNull is written as JSON null just like a null reference.
            if (obj == null || obj is DBNull)
            {
                NullContract.Write(Json);
                return;
            }

            if (obj is string)
            {
                StringContract.WriteString(Json, (string)obj);
                return;
            }

            if (obj is char[])
            {
                StringContract.WriteCharArray(Json, (char[])obj);
                return;
            }

            if (obj is TextBuffer)
            {
                StringContract.WriteTextBuffer(Json, (TextBuffer)obj);
                return;
            }

            if (obj is char)
            {
                StringContract.WriteChar(Json, (char)obj);
                return;
            }

            if (obj is Guid)
            {
                GuidContract.Write(Json, (Guid)obj);
                return;
            }

            if (obj is bool)
            {
                BoolContract.Write(Json, (bool)obj);
                return;
            }

            // Every integer type, unsigned ones included, goes through the long writer.
            if (obj is int || obj is long || obj is byte
                || obj is short || obj is sbyte
                || obj is ushort || obj is uint || obj is ulong)
            {
                NumberContract.WriteLong(Json, obj);
                return;
            }

            if (obj is double || obj is float)
            {
                NumberContract.WriteFloat(Json, obj);
                return;
            }

            if (obj is decimal)
            {
                NumberContract.WriteDecimal(Json, (decimal)obj);
                return;
            }

            if (obj is DateTime)
            {
                DateTimeContract.Write(Json, (DateTime)obj);
                return;
            }

            if (obj is TimeSpan)
            {
                DateTimeContract.WriteTimeSpan(Json, (TimeSpan)obj);
                return;
            }

            // Dictionaries are tested before IEnumerable because they are enumerable too.
            if (obj is IDictionary)
            {
                DictionaryContract.Write(this, (IDictionary)obj);
                return;
            }

            // byte[] goes to the buffer-taking overload of ArrayContract.Write before the
            // IEnumerable branch below could claim it.
            if (obj is byte[])
            {
                ArrayContract.Write(Json, (byte[])obj);
                return;
            }

            if (obj is IEnumerable)
            {
                Type type = obj.GetType();

                // A stack enumerates top first, so it is copied into a new non-generic Stack,
                // which reverses it: items pushed 1, 2, 3 enumerate as 3, 2, 1, and the copy
                // enumerates 1, 2, 3, so the array comes out in push order. Stack<T> is matched by
                // rebuilding the generic type from the first generic argument.
                if ((obj is Stack)
                    || (type.IsGenericType && (type == typeof (Stack<>).MakeGenericType(type.GetGenericArguments()[0]))))
                {
                    ArrayContract.Write(this, new Stack((ICollection)obj));
                    return;
                }

                ArrayContract.Write(this, (IEnumerable)obj);
                return;
            }

            if (obj is Enum)
            {
                EnumContract.Write(Json, obj);
                return;
            }

            // Anything not matched above, such as user classes and structs, is written as an
            // object.
            ObjectContract.Write(this, obj);
        }
    }
}
