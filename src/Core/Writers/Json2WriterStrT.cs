/*
 * Serializes objects to JSON text in a StringBuilder by picking one writer delegate per type and
 * keeping it in static maps, so later calls skip generation. Write(object) writes null itself and
 * dispatches on the runtime type. Write<T> dispatches on T through a wrapper that writes null for
 * nullable and reference types. Both paths end in GetRawWriter, which builds writers under one
 * lock. It keys its caches by type, split by JsonMain.IgnoreNames, or by the current serialization
 * constraints when the constraint context reports skipped items.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Json.Core.Contracts;
using Json.Core.Utils;

namespace Json.Core.Writers
{
    /// <summary>
    /// The json writer class is used to serialize objects to string builder
    /// </summary>
    public class Json2WriterStrT
    {
        /// <summary>
        /// Output buffer shared by every Write call on this instance; nothing in this class clears
        /// it, so successive calls append.
        /// </summary>
        public readonly StringBuilder Json;

        /// <summary>
        /// The json writer constructor
        /// </summary>
        public Json2WriterStrT(StringBuilder sb = null)
        {
            // A passed-in builder is written into, so callers can serialize into text they already
            // hold; null gets a fresh builder.
            Json = sb ?? new StringBuilder();
        }

        /// <summary>
        /// Serializes an object to JSON representation
        /// </summary>
        /// <param name="obj">object to be serialized</param>
        /// <returns>object in JSON string</returns>
        public StringBuilder Serialize( object obj )
        {
            // Returns the same builder it wrote into, so its contents include anything written
            // there before.
            Write( obj );

            return Json;
        }

        public void Write( object obj )
        {
            // Null is written here because there is no runtime type to look a writer up by.
            if( obj == null )
            {
                NullContract.WriteStr( Json );
                return;
            }

            // obj is non-null here, so the raw writer for its actual type is used without a null
            // wrapper.
            Action<StringBuilder, object> writer = GetObjWriter( obj.GetType() );
            writer.Invoke( Json, obj );
        }

        public void Write<T>( T obj )
        {
            // The writer follows T, not the value: Write<object>("a") uses the writer built for
            // System.Object, and Write<int?>(null) goes through the nullable wrapper that emits
            // null.
            Action<StringBuilder, object> writer = GetWriter( typeof( T ) );
            writer.Invoke( Json, obj );
        }

        /// <summary>
        /// Cache for GetWriter; the second map is used when JsonMain.IgnoreNames is set, keeping
        /// writers made under the two settings apart.
        /// </summary>
        static readonly ConcurrentDictionaryCustom<Type, object> TypeToWriter = new ConcurrentDictionaryCustom<Type, object>();
        static readonly ConcurrentDictionaryCustom<Type, object> TypeToWriterSkipNames = new ConcurrentDictionaryCustom<Type, object>();

        public static Action<StringBuilder, object> GetWriter( Type type )
        {
            object writerObj;
            ConcurrentDictionaryCustom<Type, object> dict = JsonMain.IgnoreNames ? TypeToWriterSkipNames : TypeToWriter;
            if( dict.TryGetValue( type, out writerObj ) )
                return ( Action<StringBuilder, object> )writerObj;

            // On a miss the writer is built, offered to the cache and returned either way.
            writerObj = MakeWriter( type );
            dict.TryAdd( type, writerObj );
            return ( Action<StringBuilder, object> )writerObj;
        }

        static Action<StringBuilder, object> MakeWriter( Type type )
        {
            // Nullable<T> is tested first because it is a value type whose boxed value can still
            // be null.
            Type underlyingType = Nullable.GetUnderlyingType( type );
            if( underlyingType != null )
                return MakeWriter_Nullable( type, underlyingType );

            // Reference types get a null-checking wrapper; a non-nullable value type cannot be
            // null once boxed, so it uses the raw writer directly.
            if( !type.IsValueType )
                return MakeWriter_Class( type );

            return GetRawWriter( type );
        }

        static Action<StringBuilder, object> MakeWriter_Nullable( Type nullableType, Type underlyingType )
        {
            if( !underlyingType.IsValueType )
                throw new Exception( "should be value type" );

            // A boxed int? that has a value is a boxed int, so the underlying type's raw writer
            // fits.
            var writer = GetRawWriter( underlyingType );

            // The wrapper writes null for a null box and otherwise delegates to the raw writer.
            return ( json, obj ) =>
            {
                if( obj != null )
                {
                    writer.Invoke( json, obj );
                    return;
                }

                NullContract.WriteStr( json );
            };
        }

        static Action<StringBuilder, object> MakeWriter_Class( Type type )
        {
            if( type.IsValueType )
                throw new Exception( "should be class" );

            var writer = GetRawWriter( type );

            return ( json, obj ) =>
            {
                if( obj != null )
                {
                    writer.Invoke( json, obj );
                    return;
                }

                NullContract.WriteStr( json );
            };
        }

        /// <summary>
        /// Cache for Write(object), keyed by runtime type and split by JsonMain.IgnoreNames like
        /// the GetWriter cache.
        /// </summary>
        static readonly ConcurrentDictionaryCustom<Type, Action<StringBuilder, object>> TypeToObjWriter = new ConcurrentDictionaryCustom<Type, Action<StringBuilder, object>>();
        static readonly ConcurrentDictionaryCustom<Type, Action<StringBuilder, object>> TypeToObjWriterSkipNames = new ConcurrentDictionaryCustom<Type, Action<StringBuilder, object>>();

        static Action<StringBuilder, object> GetObjWriter( Type type )
        {
            Action<StringBuilder, object> writer;
            ConcurrentDictionaryCustom<Type, Action<StringBuilder, object>> dict = JsonMain.IgnoreNames ? TypeToObjWriterSkipNames : TypeToObjWriter;
            if( dict.TryGetValue( type, out writer ) )
                return writer;

            writer = MakeObjRootWriter( type );
            dict.TryAdd( type, writer );
            return writer;
        }

        static Action<StringBuilder, object> MakeObjRootWriter( Type type )
        {
            // No null wrapper is added because Write(object) has already written null.
            return GetRawWriter( type );
        }

        /// <summary>
        /// Serializes writer generation; C# locks are reentrant, so a GetRawWriter call made during
        /// generation on the same thread does not block.
        /// </summary>
        static readonly object WriterMakerLock = new object();

        /// <summary>
        /// Touched only under WriterMakerLock; these maps can hold a placeholder for a type whose
        /// writer is still being built, which the published maps never do.
        /// </summary>
        static readonly Dictionary<Type, object> TypeToRawWriterImpl = new Dictionary<Type, object>();
        static readonly Dictionary<Type, object> TypeToRawWriterSkipNamesImpl = new Dictionary<Type, object>();
        /// <summary>
        /// Published writers, read without the lock; a type is added here only once its writer is
        /// fully built.
        /// </summary>
        static readonly ConcurrentDictionaryCustom<Type, object> TypeToRawWriter = new ConcurrentDictionaryCustom<Type, object>();
        static readonly ConcurrentDictionaryCustom<Type, object> TypeToRawWriterSkipNames = new ConcurrentDictionaryCustom<Type, object>();
        /// <summary>
        /// The same private and published pair, keyed by the current serialization constraints
        /// instead of by type when the constraint context reports skipped items.
        /// </summary>
        static readonly Dictionary<SerializationConstraints, object> TypeToConstrainedWriterImpl = new Dictionary<SerializationConstraints, object>();
        static readonly ConcurrentDictionaryCustom<SerializationConstraints, object> TypeToConstrainedWriter = new ConcurrentDictionaryCustom<SerializationConstraints, object>();

        public static Action<StringBuilder, object> GetRawWriter( Type type )
        {
            object writerObj;

            SerializationConstraints constraints = null;

            var keyToWriter = JsonMain.IgnoreNames ? TypeToRawWriterSkipNames : TypeToRawWriter;

            var writerImplMap = JsonMain.IgnoreNames ? TypeToRawWriterSkipNamesImpl : TypeToRawWriterImpl;

            // Lock-free fast path: the key is the type alone, or the constraints object
            // GetCurrentConstraints returns for this type when anything is skipped.
            if( !ConstrainedSerializationContext.IsAnythingSkipped() )
            {
                if( keyToWriter.TryGetValue( type, out writerObj ) )
                    return ( Action<StringBuilder, object> )writerObj;
            }
            else
            {
                constraints = ConstrainedSerializationContext.GetCurrentConstraints( type );
                if( TypeToConstrainedWriter.TryGetValue( constraints, out writerObj ) )
                    return ( Action<StringBuilder, object> )writerObj;
            }

            lock( WriterMakerLock )
            {
                // Checked again under the lock because another thread may have published the
                // writer while this one waited.
                if( constraints == null )
                {
                    if( keyToWriter.TryGetValue( type, out writerObj ) )
                        return ( Action<StringBuilder, object> )writerObj;
                }
                else
                {
                    if( TypeToConstrainedWriter.TryGetValue( constraints, out writerObj ) )
                        return ( Action<StringBuilder, object> )writerObj;
                }

                try
                {
                    if( constraints == null )
                    {
                        // Reached only after the published map missed, so an entry here is the
                        // placeholder of a generation still running on this thread. Returning it
                        // lets a type that refers to itself get a writer without recursing
                        // forever.
                        if( writerImplMap.TryGetValue( type, out writerObj ) )
                            return ( Action<StringBuilder, object> )writerObj;
                    }
                    else
                    {
                        if( TypeToConstrainedWriterImpl.TryGetValue( constraints, out writerObj ) )
                            return ( Action<StringBuilder, object> )writerObj;
                    }

                    Action<StringBuilder, object> rawWriter = null;
                    // Placeholder that resolves the real writer lazily. On its first call after
                    // generation has finished, GetRawWriter returns the published writer, which is
                    // kept in rawWriter for later calls.
                    Action<StringBuilder, object> writerInvoker = ( sb, v ) => ( rawWriter ?? ( rawWriter = GetRawWriter( type ) ) ).Invoke( sb, v );
                    if( constraints == null )
                    {
                        // Registered before generation so that a nested request for the same type
                        // inside MakeRawWriter finds it.
                        writerImplMap.Add( type, writerInvoker );
                    }
                    else
                    {
                        TypeToConstrainedWriterImpl.Add( constraints, writerInvoker );
                    }

                    writerObj = MakeRawWriter( type );

                    if( constraints == null )
                    {
                        // The placeholder is replaced and the real writer published; writers built
                        // during generation keep the placeholder, which forwards to this one.
                        writerImplMap[type] = writerObj;
                        keyToWriter.TryAdd( type, writerObj );
                    }
                    else
                    {
                        TypeToConstrainedWriterImpl[constraints] = writerObj;
                        TypeToConstrainedWriter.SetValue( constraints, writerObj );
                    }

                    return ( Action<StringBuilder, object> )writerObj;
                }
                catch
                {
                    // On failure the placeholder is removed. Left behind, a later lookup would
                    // return it, and invoking it would resolve to the placeholder itself and call
                    // itself without end.
                    if( constraints == null )
                    {
                        writerImplMap.Remove( type );
                    }
                    else
                    {
                        TypeToConstrainedWriterImpl.Remove( constraints );
                    }
                    // Rethrows the original exception with its stack intact.
                    throw;
                }
            }
        }

        static Action<StringBuilder, object> MakeRawWriter( Type type )
        {
            // Nullable types are rejected; MakeWriter unwraps them and passes the underlying type
            // here.
            if( Nullable.GetUnderlyingType( type ) != null )
                throw new ArgumentException( "Nullable type must be processed by JSON non raw writer" );

            Action<StringBuilder, object> writer = null;

            try
            {
                // Order matters: string, char[] and byte[] implement IEnumerable, and IDictionary
                // extends it, so each is tested before the IEnumerable branch. The eight integer
                // types share one writer, as do double and float, and the dictionary branch
                // returns its writer directly.
                if( type == typeof( string ) )
                    writer = StringContract.WriteStringStr;

                else if( type == typeof( char[] ) )
                    writer = StringContract.WriteCharArrayStr;

                else if( type == typeof( Buffers.TextBuffer ) )
                    writer = StringContract.WriteTextBufferStr;

                else if( type == typeof( char ) )
                    writer = StringContract.WriteCharStr;

                else if( type == typeof( Guid ) )
                    writer = GuidContract.WriteStr;

                else if( type == typeof( bool ) )
                    writer = BoolContract.WriteStr;

                else if( type == typeof( int )
                    || type == typeof( long )
                    || type == typeof( byte )
                    || type == typeof( short )
                    || type == typeof( sbyte )
                    || type == typeof( ushort )
                    || type == typeof( uint )
                    || type == typeof( ulong ) )
                    writer = NumberContract.WriteIntStr<object>;

                else if( type == typeof( double )
                    || type == typeof( float ) )
                    writer = NumberContract.WriteDoubleStr<object>;

                else if( type == typeof( decimal ) )
                    writer = NumberContract.WriteDecimalStr;

                else if( type == typeof( DateTime ) )
                    writer = DateTimeContract.WriteStr;

                else if( type == typeof( TimeSpan ) )
                    writer = DateTimeContract.WriteTimeSpanStr;

                else if( type.IsEnum )
                    writer = EnumContract.WriteEnumStr;
                
                else if( type == typeof(byte[]) )
                    writer = ArrayContract.WriteStr;

                else if( typeof( System.Collections.IDictionary ).IsAssignableFrom( type ) )
                    return DictionaryContract.MakeWriterStr( type );

                else if( typeof( System.Collections.IEnumerable ).IsAssignableFrom( type ) )
                    writer = ArrayContract.MakeWriterStr( type );

                else if( type.IsClass )
                    writer = ObjectContract.MakeWriterStr( type );
            }
            catch( Exception ex )
            {
                // Errors while building a contract writer are wrapped with the type name and the
                // inner exception's text; the unsupported-type error below is thrown outside the
                // try, so it is not wrapped twice.
                throw new JsonException( string.Format( "Unexpected error during JSON writer generation for type {0}:\r\n{1}", type.FullName, ex ), ex );
            }

            // Reached when no branch matched, for example a user-defined struct that is not an
            // enum and does not implement IEnumerable.
            if( writer == null )
                throw new JsonException( "Unable to generate JSON writer for unsupported type " + type.FullName, null );

            return writer;
        }
    }
}
