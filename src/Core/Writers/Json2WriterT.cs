/*
 * Serializes objects to JSON in a TextBuffer using the same dispatch as the StringBuilder writer.
 * Write(object) writes null itself and picks a writer by runtime type, while Write<T> picks one by
 * T, with a null-writing wrapper for nullable and reference types. Writers are built on first use
 * and kept in static maps split by JsonMain.IgnoreNames, or keyed by the current serialization
 * constraints when the constraint context reports skipped items. No lock is taken and no
 * placeholder is registered, so two threads that miss at the same moment may each build a writer.
 */
using System;

using Json.Buffers;
using Json.Core.Contracts;
using Json.Core.Utils;

namespace Json.Core.Writers
{
	public class Json2WriterT
    {
		/// <summary>
		/// Output buffer shared by every Write on this instance; nothing in this class clears it
		/// between calls.
		/// </summary>
		public readonly TextBuffer Json;

		public Json2WriterT( TextBuffer buf = null )
		{
			// A supplied buffer is written into; null gets a new one.
			Json = buf ?? new TextBuffer( 0 );
		}

		public TextBuffer Serialize( object obj )
		{
			Write( obj );
			// Returns the buffer instance itself, not a copy of its content.
			return Json;
		}

		public void Write( object obj )
		{
			if( obj == null )
			{
				NullContract.Write( Json );
				return;
			}

			// obj is non-null here, so the runtime type's raw writer is used with no null wrapper.
			Action<TextBuffer, object> writer = GetObjWriter( obj.GetType() );
			writer.Invoke( Json, obj );
		}

		public void Write<T>( T obj )
		{
            // The writer follows T, not the value: Write<int?>(null) gets the nullable wrapper and
            // writes null, while Write<object>(x) uses the writer built for System.Object whatever
            // x is.
            Action<TextBuffer, object> writer = GetWriter( typeof( T ) );
            writer.Invoke( Json, obj );
        }

		static readonly ConcurrentDictionaryCustom<Type, object> TypeToWriter = new ConcurrentDictionaryCustom<Type, object>();
        static readonly ConcurrentDictionaryCustom<Type, object> TypeToWriterSkipNames = new ConcurrentDictionaryCustom<Type, object>();
		/// <summary>
		/// Used by GetWriter instead of the type-keyed maps when the constraint context reports
		/// skipped items; it is keyed by the constraints object alone.
		/// </summary>
		static readonly ConcurrentDictionaryCustom<SerializationConstraints, object> ConstrainedKeyToWriter = new ConcurrentDictionaryCustom<SerializationConstraints, object>();

		public static Action<TextBuffer, object> GetWriter( Type type )
		{
			object writerObj;

            SerializationConstraints constraints = null;
            var keyToWriter = JsonMain.IgnoreNames ? TypeToWriterSkipNames : TypeToWriter;

			// The cache key is the type, or the constraints GetCurrentConstraints returns for it
			// when anything is skipped.
			if( !ConstrainedSerializationContext.IsAnythingSkipped() )
            {
                if( keyToWriter.TryGetValue( type, out writerObj ) )
                    return ( Action<TextBuffer, object> )writerObj;
            }
            else
            {
                constraints = ConstrainedSerializationContext.GetCurrentConstraints( type );
                if( ConstrainedKeyToWriter.TryGetValue( constraints, out writerObj ) )
                    return ( Action<TextBuffer, object> )writerObj;
            }

			// Built on each miss and returned whether or not the add stores it.
			writerObj = MakeWriter( type );
            if( constraints == null )
            {
                keyToWriter.TryAdd( type, writerObj );
            }
            else
            {
                ConstrainedKeyToWriter.TryAdd( constraints, writerObj );
            }
			return ( Action<TextBuffer, object> )writerObj;
		}

