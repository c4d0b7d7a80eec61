using System;
using System.Collections;
using Json.Core.Utils;

namespace Json.Core.Contracts {
    public static class CollectionContract
    {
        /// <summary>
        /// Each item of the reader's list goes through the element type's handler.
        /// </summary>
        public static Array CreateArray(ArrayList list, TypeHandler item)
        {
            var array = Array.CreateInstance(item.Type, list.Count);
            for (var i = 0; i < list.Count; i++) {
                array.SetValue(TypeUtils.Cast(item, list[i]), i);
            }
            return array;
        }

        /// <summary>
        /// For IList, ICollection and IEnumerable: the reader's ArrayList of raw items.
        /// </summary>
        public static GenericParser MakeListParser(Type type)
        {
            return value => (ArrayList)value;
        }

        /// <summary>
        /// For non-generic collections: the raw items are added as the reader gives them.
        /// </summary>
        public static GenericParser MakeCollectionParser(Type type, GenericItemAdder adder)
        {
            return MakeCollectionParser(type, adder, null);
        }

        /// <summary>
        /// The item handler's Parse is read only when parsing, since it may still be in the making
        /// while this parser is built.
        /// </summary>
        public static GenericParser MakeCollectionParser(Type type, GenericItemAdder adder, TypeHandler item)
        {
            var creator = TypeUtils.GetCreator(type);
            return value => {
                var collection = creator();
                foreach (var raw in (ArrayList)value) {
                    adder(collection, item == null ? raw : TypeUtils.Cast(item, raw));
                }
                return collection;
            };
        }
    } // class CollectionContract
}
