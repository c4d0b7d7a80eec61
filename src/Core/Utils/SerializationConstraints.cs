using System;
using System.Collections.Generic;
using System.Linq;

namespace Json.Core.Utils
{
    /// <summary>
    /// The skips of a member's [Json(SkipKeys, SkipTags, SkipDepth)]: the renamed members whose
    /// JSON names are in Keys and the members tagged with one of Tags are left out of its value,
    /// down to Depth object levels. It also keys the getter and writer caches, so it has value
    /// equality; it keeps the name mode it was made in, since names differ between the modes.
    /// </summary>
    internal class SerializationConstraints
    {
        public readonly Type Type;
        public readonly string[] Keys;
        public readonly string[] Tags;
        public readonly int Depth;
        private readonly bool _ignoreNames = JsonMain.IgnoreNames;

        /// <summary>
        /// skipKeys and skipTags are comma lists; each is kept trimmed, sorted and without
        /// repeats, so equal lists compare equal whatever their order.
        /// </summary>
        public SerializationConstraints(Type type, string skipKeys, string skipTags, int skipDepth)
        {
            Type = type;
            Keys = SplitList(skipKeys);
            Tags = SplitList(skipTags);
            Depth = skipDepth;
        }

        private static string[] SplitList(string list)
        {
            if (list == null)
            {
                return new string[0];
            }

            return list.Split(',').Select(s => s.Trim()).Where(s => s != string.Empty).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        public override bool Equals(object obj)
        {
            var other = obj as SerializationConstraints;
            return other != null && other.Type == Type && other.Depth == Depth && other._ignoreNames == _ignoreNames
                   && other.Keys.SequenceEqual(Keys) && other.Tags.SequenceEqual(Tags);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Type, Depth, _ignoreNames, string.Join(",", Keys), string.Join(",", Tags));
        }
    }

    /// <summary>
    /// The skips in force on this thread. The object writers call Enter once they have their
    /// getters, SetMember before each member's value, and Exit when done; a member's constraints
    /// then hold for its value and the objects in it, down to their Depth object levels.
    /// </summary>
    internal static class ConstrainedSerializationContext
    {
        /// <summary>
        /// Each member's constraints with the object level at which they stop holding.
        /// </summary>
        [ThreadStatic]
        private static List<KeyValuePair<SerializationConstraints, long>> _members;

        [ThreadStatic]
        private static int _level;

        private static List<KeyValuePair<SerializationConstraints, long>> Members
        {
            get { return _members ?? (_members = new List<KeyValuePair<SerializationConstraints, long>>()); }
        }

        private static IEnumerable<SerializationConstraints> Active()
        {
            return Members.Where(m => _level < m.Value).Select(m => m.Key);
        }

        /// <summary>
        /// Asked on every typed writer lookup, so an empty context answers at once.
        /// </summary>
        public static bool IsAnythingSkipped()
        {
            return Members.Count > 0 && Active().Any();
        }

        /// <summary>
        /// The cache key for what is built for type now: equal whenever the same type is written
        /// under the same skips.
        /// </summary>
        public static SerializationConstraints GetCurrentConstraints(Type type)
        {
            var active = Active().ToList();
            return new SerializationConstraints(type, string.Join(",", active.SelectMany(c => c.Keys)),
                                                string.Join(",", active.SelectMany(c => c.Tags)), 0);
        }

        public static bool IsKeySkipped(string name)
        {
            return Active().Any(c => c.Keys.Contains(name));
        }

        public static bool IsTagsSkipped(string[] tags)
        {
            return Active().Any(c => c.Tags.Intersect(tags).Any());
        }

        /// <summary>
        /// The members' values are one object level down. Returns the mark for SetMember and Exit.
        /// </summary>
        public static int Enter()
        {
            _level++;
            return Members.Count;
        }

        /// <summary>
        /// Puts a member's constraints (null for none) in force for its value, in place of the
        /// previous member's.
        /// </summary>
        public static void SetMember(int mark, SerializationConstraints constraints)
        {
            Members.RemoveRange(mark, Members.Count - mark);
            if (constraints != null)
            {
                Members.Add(new KeyValuePair<SerializationConstraints, long>(constraints, (long)_level + constraints.Depth));
            }
        }

        public static void Exit(int mark)
        {
            Members.RemoveRange(mark, Members.Count - mark);
            _level--;
        }
    }
}
