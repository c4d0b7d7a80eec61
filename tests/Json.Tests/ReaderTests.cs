using System;
using System.Collections;
using System.Collections.Generic;
using Json;
using Json.Buffers;
using Json.Core.Contracts;
using Json.Core.Readers;
using Json.Core.Utils;
using Xunit;

namespace Json.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void Parse_GivesListsArraysTextAndLiterals()
        {
            var parsed = Parsed.Read(" {\"o\":{\"k\":[]},\"a\":[1,-2.5e3,true,false,null,\"s\"],\"k\":1,\"k\":2} ");
            var items = (List<KeyValuePair<string, object>>)parsed;
            Assert.Equal(new[] { "o", "a", "k", "k" }, items.ConvertAll(kv => kv.Key));
            Assert.Equal(new ArrayList(), Parsed.Obj(items[0].Value)["k"]);
            Assert.Equal(new ArrayList { "1", "-2.5e3", true, false, null, "s" }, items[1].Value);
            Assert.Equal("2", items[3].Value);
            Assert.Null(Parsed.Read(" \r\n\t "));
            Assert.Null(Parsed.Read("null"));
        }

        [Fact]
        public void Parse_DecodesEveryEscape()
        {
            var parsed = Parsed.Read("\"a\\\"\\\\\\/\\a\\b\\f\\n\\r\\t\\v\\0\\u0041\\u00e9\\uFFFFz\"");
            Assert.Equal("a\"\\/\a\b\f\n\r\t\v\0A\u00e9\uFFFFz", parsed);
        }

        [Fact]
        public void Parse_StartsAtPosition_AndSkipPassesOverAValue()
        {
            using (var buf = new TextBuffer(new string('x', 2046) + "[1,{\"a\":\"]\\\"\"},[]] {\"b\":2} 7"))
            {
                var array = (ArrayList)new JsonReaderT(buf, 2046).Parse();
                Assert.Equal("1", array[0]);
                Assert.Equal("]\"", Parsed.Obj(array[1])["a"]);
                Assert.Equal(new ArrayList(), array[2]);
                var reader = new JsonReaderT(buf, 2046);
                reader.Skip();
                Assert.Equal("2", Parsed.Obj(reader.Parse())["b"]);
                Assert.Equal("7", reader.Parse());
                reader.Skip();
                Assert.Null(reader.Parse());
            }
            new JsonReaderT(null).Skip();
            Assert.Null(new JsonReaderT(null).Parse());
        }

        [Fact]
        public void ParseUnicode_ReadsFourHexDigits()
        {
            Assert.Equal(0x41u, JsonReaderT.ParseUnicode('0', '0', '4', '1'));
            Assert.Equal(0xFFFFu, JsonReaderT.ParseUnicode('F', 'f', 'F', 'f'));
            Assert.Equal(0xA0Bu, JsonReaderT.ParseUnicode('0', 'a', 'x', 'B'));
        }

        [Theory]
        [InlineData("{\"a\":1", "Reached end of JSON text unexpectedly")]
        [InlineData("[1,", "Reached end of JSON text unexpectedly")]
        [InlineData("{\"a\" 1}", "Expected colon at index 6")]
        [InlineData("[1,}", "Unrecognized JSON token at index 4")]
        [InlineData("[1, nul]", "Could not find JSON token at index 4")]
        [InlineData("\"abc", "Unexpectedly reached end of JSON text")]
        [InlineData("\"abc\\", "Unexpectedly reached end of JSON text")]
        public void BadText_FailsWithTheReadersError(string json, string message)
        {
            using (var buf = new TextBuffer(json))
            {
                Assert.Equal(message, Assert.Throws<JsonException>(() => new JsonReaderT(buf).Parse()).Message);
                Assert.StartsWith(message.Split(" at ")[0], Assert.Throws<JsonException>(() => new JsonReaderT(buf).Skip()).Message);
            }
        }

        [Fact]
        public void DeepNesting_FailsWithJsonException()
        {
            using (var buf = new TextBuffer(new string('[', 1000000)))
            {
                Assert.StartsWith("JSON nesting too deep", Assert.Throws<JsonException>(() => new JsonReaderT(buf).Parse()).Message);
                Assert.StartsWith("JSON nesting too deep", Assert.Throws<JsonException>(() => new JsonReaderT(buf).Skip()).Message);
            }
        }

        static readonly TypeHandler IntHandler = new TypeHandler { Type = typeof(int), Parse = v => int.Parse((string)v) };

        [Fact]
        public void MakeDictionaryParser_WithHandlers()
        {
            var parsed = Parsed.Read("{\"1\":\"2\",\"3\":4}");
            var byKeyAndValue = DictionaryContract.MakeDictionaryParser(typeof(Dictionary<int, int>), IntHandler, IntHandler);
            Assert.Equal(new Dictionary<int, int> { { 1, 2 }, { 3, 4 } }, byKeyAndValue(parsed));
            var byValue = DictionaryContract.MakeDictionaryParser(typeof(Dictionary<string, int>), IntHandler);
            Assert.Equal(new Dictionary<string, int> { { "1", 2 }, { "3", 4 } }, byValue(parsed));
            Assert.Throws<ArgumentException>(() => byValue(Parsed.Read("{\"1\":1,\"1\":2}")));
        }

        [Fact]
        public void CheckDictionaryError_RaisesNoWarningForAWorkingDictionary()
        {
            var warnings = new List<object>();
            JsonMain.WarningOccured = warnings.Add;
            try
            {
                DictionaryContract.CheckDictionaryError(1, 2L);
                DictionaryContract.CheckDictionaryError("k", (object)null);
            }
            finally
            {
                JsonMain.WarningOccured = null;
            }
            Assert.Empty(warnings);
        }
    }
}
