/*
 * Turns dictionaries into JSON objects and builds parsers that fill dictionary instances from
 * parsed lists of string/object pairs. Write works on a live Json2Writer. MakeWriter and
 * MakeWriterStr build per-type delegates that resolve the key and value writers once and then
 * stream entries into a TextBuffer or StringBuilder. Each MakeDictionaryParser overload captures a
 * creator for the target type and returns a GenericParser whose callback builds a new instance.
 * The type-discovering overload checks the count after every Add and switches to a typed fallback
 * when it stops growing. CheckDictionaryError and TestDictionary run standalone checks that report
 * through JsonMain warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Json.Core.Utils;

namespace Json.Core.Contracts
{
	public static class DictionaryContract {
		/// <summary>
		/// Shared by all threads and only ever set to true, this flag decides just whether the
		/// emergency-mode warning is raised. The fallback itself runs every time the count check
		/// fails.
		/// </summary>
		private static volatile bool _emergencyMode = false;

		/// <summary>
		/// Writes an object whose names are the keys' ToString() text. Because &amp;&amp; binds
		/// tighter than ||, an entry is written when its value is neither null nor DBNull, or when
		/// SerializeNulls is set.
		/// </summary>
		public static void Write(Core.Writers.Json2Writer w, IDictionary dic) {
			w.Json.Append('{');
			// A comma is added only before the second and later entries that are actually written.
			// Skipped null entries therefore leave no stray separators: with values {a:1, b:null,
			// c:2} and nulls off, the output is {"a":1,"c":2}.
			var first = true;
			foreach (DictionaryEntry item in dic) {
				var k = item.Key;
				var v = item.Value;
				if (v != null && !(v is DBNull) || w.SerializeNulls) {
					if (first) {
						first = false;
					} else {
						w.Json.Append(',');
					}
					StringContract.WriteFast(w.Json, k.ToString());
					w.Json.Append(':');
					w.Write(v);
				}
			} // for
			w.Json.Append('}');
		} // Write

		/// <summary>
		/// Builds a parser in which both keys and values are converted through their handlers
		/// before Add. On Dictionary-based types a key that repeats after conversion makes Add
		/// throw.
		/// </summary>
		public static GenericParser MakeDictionaryParser(Type type,
		                                                       TypeHandler handlerKey,
		                                                       TypeHandler handlerValue) {
			var ctor = TypeUtils.GetCreator(type);
			var parser = new GenericParser(v => {
				var entries = (List<KeyValuePair<string, object>>)v;
				var col = (IDictionary)ctor();
				for (int n = 0; n < entries.Count; n++) {
					KeyValuePair<string, object> item = entries[n];
					var k = TypeUtils.Cast(handlerKey, item.Key);
					var vc = TypeUtils.Cast(handlerValue, item.Value);
					col.Add(k, vc);
				} // for

				return col;
			});
			return parser;
		}

		/// <summary>
		/// Keeps every key as the parsed string and converts only the values, for dictionaries
		/// whose key type is string.
		/// </summary>
		public static GenericParser MakeDictionaryParser(Type type,
		                                                       TypeHandler handlerValue) {
			var ctor = TypeUtils.GetCreator(type);
			var parser = new GenericParser(v => {
				var entries = (List<KeyValuePair<string, object>>)v;
				var col = (IDictionary)ctor();
				for (var n = 0; n < entries.Count; n++) {
					var item = entries[n];
					var k = item.Key;
					var vc = TypeUtils.Cast(handlerValue, item.Value);
					col.Add(k, vc);
				} // for

				return col;
			});
			return parser;
		}

		/// <summary>
		/// Finds the key and value types at parse time from the created instance's
		/// IDictionary&lt;,&gt; interface. If none is found, both handlers stay null and entries
		/// are added unconverted.
		/// </summary>
		public static GenericParser MakeDictionaryParser(Type type) {
			var ctor = TypeUtils.GetCreator(type);
			var parser = new GenericParser(v => {
				var entries = (List<KeyValuePair<string, object>>)v;
				var col = (IDictionary)ctor();
				var colType = col.GetType();
				TypeHandler keyHandler = null;
				TypeHandler valueHandler = null;
				// Only the first generic IDictionary<,> interface found is used; the break stops
				// the search there.
				foreach (Type @interface in colType.GetInterfaces()) {
					if (!@interface.IsGenericType) { continue; }
					if (@interface.GetGenericTypeDefinition() == typeof(IDictionary<,>)) {
						var genericArguments = @interface.GetGenericArguments();
						keyHandler = TypeUtils.GetTypeHandler(genericArguments[0]);
						valueHandler = TypeUtils.GetTypeHandler(genericArguments[1]);
						break;
					}
				}
				for (int i = 0; i < entries.Count; i++) {
					KeyValuePair<string, object> item = entries[i];
					var k = keyHandler == null ? item.Key :
					                          TypeUtils.Cast(keyHandler, item.Key);
					var vc = valueHandler == null ? item.Value :
					                            TypeUtils.Cast(valueHandler, item.Value);

					// The warning names the runtime type of the key that failed. The bare throw
					// then rethrows the original exception with its stack intact.
					try {
						col.Add(k, vc);
					}
					catch (Exception ex) {
						JsonMain.RaiseWarningOccured(string.Format(
						                                "{0}\r\n{1}", k.GetType(), ex));
						throw;
					}

                    // After Add, a count of i + 1 means entry i was stored, so parsing goes on.
                    // Any other count sends the whole list to the typed fallback.
                    if (col.Count == i + 1) { continue; }

                    // There was a problem with Dictionary<int,long>
                    // IDictionary.Add() method does not work
                    if (!_emergencyMode) {
	                    _emergencyMode = true;
	                    JsonMain.RaiseWarningOccured(
		                    "IDictionary.Add() method stopped working and " +
		                    "emergency mode will be used: " +
		                    ToDictionaryName(keyHandler, valueHandler));
                    }
                    // The fallback receives the same instance and the full entries list, restarting
                    // from index 0, so entries already stored would collide with its own Adds
                    // unless the count stayed at zero.
                    return ParseDictionaryInEmergencyMode(col,
	                                                       keyHandler, valueHandler, entries);
				} // for

				return col;
			});
			return parser;
		} // MakeDictionaryParser

		/// <summary>
		/// Only two shapes are handled here, Dictionary&lt;int,long&gt; and then
		/// Dictionary&lt;int,int&gt;. Any other type ends in an ApplicationException naming the key
		/// and value types.
		/// </summary>
		private static IDictionary
			ParseDictionaryInEmergencyMode(IDictionary col,
			                                TypeHandler keyHandler, TypeHandler valueHandler,
			                                List<KeyValuePair<string, object>> entries) {
			if (TryParseDictionaryInEmergencyMode<int, long>(
				col, keyHandler, valueHandler, entries) ||
			    TryParseDictionaryInEmergencyMode<int, int>(
				    col, keyHandler, valueHandler, entries)) { return col; }

			throw new ApplicationException(
				"Emergency parser for the type is not supported: " +
				ToDictionaryName(keyHandler, valueHandler));
		} // ParseDictionaryInEmergencyMode

        /// <summary>
        /// Returns false, leaving col untouched, when col is not a Dictionary&lt;TKey, TValue&gt;.
        /// Otherwise it re-adds every entry through the generic Add and keeps the same per-entry
        /// count check.
        /// </summary>
        private static bool
	        TryParseDictionaryInEmergencyMode<TKey, TValue>(
		        IDictionary col,
		        TypeHandler keyHandler, TypeHandler valueHandler,
		        List<KeyValuePair<string, object>> entries) {
	        var d = col as Dictionary<TKey, TValue>;
	        if (d == null) { return false; }
	        for (var i = 0; i < entries.Count; i++) {
		        KeyValuePair<string, object> item = entries[i];
		        var k = keyHandler == null ? item.Key :
		                                  TypeUtils.Cast(keyHandler, item.Key);
		        var v = valueHandler == null ? item.Value :
		                                    TypeUtils.Cast(valueHandler, item.Value);
		        // The casts unbox, so each converted key and value must already be exactly TKey
		        // and TValue. A boxed int can't be cast to long this way.
		        d.Add((TKey)k, (TValue)v);
		        if (d.Count != i + 1) {
			        throw new ApplicationException(
				        ToDictionaryName(keyHandler, valueHandler) + ".Add() stopped working");
		        }
	        } // for

	        return true;
        }

        /// <summary>
        /// A missing handler is shown as "null", for example Dictionary&lt;Int32,null&gt;.
        /// </summary>
        private static string ToDictionaryName(TypeHandler keyHandler,
	                                                TypeHandler valueHandler) {
			return string.Format("Dictionary<{0},{1}>",
			                     keyHandler == null ? "null" : keyHandler.Type.Name,
			                     valueHandler == null ? "null" : valueHandler.Type.Name);
		} // ToDictionaryName

		/// <summary>
		/// Runs several LINQ operators over an empty dictionary and enumerates each result. After
		/// each step, TestDictionary adds one entry to a fresh dictionary to see whether the
		/// non-generic Add still works.
		/// </summary>
		public static void CheckDictionaryError<TKey, TValue>(TKey key, TValue value) {
			var dict = new Dictionary<TKey, TValue>();
			TestDictionary("Initial", key, value);

			var enu = dict.Where(t => true);
			foreach (KeyValuePair<TKey, TValue> item in enu) {
			} // foreach
			TestDictionary("Where", key, value);

			enu = dict.Union(new Dictionary<TKey, TValue>());
			foreach (KeyValuePair<TKey, TValue> item in enu) {
			} // foreach
			TestDictionary("Union", key, value);

			var enu2 = dict.GroupBy(t => t.Value);
			foreach (var item in enu2) {
			} // foreach
			TestDictionary("GroupBy", key, value);

			enu = dict.Distinct();
			foreach (KeyValuePair<TKey, TValue> item in enu) {
			} // foreach
			TestDictionary("Distinct", key, value);

			enu = dict.Join(new Dictionary<TKey, TValue>(),
			                t => t.Value, t => t.Value, (l, r) => l);
			foreach (KeyValuePair<TKey, TValue> item in enu) {
			} // foreach
			TestDictionary("Join", key, value);

			enu = dict.OrderBy(t => t.Key);
			foreach (KeyValuePair<TKey, TValue> item in enu) {
			} // foreach
			TestDictionary("OrderBy", key, value);
		} // CheckDictionaryError

		/// <summary>
		/// Adds through the non-generic IDictionary interface, the same path the parsers use. A
		/// warning naming the step is raised only when the count is not 1.
		/// </summary>
		public static void TestDictionary<TKey, TValue>(string name, TKey key, TValue value) {
			IDictionary d = new Dictionary<TKey, TValue>();
			d.Add(key, value);
			if (d.Count != 1) {
				JsonMain.RaiseWarningOccured(string.Format(
					"Dictionary<{0},{1}> test {2} ... {3}",
					typeof(TKey).Name, typeof(TValue).Name, name,
					d.Count == 1 ? "passed" : "FAILED"));
			}
		}

		/// <summary>
		/// Reads the key and value types from the type's own generic arguments in order, so
		/// Dictionary&lt;int,string&gt; gives int and string. Types that aren't IDictionary raise a
		/// JsonException.
		/// </summary>
		public static Action<Buffers.TextBuffer, object> MakeWriter(Type type) {
			if (typeof(IDictionary).IsAssignableFrom(type)) {
				var a = type.GetGenericArguments();
				var key = a[0];
				var val = a[1];
				var genericWriter = MakeDictionaryWriter(type, key, val);
				return genericWriter;
			}
			throw new JsonException("Unable to generate JSON writer for collection of type " + type.FullName, null);
		}

		private static Action<Buffers.TextBuffer, object> MakeDictionaryWriter (Type dictType, Type keyType, Type valueType) {
			return MakeDictionaryWriterImpl(dictType, keyType, valueType);
		}

		/// <summary>
		/// Resolves the value writer, plus a key writer for non-string keys, once when the delegate
		/// is built. A null writeKey marks string keys.
		/// </summary>
		private static Action<Buffers.TextBuffer, object> MakeDictionaryWriterImpl(Type dictType, Type keyType, Type valueType) {
			Action<Buffers.TextBuffer, object> writeKey = keyType == typeof(string) ? null : Core.Writers.Json2WriterT.GetWriter(keyType);
			Action<Buffers.TextBuffer, object> writeValue = Core.Writers.Json2WriterT.GetWriter(valueType);
			return delegate (Buffers.TextBuffer json, object dictionary) {
				var dict = dictionary as IDictionary;
				json.Append('{');
				var e = dict.GetEnumerator();
				if (e.MoveNext()) {
					for (;;) {
						var current = e.Current;
						// Key and Value are read by reflection on the runtime type of each
						// enumerated item, so that type must expose both as public properties.
						var key = current.GetType().GetProperty("Key").GetValue(current,null);
						var val = current.GetType().GetProperty("Value").GetValue(current,null);
						if (writeKey == null) {
							StringContract.WriteFast(json, key.ToString());
						} else {
							// Non-string keys are wrapped in quotes because JSON object names must
							// be strings: an int key 5 becomes "5".
							json.Append('\"');
							writeKey(json, key);
							json.Append('\"');
						}
						json.Append(':');
						writeValue(json, val);
						// MoveNext runs before each comma, so a comma appears only between entries
						// and never after the last. An empty dictionary yields {}.
						if (!e.MoveNext()) break;
						json.Append(',');
					}
				}
				json.Append('}');
			};
		}

		/// <summary>
		/// Reads keys and values straight from the IDictionaryEnumerator and writes every value as
		/// a quoted string of its ToString() text.
		/// </summary>
		private static Action<Buffers.TextBuffer, TDictionary> MakeIDictionaryWriterImpl<TDictionary>() where TDictionary: IDictionary {
			return delegate(Buffers.TextBuffer json, TDictionary dict) {
				json.Append('{');
				var e = dict.GetEnumerator();
				if (e.MoveNext()) {
					for(;;) {
						var key = e.Key;
						var val = e.Value;
						StringContract.WriteFast(json, key.ToString());
						json.Append(':');
						StringContract.WriteString(json, val.ToString());
						if (!e.MoveNext()) break;
						json.Append(',');
					}
				}
				json.Append('}');
			};
		}

		/// <summary>
		/// Unlike MakeWriter, this finds the key and value types through the type's
		/// IDictionary&lt;,&gt; interface. That also covers non-generic classes deriving from a
		/// generic dictionary.
		/// </summary>
		public static Action<System.Text.StringBuilder, object> MakeWriterStr(Type type) {
			if (typeof(IDictionary).IsAssignableFrom(type)) {
				foreach (Type i in type.GetInterfaces()) {
					if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)) {
						var key = i.GetGenericArguments()[0];
						var val = i.GetGenericArguments()[1];
						var genericWriter = MakeIDictionaryWriterStr(type, key, val);
						return genericWriter;
					}
				}
			}
			throw new JsonException("Unable to generate JSON writer for collection of type " + type.FullName, null);
		}

		private static Action<System.Text.StringBuilder, object> MakeDictionaryWriterStr (Type keyType, Type valueType) {
			return MakeDictionaryWriterStrImpl(keyType, valueType);
		}

		/// <summary>
		/// The StringBuilder twin of MakeDictionaryWriterImpl, using WriteFastStr for string keys.
		/// </summary>
		private static Action<System.Text.StringBuilder, object> MakeDictionaryWriterStrImpl(Type keyType, Type valueType) {
			Action<System.Text.StringBuilder, object> writeKey = keyType == typeof(string) ? null : Core.Writers.Json2WriterStrT.GetWriter(keyType);
			Action<System.Text.StringBuilder, object> writeValue = Core.Writers.Json2WriterStrT.GetWriter(valueType);
			return delegate (System.Text.StringBuilder json, object dictObj) {
				var dict = dictObj as IDictionary;
				json.Append('{');
				var e = dict.GetEnumerator();
				if (e.MoveNext()) {
					for (;;) {
						var current = e.Current;
						var key = current.GetType().GetProperty("Key").GetValue(current,null);
						var val = current.GetType().GetProperty("Value").GetValue(current,null);
						if (writeKey == null) {
							StringContract.WriteFastStr(json, key.ToString());
						} else {
							json.Append('\"');
							writeKey(json, key);
							json.Append('\"');
						}
						json.Append(':');
						writeValue(json, val);
						if (!e.MoveNext()) break;
						json.Append(',');
					}
				}
				json.Append('}');
			};
		}

		private static Action<System.Text.StringBuilder, object> MakeIDictionaryWriterStr(Type dictType, Type keyType, Type valueType) {
			return MakeIDictionaryWriterStrImpl(dictType, keyType, valueType);
		}

		private static Action<System.Text.StringBuilder, object> MakeIDictionaryWriterStrImpl(Type dictType, Type keyType, Type valueType) {
			Action<System.Text.StringBuilder, object> writeKey = keyType == typeof(string) ? null : Core.Writers.Json2WriterStrT.GetWriter(keyType);
			Action<System.Text.StringBuilder, object> writeValue = Core.Writers.Json2WriterStrT.GetWriter(valueType);
			return delegate (System.Text.StringBuilder json, object dictObj) {
				var dict = dictObj as IDictionary;
				json.Append('{');
				var e = dict.GetEnumerator();
				if (e.MoveNext()) {
					for (;;) {
						var current = e.Current;
						var key = current.GetType().GetProperty("Key").GetValue(current,null);
						var val = current.GetType().GetProperty("Value").GetValue(current,null);
						if (writeKey == null) {
							// String keys are passed as the object itself to WriteStringStr, not
							// as key.ToString() to WriteFastStr.
							StringContract.WriteStringStr(json, key);
						} else {
							json.Append('\"');
							writeKey(json, key);
							json.Append('\"');
						}
						json.Append(':');
						writeValue(json, val);
						if (!e.MoveNext()) break;
						json.Append(',');
					}
				}
				json.Append('}');
			};
		}
	} // class DictionaryContract
}