		static Action<TextBuffer, object> MakeWriter( Type type )
		{
			// Nullable<T> is tested before IsValueType because it is a value type whose box can be
			// null; a boxed int? with a value is a boxed int, so the underlying type's raw writer
			// fits.
			if( Nullable.GetUnderlyingType( type ) != null )
				return MakeWriter_Nullable( type );

			// A non-nullable value type cannot be null once boxed, so it needs no null wrapper.
			if( !type.IsValueType )
				return MakeWriter_Class( type );

			return GetRawWriter( type );
		}

		static Action<TextBuffer, object> MakeWriter_Nullable( Type type )
		{
			Type underlyingType = Nullable.GetUnderlyingType( type );
			if( !underlyingType.IsValueType )
				throw new Exception( "should be value type" );

			var writer = GetRawWriter( underlyingType );

			// Writes null for a null box and otherwise delegates to the underlying type's raw
			// writer.
			return ( json, obj ) =>
			{
				if( obj != null )
				{
					writer.Invoke( json, obj );
					return;
				}
				NullContract.Write( json );
			};
		}

		static Action<TextBuffer, object> MakeWriter_Class( Type type )
		{
			if( type.IsValueType )
				throw new Exception( "Should be class" );

			var writer = GetRawWriter( type );

			return ( json, obj ) =>
			{
				if( obj != null )
				{
					writer.Invoke( json, obj );
					return;
				}

				NullContract.Write( json );
			};
		}

		/// <summary>
		/// Cache for Write(object), keyed by runtime type and split by JsonMain.IgnoreNames only.
		/// </summary>
		static readonly ConcurrentDictionaryCustom<Type, Action<TextBuffer, object>> TypeToObjWriter = new ConcurrentDictionaryCustom<Type, Action<TextBuffer, object>>();
		static readonly ConcurrentDictionaryCustom<Type, Action<TextBuffer, object>> TypeToObjWriterSkipNames = new ConcurrentDictionaryCustom<Type, Action<TextBuffer, object>>();

		static Action<TextBuffer, object> GetObjWriter( Type type )
		{
			Action<TextBuffer, object> writer;

            var objDict = JsonMain.IgnoreNames ? TypeToObjWriterSkipNames : TypeToObjWriter;

			if( objDict.TryGetValue( type, out writer ) )
				return writer;

			writer = MakeObjRootWriter( type );
            objDict.TryAdd( type, writer );

			return writer;
		}

		static Action<TextBuffer, object> MakeObjRootWriter( Type type )
		{
			// Root writers are raw writers because Write(object) has already written null.
			return GetRawWriter( type );
		}

		static readonly ConcurrentDictionaryCustom<Type, object> TypeToRawWriterImpl = new ConcurrentDictionaryCustom<Type, object>();
		static readonly ConcurrentDictionaryCustom<Type, object> TypeToRawWriter = new ConcurrentDictionaryCustom<Type, object>();
		static readonly ConcurrentDictionaryCustom<Type, object> TypeToRawWriterSkipNames = new ConcurrentDictionaryCustom<Type, object>();
		static readonly ConcurrentDictionaryCustom<SerializationConstraints, object> TypeToConstrainedWriter = new ConcurrentDictionaryCustom<SerializationConstraints, object>();

		public static Action<TextBuffer, object> GetRawWriter( Type type )
        {
            object writerObj;
			SerializationConstraints constraints = null;

			var keyToWriter = JsonMain.IgnoreNames ? TypeToRawWriterSkipNames : TypeToRawWriter;
			// Same key choice as GetWriter: the type alone, or the current constraints when
			// anything is skipped.
			if( !ConstrainedSerializationContext.IsAnythingSkipped() )
			{
                if( keyToWriter.TryGetValue( type, out writerObj ) )
                    return ( Action<TextBuffer, object> )writerObj;
			}
			else
			{
				constraints = ConstrainedSerializationContext.GetCurrentConstraints( type );
                if( TypeToConstrainedWriter.TryGetValue( constraints, out writerObj ) )
                    return ( Action<TextBuffer, object> )writerObj;
			}

            // No lock here: concurrent misses may each generate a writer, and each caller gets the
            // one it built.
            writerObj = MakeRawWriter( type );
			if( constraints != null )
			{
                TypeToConstrainedWriter.TryAdd( constraints, writerObj );
			}
			else
			{
                keyToWriter.TryAdd( type, writerObj );
            }
            return ( Action<TextBuffer, object> )writerObj;
        }


