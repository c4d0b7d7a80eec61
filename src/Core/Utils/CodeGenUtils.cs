using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Json.Core.Utils
{
    /// <summary>
    /// Makes the delegates that TypeUtils caches per type.
    /// </summary>
    internal static class CodeGenUtils
    {
        /// <summary>
        /// Needs a public parameterless constructor; without one this throws when it is made, not
        /// when it is called.
        /// </summary>
        public static GenericCreator MakeCreator(Type type)
        {
            return Expression.Lambda<GenericCreator>(Expression.Convert(Expression.New(type), typeof(object))).Compile();
        }

        /// <summary>
        /// Uses the collection's one-argument Add, or Push or Enqueue where it has none, so that a
        /// Stack written in push order is read back with the same top.
        /// </summary>
        public static GenericItemAdder MakeItemAdder(Type collection, Type item)
        {
            var types = new[] { item };
            var add = collection.GetMethod("Add", types) ?? collection.GetMethod("Push", types) ?? collection.GetMethod("Enqueue", types);
            if (add == null)
            {
                throw new JsonException("No Add, Push or Enqueue method taking " + item.FullName + " in " + collection.FullName);
            }

            return (target, value) => add.Invoke(target, new[] { value });
        }

        public static GenericSetter MakeFieldSetter(Type type, FieldInfo field)
        {
            return field.SetValue;
        }

        public static GenericSetter MakePropertySetter(Type type, PropertyInfo property)
        {
            return property.SetValue;
        }

        public static GenericGetter MakeFieldGetter(Type type, FieldInfo field)
        {
            return field.GetValue;
        }

        public static GenericGetter MakePropertyGetter(Type type, PropertyInfo property)
        {
            return property.GetValue;
        }

        public static GenericGetter MakeFieldGetterT(Type type, FieldInfo field)
        {
            return MakeGetterT(type, target => Expression.Field(target, field));
        }

        public static GenericGetter MakePropertyGetterT(Type type, PropertyInfo property)
        {
            return MakeGetterT(type, target => Expression.Property(target, property));
        }

        private static GenericGetter MakeGetterT(Type type, Func<Expression, Expression> member)
        {
            var obj = Expression.Parameter(typeof(object), "obj");
            var value = member(Expression.Convert(obj, type));
            return Expression.Lambda<GenericGetter>(Expression.Convert(value, typeof(object)), obj).Compile();
        }
    }
}
