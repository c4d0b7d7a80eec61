/*
 * Provides extension methods that convert objects to and from JSON, held either in a TextBuffer or
 * in a string, and hand the work to JsonCore. A thread-static flag carries the ignore-names option
 * into the string calls. WarningOccured lets callers observe warnings raised along the way.
 */
using System;
using System.Runtime.CompilerServices;

using Json.Buffers;
using Json.Core;
#nullable enable annotations

namespace Json
{
    public static class JsonMain
    {
        internal static void RaiseWarningOccured(object message)
        {
            WarningOccured?.Invoke(message);
        }

        /// <summary>
        /// The returned buffer holds pooled chunks, and disposing it gives them back to
        /// TextChunkPool.
        /// </summary>
        public static TextBuffer ToJson(this object? obj)
        {
            var json = new TextBuffer();
            AppendJson(json, obj);
            return json;
        }

        public static TextBuffer AppendJson(this TextBuffer json, object? obj)
        {
            JsonCore.Serialize(json, obj);
            return json;
        }

        public static T? FromJson<T>(this TextBuffer json, int pos = 0)
        {
            return (T?)FromJson(json, typeof(T), pos);
        }

        public static object? FromJson(this TextBuffer json, Type type, int pos = 0)
        {
            return JsonCore.Deserialize(json, type, pos);
        }


        public static string? ToJsonStr(this object? obj, bool ignoreNames = false)
        {
            // IgnoreNames is thread-static, so the flag affects only calls on this thread. It is
            // cleared again after the call, also when the call fails.
            IgnoreNames = ignoreNames;
            try
            {
                return JsonCore.SerializeStr(obj);
            }
            finally
            {
                IgnoreNames = false;
            }
        }

        public static T? FromJsonStr<T>(this string json, bool ignoreNames = false)
        {
            IgnoreNames = ignoreNames;
            try
            {
                return (T?)FromJsonStr(json, typeof(T));
            }
            finally
            {
                IgnoreNames = false;
            }
        }

        /// <summary>
        /// Leaves IgnoreNames alone, so it runs with the flag's current value on this thread.
        /// </summary>
        public static object? FromJsonStr(this string json, Type type)
        {
            return JsonCore.DeserializeStr(json, type);
        }

        /// <summary>
        /// A public field, so any code can replace or clear the handlers; RaiseWarningOccured does
        /// nothing while it is null.
        /// </summary>
        public static Action<object>? WarningOccured;

        /// <summary>
        /// Each thread has its own copy, starting out false.
        /// </summary>
        [System.ThreadStatic]
        internal static bool IgnoreNames = false;
    }
}
