/*
 * Converts enums between JSON and .NET. Parsing goes through Enum.Parse, while writing emits the
 * numeric value rather than the name.
 */
using System;

namespace Json.Core.Contracts {
    public static class EnumContract
    {
        /// <summary>
        /// Enum.Parse accepts a member name, a numeric string or comma-separated flag names, and
        /// throws for a name the enum does not define.
        /// </summary>
        public static object CreateEnum(Type pt, string v)
        {
            return Enum.Parse(pt, v);
        }

        public static void Write(Buffers.TextBuffer json, object e)
        {
            // Unboxing to int requires an enum whose underlying type is int.
            json.Append(((int)e).ToString(), 0, 0);
        }

        public static void WriteEnum(Buffers.TextBuffer json, int e)
        {
            json.Append(e.ToString(), 0, 0);
        }

        public static void WriteEnumStr(System.Text.StringBuilder json, object eObj)
        {
            // Converts to the enum's own underlying type, so byte- or long-backed enums are
            // written as their numeric value too.
            Type underType = Enum.GetUnderlyingType(eObj.GetType());
            object val = Convert.ChangeType(eObj, underType);
            json.Append(val);
        }
    } // class EnumContract

} // ns
