/*
 * Builds and caches what the JSON reader and writer need for each CLR type: object creators,
 * collection item adders, typed parsers wrapped in TypeHandler, setter maps for reading and getter
 * lists for writing. Every cache comes in a pair, and JsonMain.IgnoreNames picks which one of the
 * pair a call reads and fills, since the two modes map members to different JSON names.
 * BuildParser chooses a parser by the type's shape and reaches element and item types through
 * GetTypeHandlerImpl. GetSetters and GetGetters use FilterField and FilterProperty to decide which
 * members take part and under what name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Json.Buffers;
using Json.Core.Contracts;

namespace Json.Core.Utils
{
    internal static class TypeUtils
    {
        /// <summary>
        /// Creators built by CodeGenUtils.MakeCreator, one per type; the SkipNames twin below is
        /// the one used while JsonMain.IgnoreNames is set.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, GenericCreator> TypeToCreator = new ConcurrentDictionaryCustom<Type, GenericCreator>();

        private static readonly ConcurrentDictionaryCustom<Type, GenericCreator> TypeToCreatorSkipNames =
            new ConcurrentDictionaryCustom<Type, GenericCreator>();

        /// <summary>
        /// Keyed by the collection type alone; the item type passed to GetItemAdder matters only
        /// when the adder is first built.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, GenericItemAdder> TypeToAdder = new ConcurrentDictionaryCustom<Type, GenericItemAdder>();

        private static readonly ConcurrentDictionaryCustom<Type, GenericItemAdder> TypeToAdderSkipNames =
            new ConcurrentDictionaryCustom<Type, GenericItemAdder>();

        /// <summary>
        /// Serializes handler construction so two threads do not build the same type's handler at
        /// once; it is a Monitor lock, so a thread already building one handler can re-enter it to
        /// build handlers for nested types.
        /// </summary>
        private static readonly object HandlerBuildingLock = new object();
        /// <summary>
        /// Holds handlers from the moment construction starts, including ones whose Parse is not
        /// yet set, so recursive lookups for self-referencing types get the same instance.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, TypeHandler> TypeToTypeHandlerImpl =
            new ConcurrentDictionaryCustom<Type, TypeHandler>();

        /// <summary>
        /// Holds only handlers whose BuildTypeHandler finished; the lock-free fast path of
        /// GetTypeHandler reads this one.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, TypeHandler> TypeToTypeHandler = new ConcurrentDictionaryCustom<Type, TypeHandler>();

        private static readonly ConcurrentDictionaryCustom<Type, TypeHandler> TypeToTypeHandlerSkipNamesImpl =
            new ConcurrentDictionaryCustom<Type, TypeHandler>();

        private static readonly ConcurrentDictionaryCustom<Type, TypeHandler> TypeToTypeHandlerSkipNames =
            new ConcurrentDictionaryCustom<Type, TypeHandler>();

        /// <summary>
        /// Maps each JSON member name to the handler and setter for that member, used when reading
        /// objects.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, Dictionary<string, Setter>> TypeToSetters =
            new ConcurrentDictionaryCustom<Type, Dictionary<string, Setter>>();

        private static readonly ConcurrentDictionaryCustom<Type, Dictionary<string, Setter>> TypeToSettersSkipNames =
            new ConcurrentDictionaryCustom<Type, Dictionary<string, Setter>>();

        /// <summary>
        /// Getters for types written while no skip rules are active; constrained runs use
        /// ConstrainedKeyToGetters instead.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<Type, List<Getter>> TypeToGetters = new ConcurrentDictionaryCustom<Type, List<Getter>>();

        private static readonly ConcurrentDictionaryCustom<Type, List<Getter>> TypeToGettersSkipNames =
            new ConcurrentDictionaryCustom<Type, List<Getter>>();

        /// <summary>
        /// Keyed by the constraints object in effect rather than by type, so different skip
        /// settings for one type get separate getter lists.
        /// </summary>
        private static readonly ConcurrentDictionaryCustom<SerializationConstraints, List<Getter>> ConstrainedKeyToGetters =
            new ConcurrentDictionaryCustom<SerializationConstraints, List<Getter>>();

        /// <summary>
        /// Returns the cached creator or generates one; a generation failure is rethrown as
        /// JsonException carrying the type name and the inner exception text, and nothing is cached
        /// for that type.
        /// </summary>
        public static GenericCreator GetCreator(Type type)
        {
            GenericCreator creator;

            var typeToCreator = JsonMain.IgnoreNames ? TypeToCreatorSkipNames : TypeToCreator;
            if (typeToCreator.TryGetValue(type, out creator))
            {
                return creator;
            }
            
            try
            {
                creator = CodeGenUtils.MakeCreator(type);
                typeToCreator.TryAdd(type, creator);

                return creator;
            }
            catch(Exception ex)
            {
                throw new JsonException(String.Format("Failed to generate object creator for type {0}:\r\n{1}", type.FullName, ex), ex);
            }
        }

        /// <summary>
        /// Same lookup-or-generate pattern as GetCreator, building an inserter for items of
        /// itemType through CodeGenUtils.MakeItemAdder.
        /// </summary>
        public static GenericItemAdder GetItemAdder(Type type, Type itemType)
        {
            GenericItemAdder adder;

            var typeToAdder = JsonMain.IgnoreNames ? TypeToAdderSkipNames : TypeToAdder;
            if (typeToAdder.TryGetValue(type, out adder))
            {
                return adder;
            }
            
            try
            {
                adder = CodeGenUtils.MakeItemAdder(type, itemType);
                typeToAdder.TryAdd(type, adder);

                return adder;
            }
            catch (Exception ex)
            {
                throw new JsonException(String.Format("Failed to generate collection item inserter for type {0}:\r\n{1}", type.FullName, ex), ex);
            }
        }

        /// <summary>
        /// Double-checked locking: a lock-free hit on the finished cache, then a second check under
        /// HandlerBuildingLock before building.
        /// </summary>
        public static TypeHandler GetTypeHandler(Type type)
        {
            TypeHandler handler;

            var typeToTypeHandler = JsonMain.IgnoreNames ? TypeToTypeHandlerSkipNames : TypeToTypeHandler;
            var typeToTypeHandlerImpl = JsonMain.IgnoreNames ? TypeToTypeHandlerSkipNamesImpl : TypeToTypeHandlerImpl;
            if (typeToTypeHandler.TryGetValue(type, out handler))
            {
                return handler;
            }

            lock (HandlerBuildingLock)
            {
                if (!typeToTypeHandler.TryGetValue(type, out handler))
                {
                    // The handler is published to the Impl cache before its parser exists; if
                    // BuildParser reaches this type again, for example through an array or list
                    // whose items are this type, GetTypeHandlerImpl returns this same instance,
                    // and its Parse is filled in once the outer build finishes.
                    handler = new TypeHandler { Type = type };
                    typeToTypeHandlerImpl.TryAdd(type, handler);

                    try
                    {
                        BuildTypeHandler(handler, type);
                    }
                    catch
                    {
                        // A handler that failed to build leaves the Impl cache, so no later
                        // lookup hands it out without a parser.
                        typeToTypeHandlerImpl.TryRemove(type, out _);
                        throw;
                    }
                    // Only now does the handler become visible to the fast path, so callers
                    // outside the build never receive it with Parse unset.
                    typeToTypeHandler.TryAdd(type, handler);

                    return handler;
                }
            }

            // Reached when another thread finished this handler between the first lookup and
            // taking the lock.
            return handler;
        }

        /// <summary>
        /// Called while building parsers for element and item types: it prefers the Impl cache so a
        /// handler still under construction is shared instead of built again, and otherwise falls
        /// back to the full GetTypeHandler.
        /// </summary>
        private static TypeHandler GetTypeHandlerImpl(Type type)
        {
            TypeHandler handler;

            var typeToTypeHandlerImpl = JsonMain.IgnoreNames ? TypeToTypeHandlerSkipNamesImpl : TypeToTypeHandlerImpl;
            if (typeToTypeHandlerImpl.TryGetValue(type, out handler))
            {
                return handler;
            }

            return GetTypeHandler(type);
        }

        public static object Cast(TypeHandler info, object value)
        {
            // Null passes straight through only for reference types and Nullable<T>. For other value
            // types, null goes to the parser.
            if (value == null && info.IsNullableType)
            {
                return null;
            }

            return info.Parse(value);
        }

        /// <summary>
        /// Example: string and int? get IsNullableType true, while int gets false.
        /// </summary>
        private static void BuildTypeHandler(TypeHandler handler, Type type)
        {
            handler.IsNullableType = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            handler.Parse = BuildParser(type);
        }

        /// <summary>
        /// Checks run from specific to general and their order matters; Nullable&lt;T&gt; is
        /// unwrapped first, so int? is parsed by the int parser.
        /// </summary>
        private static GenericParser BuildParser(Type type)
        {
            Type baseType;

            if ((baseType = Nullable.GetUnderlyingType(type)) != null)
            {
                type = baseType;
            }

            if (type == typeof (int) || type == typeof (int?))
            {
                return (value => NumberContract.CreateInt((string) value));
            }

            if (type == typeof (long) || type == typeof (long?))
            {
                return (value => NumberContract.CreateLong((string) value));
            }

            if (type == typeof (bool) || type == typeof (bool?))
            {
                return (value => BoolContract.CreateBool(value));
            }

            // Enums are value types, so this test must come before the IsValueType fallback.
            if (type.IsEnum)
            {
                return (value => EnumContract.CreateEnum(type, (string) value));
            }

            if (type == typeof (string))
            {
                return (value => StringContract.CreateString(value));
            }

            if (type == typeof (char))
            {
                return (value => StringContract.CreateChar(value));
            }

            if (type == typeof (Guid) || type == typeof (Guid?))
            {
                return (value => GuidContract.CreateGuid((string) value));
            }

            if (type == typeof (DateTime) || type == typeof (DateTime?))
            {
                return (value => DateTimeContract.CreateDateTime((string) value));
            }

            if (type == typeof (TimeSpan) || type == typeof (TimeSpan?))
            {
                return (value => DateTimeContract.CreateTimeSpan((string) value));
            }

            // Fallback for the remaining value types such as double or decimal, converted with the
            // invariant culture so a string value like "1.5" becomes 1.5 whatever the current
            // culture is.
            if (type.IsValueType)
            {
                return (value => Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }

            if (type == typeof (TextBuffer))
            {
                return (value => StringContract.CreateTextBuffer(value));
            }

            // char[] and byte[] are read from string forms, byte[] as Base64, so both must be
            // tested before the general IsArray branch.
            if (type == typeof (char[]))
            {
                return (value => StringContract.CreateCharArray(value));
            }

            if (type == typeof (byte[]))
            {
                return (value => Convert.FromBase64String((string) value));
            }

            // The reader is expected to hand arrays over as an ArrayList, and each element goes
            // through the element type's handler.
            if (type.IsArray)
            {
                baseType = type.GetElementType();
                var itemHandler = GetTypeHandlerImpl(baseType);
                return value => CollectionContract.CreateArray((ArrayList) value, itemHandler);
            }

            // Generic arguments, or null for a non-generic type; only the first is used as the
            // item type below.
            var types = type.IsGenericType ? type.GetGenericArguments() : null;

            // The bare IDictionary interface is realized as Dictionary<object, object>.
            if (type == typeof (IDictionary))
            {
                var realizableType = typeof (Dictionary<object, object>);

                return DictionaryContract.MakeDictionaryParser(realizableType);
            }

            // Dictionaries must be matched before the IList/ICollection branch, because
            // IDictionary derives from ICollection and a Hashtable would otherwise be parsed as a
            // list.
            if (typeof (IDictionary).IsAssignableFrom(type))
            {
                return DictionaryContract.MakeDictionaryParser(type);
            }

            // Only these exact non-generic interfaces are realized as ArrayList; a generic
            // interface such as IEnumerable<T> does not match here.
            if (type == typeof (IList) || type == typeof (ICollection) || type == typeof (IEnumerable))
            {
                var realizableType = typeof (ArrayList);

                return CollectionContract.MakeListParser(realizableType);
            }

            if (typeof (IList).IsAssignableFrom(type) || typeof (ICollection).IsAssignableFrom(type))
            {
                // A non-generic collection gets an adder for object items and no item handler.
                if (types == null)
                {
                    return CollectionContract.MakeCollectionParser(type, GetItemAdder(type, typeof (object)));
                }

                // The first generic argument is taken as the item type; for List<int> that is int,
                // whose handler comes from the Impl cache in case it is still being built.
                var itemType = types[0];
                var itemHandler = GetTypeHandlerImpl(itemType);

                var adder = GetItemAdder(type, itemType);

                return CollectionContract.MakeCollectionParser(type, adder, itemHandler);
            }

            // Interfaces and abstract classes that matched none of the branches above,
            // IEnumerable<T> among them, have no type to create and are rejected.
            if (type.IsInterface || type.IsAbstract)
            {
                throw new JsonException("Unable to generate JSON parser for interface or abstract type " + type.FullName);
            }

            // Only concrete reference types reach this point, since every value type returned
            // earlier.
            return ObjectContract.MakeObjectParser(type);
        }

        /// <summary>
        /// Builds the name-to-setter map used when reading an object, and refuses value types
        /// outright. Fields are scanned first, then writable properties, and a JSON name used twice
        /// across both, for instance a field and a property both mapped to "id", throws
        /// JsonException. The map is cached only once complete, so a failure leaves nothing cached.
        /// </summary>
        public static Dictionary<string, Setter> GetSetters(Type type)
        {
            if (type.IsValueType)
            {
                throw new JsonException("Unable to generate setter for value type " + type.FullName);
            }

            Dictionary<string, Setter> cachedSetters;
            var typeToSetters = JsonMain.IgnoreNames ? TypeToSettersSkipNames : TypeToSetters;
            if (typeToSetters.TryGetValue(type, out cachedSetters))
            {
                return cachedSetters;
            }

            var setters = new Dictionary<string, Setter>();

            // Public and non-public instance members are scanned, but only those FilterField
            // accepts get a setter.
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var field in fields)
            {
                SerializationConstraints constraints;
                string[] tags;
                var name = FilterField(field, out constraints, out tags);
                if (name == null)
                    continue;

                if (setters.ContainsKey(name))
                {
                    // Ambiguous JSON and/or CLR name
                    throw new JsonException(
                        String.Format("Found ambigous JSON name '{0}' in the type {1} on field setter generation",
                                      name, type.FullName));
                }

                // The member's handler comes from GetTypeHandler, so building setters can in turn
                // build handlers for the member types.
                var setter = new Setter
                                 {
                                     Handler = GetTypeHandler(field.FieldType),
                                     Set = CodeGenUtils.MakeFieldSetter(type, field)
                                 };

                setters.Add(name, setter);
            }

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var property in properties)
            {
                if (!property.CanWrite)
                    continue;
                
                SerializationConstraints constraints;
                string[] tags;
                var name = FilterProperty(property, true, out constraints, out tags);
                if (name == null)
                    continue;

                if (setters.ContainsKey(name))
                {
                    // Ambiguous JSON and/or CLR name
                    throw new JsonException(
                        String.Format("Found ambigous JSON name '{0}' in the type {1} on property setter generation",
                                      name, type.FullName));
                }

                var setter = new Setter
                                 {
                                     Handler = GetTypeHandler(property.PropertyType),
                                     Set = CodeGenUtils.MakePropertySetter(type, property)
                                 };

                setters.Add(name, setter);
            }

            typeToSetters.TryAdd(type, setters);
            return setters;
        }

        /// <summary>
        /// Builds the ordered getter list used when writing an object, fields first and then
        /// readable properties. With no skip rules active in ConstrainedSerializationContext the
        /// list is cached per type; otherwise the current constraints for the type become the cache
        /// key, so one type can have several getter lists.
        /// </summary>
        internal static List<Getter> GetGetters(Type type)
        {
            if (type.IsValueType)
            {
                throw new JsonException("Unable to generate getter for value type " + type.FullName);
            }

            var typeToGetters = JsonMain.IgnoreNames ? TypeToGettersSkipNames : TypeToGetters;

            List<Getter> cachedGetters;
            SerializationConstraints constraints = null;

            if (!ConstrainedSerializationContext.IsAnythingSkipped())
            {
                if (typeToGetters.TryGetValue(type, out cachedGetters))
                {
                    return cachedGetters;
                }
            }
            else
            {
                constraints = ConstrainedSerializationContext.GetCurrentConstraints(type);

                if (ConstrainedKeyToGetters.TryGetValue(constraints, out cachedGetters))
                {
                    return cachedGetters;
                }
            }

            var getters = new List<Getter>();
            var registeredNames = new HashSet<string>();

            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var field in fields)
            {
                SerializationConstraints constr;
                string[] tags;
                var name = FilterField(field, out constr, out tags);
                if (name == null)
                    continue;

                // A skipped key is tested only when the JSON name differs from the CLR name; a
                // member whose JSON name equals its CLR name is not checked against skipped keys
                // here.
                if (field.Name != name && ConstrainedSerializationContext.IsKeySkipped(name))
                {
                    continue;
                }

                // Members without Tags are never dropped by tag rules.
                if (tags != null && ConstrainedSerializationContext.IsTagsSkipped(tags))
                {
                    continue;
                }

                // HashSet.Add returns false on a repeated name, which catches clashes between two
                // fields as well as between a field and a property below.
                if (!registeredNames.Add(name))
                {
                    // Ambiguous JSON and/or CLR name
                    throw new JsonException(
                        String.Format("Found ambigous JSON name '{0}' in the type {1} on field getter generation",
                                      name, type.FullName));
                }

                // Both an untyped Get and a typed GetT accessor are generated, and the member's
                // own constraints from its JsonAttribute are kept on the getter.
                var getter = new Getter
                                 {
                                     Name = name,
                                     Type = field.FieldType,
                                     Get = CodeGenUtils.MakeFieldGetter(type, field),
                                     GetT = CodeGenUtils.MakeFieldGetterT(type, field),
                                     SerializationConstraints = constr
                                 };

                getters.Add(getter);
            }

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var property in properties)
            {
                if (!property.CanRead)
                    continue;

                SerializationConstraints constr;
                string[] tags;
                var name = FilterProperty(property, false, out constr, out tags);
                if (name == null)
                    continue;

                if (property.Name != name && ConstrainedSerializationContext.IsKeySkipped(name))
                {
                    continue;
                }

                if (tags != null && ConstrainedSerializationContext.IsTagsSkipped(tags))
                {
                    continue;
                }

                if (!registeredNames.Add(name))
                {
                    // Ambiguous JSON and/or CLR name
                    throw new JsonException(
                        String.Format("Found ambigous JSON name '{0}' in the type {1} on property getter generation",
                                      name, type.FullName));
                }

                var getter = new Getter
                                 {
                                     Name = name,
                                     Type = property.PropertyType,
                                     Get = CodeGenUtils.MakePropertyGetter(type, property),
                                     GetT = CodeGenUtils.MakePropertyGetterT(type, property),
                                     SerializationConstraints = constr
                                 };
                
                getters.Add(getter);
            }

            // The list goes to whichever cache the lookup at the top consulted, keyed by
            // constraints or by type.
            if (constraints != null)
            {
                ConstrainedKeyToGetters.TryAdd(constraints, getters);
            }
            else
            {
                typeToGetters.TryAdd(type, getters);
            }
            return getters;
        }

        /// <summary>
        /// Returns the JSON name for a field, or null to leave it out. Membership is opt-in: a
        /// field needs a JsonAttribute, and JsonSkipAttribute overrides it. Attributes are looked
        /// up with inherit set, and only the first JsonAttribute is read. Example:
        /// [Json(PropertyName = "id")] on field Id yields "id", or "Id" while JsonMain.IgnoreNames
        /// is set.
        /// </summary>
        private static string FilterField(FieldInfo f, out SerializationConstraints constraints, out string[] tags)
        {
            constraints = null;
            tags = null;
            if (f.GetCustomAttributes(typeof (JsonSkipAttribute), true).Length > 0)
            {
                return null;
            }

            var attribs = f.GetCustomAttributes(typeof (JsonAttribute), true);
            if (attribs.Length > 0)
            {
                var attrib = (JsonAttribute) attribs[0];
                constraints = BuildConstraints(f.FieldType, attrib);
                tags = BuildTags(attrib);
                return (attrib.PropertyName != null && !JsonMain.IgnoreNames) ? attrib.PropertyName : f.Name;
            }
            return null;
        }

        /// <summary>
        /// Applies the FilterField rules to a property: JsonSkipAttribute or a missing
        /// JsonAttribute excludes it, and the name is PropertyName unless that is null or names are
        /// ignored.
        /// </summary>
        private static string FilterProperty(PropertyInfo p, bool set, out SerializationConstraints constraints, out string[] tags)
        {
            constraints = null;
            tags = null;
            if (p.GetCustomAttributes(typeof(JsonSkipAttribute), true).Length > 0)
            {
                return null;
            }

            var attribs = p.GetCustomAttributes(typeof(JsonAttribute), true);
            if (attribs.Length > 0)
            {
                var attrib = (JsonAttribute)attribs[0];
                constraints = BuildConstraints(p.PropertyType, attrib);
                tags = BuildTags(attrib);
                return (attrib.PropertyName != null && !JsonMain.IgnoreNames) ? attrib.PropertyName : p.Name;
            }
            return null;
        }

        /// <summary>
        /// Constraints exist only when SkipKeys or SkipTags is set; an attribute carrying SkipDepth
        /// alone yields null, so no constraints are attached.
        /// </summary>
        private static SerializationConstraints BuildConstraints(Type type, JsonAttribute attribute)
        {
            if (attribute.SkipKeys != null || attribute.SkipTags != null)
            {
                return new SerializationConstraints(type, attribute.SkipKeys, attribute.SkipTags, attribute.SkipDepth);
            }
            return null;
        }

        /// <summary>
        /// Example: Tags = " a, ,b" splits into " a", " ", "b", trims to "a", "", "b" and drops the
        /// empty entry, giving ["a", "b"].
        /// </summary>
        private static string[] BuildTags(JsonAttribute attribute)
        {
            if (attribute.Tags != null)
            {
                var tagString = attribute.Tags.Split(',');
                return tagString.Select(s => s.Trim()).Where(s => s != string.Empty).ToArray();
            }
            return null;
        }
    }
}
