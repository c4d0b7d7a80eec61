using System;

namespace Json.Core.Utils
{
    /// <summary>
    /// How values of one type are read from the parsed JSON. Parse may still be unset while the
    /// handler of a self-referencing type is being built (see TypeUtils.GetTypeHandler).
    /// </summary>
    public class TypeHandler
    {
        public Type Type;
        public bool IsNullableType;
        public GenericParser Parse;
    }

    /// <summary>
    /// Sets one member; Handler reads its JSON value.
    /// </summary>
    internal class Setter
    {
        public TypeHandler Handler;
        public GenericSetter Set;
    }

    /// <summary>
    /// Reads one member, written under Name. Get reads through reflection, with nothing built
    /// ahead, for Json2Writer, which picks a writer for every value as it comes; GetT is compiled
    /// once, for the typed writers, which build and reuse a writer per type. SerializationConstraints
    /// are the member's own skips for its value, or null.
    /// </summary>
    internal class Getter
    {
        public string Name;
        public Type Type;
        public GenericGetter Get;
        public GenericGetter GetT;
        public SerializationConstraints SerializationConstraints;
    }
}