        static Action<TextBuffer, object> MakeRawWriter( Type type )
        {
            // Nullable types are rejected; MakeWriter unwraps them before calling here.
            if( Nullable.GetUnderlyingType( type ) != null )
                throw new ArgumentException( "Nullable type must be processed by JSON non raw writer" );

            Action<TextBuffer, object> writer = null;

            // Branch order matters: string, char[] and byte[] implement IEnumerable and
            // IDictionary extends it, so they are tested before the IEnumerable branch. The eight
            // integer types share one writer, as do double and float.
            try
            {
                // Each writer takes the value as object and unboxes or casts it for the contract
                // method of its type.
                if( type == typeof( string ) )
                    writer = ( json, obj ) => StringContract.WriteString( json, ( string )obj );

                else if( type == typeof( char[] ) )
                    writer = ( json, obj ) => StringContract.WriteCharArray( json, ( char[] )obj );

                else if( type == typeof( TextBuffer ) )
                    writer = ( json, obj ) => StringContract.WriteTextBuffer( json, ( TextBuffer )obj );

                else if( type == typeof( char ) )
                    writer = ( json, obj ) => StringContract.WriteChar( json, ( char )obj );

                else if( type == typeof( Guid ) )
                    writer = ( json, obj ) => GuidContract.Write( json, ( Guid )obj );

                else if( type == typeof( bool ) )
                    writer = ( json, obj ) => BoolContract.Write( json, ( bool )obj );

                else if( type == typeof( int )
                    || type == typeof( long )
                    || type == typeof( byte )
                    || type == typeof( short )
                    || type == typeof( sbyte )
                    || type == typeof( ushort )
                    || type == typeof( uint )
                    || type == typeof( ulong ) )
                    writer = NumberContract.WriteInt<object>;

                else if( type == typeof( double )
                    || type == typeof( float ) )
                    writer = NumberContract.WriteDouble<object>;

                else if( type == typeof( decimal ) )
                    writer = ( json, obj ) => NumberContract.WriteDecimal( json, ( decimal )obj );

                else if( type == typeof( DateTime ) )
                    writer = ( json, obj ) => DateTimeContract.Write( json, ( DateTime )obj );

                else if( type == typeof( TimeSpan ) )
                    writer = ( json, obj ) => DateTimeContract.WriteTimeSpan( json, ( TimeSpan )obj );

                else if( type.IsEnum )
                    writer = EnumContract.Write;

                else if( type == typeof( byte[] ) )
                    writer = ( json, obj ) => ArrayContract.Write( json, ( byte[] )obj );
                
                else if( typeof( System.Collections.IDictionary ).IsAssignableFrom( type ) )
                    return DictionaryContract.MakeWriter( type );

                else if( typeof( System.Collections.IEnumerable ).IsAssignableFrom( type ) )
                    writer = ArrayContract.MakeWriter( type );

                else if( type.IsClass )
                    writer = ObjectContract.MakeWriter( type );
            }
            catch( Exception ex )
            {
                // Generation errors are wrapped with the type name and the inner exception's text;
                // the unsupported-type error below is outside the try and is not wrapped twice.
                throw new JsonException( string.Format( "Unexpected error during JSON writer generation for type {0}:\r\n{1}", type.FullName, ex ), ex );
            }

            // No branch matched, as for a user-defined struct that is neither an enum nor
            // IEnumerable.
            if( writer == null )
                throw new JsonException( "Unable to generate JSON writer for unsupported type " + type.FullName, null );

            return writer;
        }
    }
}
