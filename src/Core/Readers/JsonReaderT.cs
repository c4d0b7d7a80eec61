/*
 * Reads JSON text from a TextBuffer and either turns one value into .NET objects or skips over it.
 * Both paths share the cursor _pos. NextToken skips whitespace and consumes the first character of
 * a token, and the parse or skip helpers carry on from there. Objects become ordered key/value
 * lists, arrays become ArrayList, and numbers stay as their raw text. String content is collected
 * in the shared _sb, which StrResult empties after each use. Because _pos persists, each call
 * continues where the previous one stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Json.Buffers;

namespace Json.Core.Readers
{
	/// <summary>
	/// Reader for json text
	/// </summary>
	public class JsonReaderT {		
		/// <summary>
		/// Field holding the json text
		/// </summary>
		private readonly TextBuffer _json;
		/// <summary>
		/// Readonly Len of json
		/// </summary>
		private readonly int _length;
		
		/// <summary>
		/// Json position
		/// </summary>
		private int _pos;
		/// <summary>
		/// Internal field for string builder
		/// </summary>
		readonly StringBuilder _sb=new StringBuilder();
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="json">Json Text</param>
		/// <param name="pos">Initial pos</param>
		public JsonReaderT(TextBuffer json,int pos=0) {
			_json=json;
			// A null buffer gives length 0, so Parse returns null and Skip does nothing, without
			// ever reading the buffer.
			_length = _json==null?0:_json.Length;
			_pos = pos;
		}

		char Read(int pos) {
			return _json[pos];
		}

		void StrAppend(int pos,int num) {
			_json.AppendTo(_sb,pos,num);
		}

		private void EnterNested() {
			try {
				// Arrays and objects recurse through ParseValue or SkipValue, so running low on
				// stack raises a JsonException with the current index instead of crashing.
				RuntimeHelpers.EnsureSufficientExecutionStack();
			}
			catch (InsufficientExecutionStackException) {
				throw new JsonException("JSON nesting too deep at index " + _pos);
			}
		}
		/// <summary>
		/// Parse the Json Text
		/// </summary>
		/// <returns>Parsed Json Text</returns>
		public object Parse() {
			if (IsNullOrEmpty()) {
				return null;
			}

			return ParseValue();
		}
		/// <summary>
		/// Skip the value
		/// </summary>
		public void Skip() {
			if (IsNullOrEmpty()) {
				return;
			}

			SkipValue();
		}
		private bool IsNullOrEmpty() {
			// Only scans ahead and leaves _pos unchanged, so ParseValue starts from the same
			// position.
			for (int i = _pos; i < _length; i++) {
				char ch = Read(i);
				// Any character above space counts as content, and so does any control character
				// other than the four whitespace ones; NextToken then rejects those.
				if (ch > 0x20) {
					return false;
				}
				switch (ch) {
				case ' ':
				case '\t':
				case '\n':
				case '\r':
					break;
				default:
					return false;
				}
			}
			return true;
		}

		private object ParseValue() {
			return ParseValue(NextToken());
		}

		private object ParseValue(JsonToken token) {
			switch (token) {
			case JsonToken.Number:
				return ParseNumber();
			case JsonToken.String:
				return ParseString();
			case JsonToken.CurlyOpen:
				return ParseObject();
			case JsonToken.SquaredOpen:
				return ParseArray();
			case JsonToken.True:
				return true;
			case JsonToken.False:
				return false;
			case JsonToken.Null:
				return null;
			}

			throw new JsonException("Unrecognized JSON token at index " + _pos);
		}

		private void SkipValue() {
			SkipValue(NextToken());
		}

		private void SkipValue(JsonToken token) {
			switch (token) {
			case JsonToken.Number:
				SkipNumber();
				return;
			case JsonToken.String:
				SkipString();
				return;
			case JsonToken.CurlyOpen:
				SkipObject();
				return;
			case JsonToken.SquaredOpen:
				SkipArray();
				return;
			case JsonToken.True:
				return;
			case JsonToken.False:
				return;
			case JsonToken.Null:
				return;
			}

			throw new JsonException("Unrecognized JSON token at index " + _pos);
		}

		private JsonToken NextToken() {
			char ch = '\0';
			
			// Stops on the first character that is not space, tab, newline or carriage return.
			for (; _pos < _length; _pos++) {
				ch = Read(_pos);				
				if (ch > ' ' || (ch != ' ' && ch != '\t' && ch != '\n' && ch != '\r')) {
					break;
				}
			}
			
			if (_pos == _length) {
				throw new JsonException("Reached end of JSON text unexpectedly");
			}
			
			// Consumes the token's first character. Helpers depend on this: ParseNumber uses
			// _pos-1 as its start, and ParseString begins just after the opening quote.
			_pos++;
			switch (ch) {
			case '"':
				return JsonToken.String;
			case ':':
				return JsonToken.Colon;
			case ',':
				return JsonToken.Comma;
			case ']':
				return JsonToken.SquaredClose;
			case '[':
				return JsonToken.SquaredOpen;
			case '{':
				return JsonToken.CurlyOpen;
			case '}':
				return JsonToken.CurlyClose;
			case '0':
			case '1':
			case '2':
			case '3':
			case '4':
			case '5':
			case '6':
			case '7':
			case '8':
			case '9':
			case '-':
			case '+':
			case '.':
			case 'I':
			case 'N':
				return JsonToken.Number;
			case 't':
				// The 't' is already consumed, so three more characters must match; for "true",
				// _pos points at 'r'.
				if (_length - _pos >= 3 && Read(_pos) == 'r' && Read(_pos + 1) == 'u' && Read(_pos + 2) == 'e') {
					_pos += 3;
					return JsonToken.True;
				}
				break;
			case 'f':
				if (_length - _pos >= 4 && Read(_pos) == 'a' && Read(_pos + 1) == 'l' && Read(_pos + 2) == 's' && Read(_pos + 3) == 'e') {
					_pos += 4;
					return JsonToken.False;
				}
				break;
			case 'n':
				if (_length - _pos >= 3 && Read(_pos) == 'u' && Read(_pos + 1) == 'l' && Read(_pos + 2) == 'l') {
					_pos += 3;
					return JsonToken.Null;
				}
				break;
			}

			// The pre-decrement makes the reported index point at the offending character rather
			// than past it.
			throw new JsonException("Could not find JSON token at index " + --_pos);
		}
		
		/// <summary>
		/// Returns the built string and clears the builder
		/// </summary>
		/// <returns>string result</returns>
		string StrResult(){
			var s=_sb.ToString();
			_sb.Length=0;
			return s;
		}
		
		void StrAppend(char ch){
			_sb.Append(ch);
		}

		string ParseNumber() {			
			// For "12.5," with '1' at index 10, start is 10. SkipNumber stops at the comma at 14,
			// so length 4 yields "12.5".
			int start=_pos-1;			
			SkipNumber();
			int length=_pos-start;			
			StrAppend(start,length);
			return StrResult();
		}
		

		void SkipNumber() {			
			// The scan stops at a comma, a closing brace or bracket, any character at or below
			// space, or the end of text. Characters are not validated, so "1x2" comes back as is.
			for ( ; _pos < _length; _pos++) {
				char ch = Read(_pos);
				switch (ch) {
				case ',':
				case '}':
				case ']':
					break;
				default:
					if (ch > ' ') {
						continue;
					}
					break;
				}
				break;
			}
		}		

		string ParseString() {
			// start marks a run of plain characters, which is copied with one AppendTo call; -1
			// means no run is pending.
			int start=-1;

			while (_pos < _length) {
				char ch = Read(_pos++);
				if (ch == '"') {
					if(start!=-1){
						// Subtracting one leaves the closing quote out of the copied run.
						StrAppend(start,_pos-start-1);
					}
					return StrResult();
				}
				if (ch != '\\') {
					if(start==-1) start=_pos-1;
					continue;
				}

				// A backslash as the last character leaves the loop and throws the end-of-text
				// exception.
				if (_pos == _length) break;
				
				if(start!=-1){
					// The pending run is flushed before the escape, so output keeps source order.
					StrAppend(start,_pos-start-1);
					start=-1;
				}

				ch = Read(_pos++);
				// An escape letter not listed appends nothing, so the backslash and that letter
				// both vanish from the result.
				switch (ch) {
				case '"':
					StrAppend('"');
					break;
				
				case '\\':
					StrAppend('\\');
					break;
				case '/':
					StrAppend('/');
					break;				
				case 'a': StrAppend('\a'); break;
				case 'b': StrAppend('\b'); break;
				case 'f': StrAppend('\f'); break;
				case 'n': StrAppend('\n'); break;
				case 'r': StrAppend('\r'); break;
				case 't': StrAppend('\t'); break;
				case 'v': StrAppend('\v'); break;
				case '0': StrAppend('\0'); break;
				case 'u': //Parse UTF16 Hexadecimal Escapes e.g '\u0041'
					int remainingLength = _length - _pos;
					if (remainingLength >= 4) {
						StrAppend((char)ParseUnicode(Read(_pos),Read(_pos+1),Read(_pos+2),Read(_pos+3)));
						_pos += 4;
					}
					break;
				}				
			}

			throw new JsonException("Unexpectedly reached end of JSON text");
		}

		public static uint ParseUnicode(char c1, char c2, char c3, char c4) {
			var multipliedB4 = ParseSingleChar(c1, 0x1000);
			var multipliedB3 = ParseSingleChar(c2, 0x100);
			var multipliedB2 = ParseSingleChar(c3, 0x10);
			var multipliedB1 = ParseSingleChar(c4, 1);

			return multipliedB4 + multipliedB3 + multipliedB2 + multipliedB1;
		}

		private static uint ParseSingleChar(char c1, uint multiplier) {
			uint p1;
			// Digits and upper- or lower-case hex letters are accepted; any other character
			// contributes 0 instead of throwing.
			if (c1 >= '0' && c1 <= '9')
				p1 = (uint)(c1 - '0') * multiplier;
			else if (c1 >= 'A' && c1 <= 'F')
				p1 = (uint)((c1 - 'A') + 10) * multiplier;
			else if (c1 >= 'a' && c1 <= 'f')
				p1 = (uint)((c1 - 'a') + 10) * multiplier;
			else
				p1 = 0;
			return p1;
		}

		void SkipString() {
			while (_pos < _length) {
				char ch = Read(_pos++);

				if (ch == '"') return;
				
				if (ch == '\\') {
					if (_pos == _length) break;
					
					ch = Read(_pos++);
					if (ch == 'u')
						_pos += 4;
				}
			}

			throw new JsonException("Unexpectedly reached end of JSON text");
		}

		ArrayList ParseArray() {
			EnterNested();
			var list = new ArrayList();

			// Commas are simply passed over, and any other token starts an element, so the loop
			// ends only at ']' or an exception from NextToken.
			while (true) {
				var token = NextToken();
				switch (token) {
				case JsonToken.Comma:
					break;
				case JsonToken.SquaredClose:
					return list;
				default:
					list.Add(ParseValue(token));
					break;
				}
			}
		}

		void SkipArray() {
			EnterNested();
			while (true) {
				var token = NextToken();
				switch (token) {
				case JsonToken.Comma:
					break;
				case JsonToken.SquaredClose:
					return;
				default:
					SkipValue(token);
					break;
				}
			}
		}

		List<KeyValuePair<string,object>> ParseObject() {
			EnterNested();
			// A list rather than a dictionary keeps source order and keeps both entries when a key
			// repeats.
			var items = new List<KeyValuePair<string,object>>();

			while (true) {
				switch (NextToken()) {
				case JsonToken.Comma:
					continue;
				case JsonToken.CurlyClose:
					return items;
				}

				var key = ParseString();
				// Each key must be followed by a colon before its value is read.
				if (NextToken() != JsonToken.Colon) {
					throw new JsonException("Expected colon at index " + _pos);
				}

				var value = ParseValue();
				items.Add(new KeyValuePair<string, object>(key,value));
			}
		}

		void SkipObject() {
			EnterNested();
			while (true) {
				switch (NextToken()) {
				case JsonToken.Comma:
					continue;
				case JsonToken.CurlyClose:
					return;
				}

				SkipString();
				if (NextToken() != JsonToken.Colon) {
					throw new JsonException("Expected colon at index " + _pos);
				}

				SkipValue();
			}
		}
	}
}
