/*
 * Checks the JSON text made by ToJson, AppendJson, ToJsonStr, Json2Writer, Json2WriterT and
 * Json2WriterStrT. Most tests write a value, read it back through Parsed and compare members; the
 * assertions expect numbers as their literal text, true and false as bool, and arrays as
 * ArrayList. The tests cover member names, nulls and DBNull, Stack order, string escaping,
 * declared-type writes, and whether the writers give the same text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Json;
using Json.Buffers;
using Json.Core.Writers;
using Xunit;

namespace Json.Tests
{
    public class WriteTests
    {
        /// <summary>
        /// longName and textName differ because ToJsonStr(true) writes CLR names ("Long", "Text")
        /// while the other paths write the renamed JSON names ("long", "text").
        /// </summary>
        static void AssertMembers(Dictionary<string, object> json, string longName, string textName)
        {
            Assert.Equal("-42", json["Int"]);
            Assert.Equal("1099511627776", json[longName]);
            Assert.Equal("0.1", json["Double"]);
            // The decimal keeps its trailing zero, so it must be written from the decimal's own
            // text rather than converted to double.
            Assert.Equal("12.50", json["Decimal"]);
            Assert.Equal(true, json["Bool"]);
            Assert.Equal(Sample.Tricky, json[textName]);
            Assert.Equal("x", json["Char"]);
            Assert.Equal("a\"b", json["Chars"]);
            Assert.Equal(Convert.ToBase64String(new byte[] { 0, 1, 2, 250, 255 }), json["Bytes"]);
            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", json["Guid"]);
            Assert.Equal("2026-12-14T10:30:15.1230000Z", json["Date"]);
            // TimeSpan in the constant format "c": 1 day, 2 h, 3 min, 4 s, 5 ms gives days, a dot,
            // then hh:mm:ss and seven fraction digits.
            Assert.Equal("1.02:03:04.0050000", json["Span"]);
            // Color and Set come back as number text, not as names.
            Assert.Equal("2", json["Color"]);
            Assert.Equal("7", json["Set"]);
            Assert.Equal(new ArrayList { "1", "2", "3" }, json["Ints"]);
            Assert.Equal(new ArrayList { "a", "b" }, json["Strings"]);
            // The stack writers copy through the Stack constructor: pushing 1, 2, 3 enumerates 3,
            // 2, 1, and the copy pushes those so it enumerates 1, 2, 3.
            Assert.Equal(new ArrayList { "1", "2", "3" }, json["Stack"]);
            // The dictionary key holds a quote, so keys must be escaped; ById's non-string key is
            // written as its ToString text.
            Assert.Equal("1", Parsed.Obj(json["ByName"])["q\"uote"]);
            Assert.Equal("one", Parsed.Obj(json["ById"])["1"]);
            Assert.Equal("boxed", json["Boxed"]);
            var tree = Parsed.Obj(json["Tree"]);
            Assert.Equal("root", tree["Name"]);
            Assert.Equal("right", Parsed.Obj(((ArrayList)tree["Children"])[1])["Name"]);
        }

        [Fact]
        public void ToJson_WritesEveryMemberUnderItsJsonName()
        {
            using (var buffer = Sample.Make().ToJson())
            {
                var json = Parsed.ReadObj(buffer.ToString());
                AssertMembers(json, "long", "text");
                // ToJson goes through Json2Writer without SerializeNulls, so null members are left
                // out rather than written as null.
                Assert.False(json.ContainsKey("Unset"));
                Assert.False(json.ContainsKey("NullText"));
                Assert.False(json.ContainsKey("NullList"));
            }
        }

        [Fact]
        public void AppendJson_AppendsAfterExistingText()
        {
            using (var buffer = new TextBuffer("x="))
            {
                Assert.Same(buffer, buffer.AppendJson(new List<int> { 1, 2 }));
                Assert.Equal("x=[1,2]", buffer.ToString());
            }
        }

        [Fact]
        public void ToJsonStr_WritesEveryMemberAndNullsAsNull()
        {
            var json = Parsed.ReadObj(Sample.Make().ToJsonStr());
            AssertMembers(json, "long", "text");
            // The typed string writer writes every getter, null values included.
            Assert.Null(json["Unset"]);
            Assert.Null(json["NullText"]);
            Assert.Null(json["NullList"]);
        }

        [Fact]
        public void ToJsonStr_WithTrue_WritesClrNames()
        {
            var json = Parsed.ReadObj(Sample.Make().ToJsonStr(true));
            AssertMembers(json, "Long", "Text");
            Assert.False(json.ContainsKey("long"));
        }

        [Fact]
        public void Json2WriterT_WritesTheSampleWithNullsAsNull()
        {
            var json = Parsed.ReadObj(new Json2WriterT().Serialize(Sample.Make()).ToString());
            AssertMembers(json, "long", "text");
            Assert.Null(json["NullList"]);
        }

        [Fact]
        public void Json2Writer_SerializeNulls_WritesNullMembersAndDbNull()
        {
            var sample = Sample.Make();
            // The second constructor argument turns SerializeNulls on, so null members appear as
            // null.
            var json = Parsed.ReadObj(new Json2Writer(null, true).Serialize(sample).ToString());
            Assert.True(json.ContainsKey("NullText"));
            Assert.Null(json["NullText"]);
            Assert.Null(json["NullList"]);
            Assert.Null(json["Unset"]);

            var dbNull = new Dictionary<string, object> { { "a", DBNull.Value }, { "b", 1 } };
            // A DBNull dictionary value is skipped like null unless SerializeNulls is set; at top
            // level DBNull is written as null.
            Assert.Equal("{\"b\":1}", new Json2Writer().Serialize(dbNull).ToString());
            Assert.Equal("{\"a\":null,\"b\":1}", new Json2Writer(null, true).Serialize(dbNull).ToString());
            Assert.Equal("null", new Json2Writer().Serialize(DBNull.Value).ToString());
        }

        [Fact]
        public void Stack_IsWrittenInPushOrderByAllWriters()
        {
            var stack = new Stack<int>();
            var plain = new Stack();
            for (var i = 1; i <= 3; i++)
            {
                stack.Push(i);
                plain.Push(i);
            }
            foreach (var value in new object[] { stack, plain })
            {
                Assert.Equal("[1,2,3]", new Json2Writer().Serialize(value).ToString());
                Assert.Equal("[1,2,3]", new Json2WriterT().Serialize(value).ToString());
                Assert.Equal("[1,2,3]", new Json2WriterStrT().Serialize(value).ToString());
            }
        }

        [Fact]
        public void Json2WriterT_WritesTheSameTextAsJson2WriterStrT()
        {
            var values = new object[]
            {
                "s\"tr", 42, 12.50m, true, new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local), Color.Green,
                new Dictionary<string, string> { { "k\"", "v" } }, new List<int> { 1, 2 }, Sample.Make(),
            };
            foreach (var value in values)
            {
                // Json2WriterStrT's text is the reference; Json2WriterT must match it exactly for
                // each value, including a local DateTime, an escaped key and the nested sample.
                var expected = new Json2WriterStrT().Serialize(value).ToString();
                Assert.Equal(expected, new Json2WriterT().Serialize(value).ToString());
                Assert.NotNull(Parsed.Read(expected));
            }
        }

        [Fact]
        public void Json2WriterT_WriteOfDeclaredType()
        {
            var writer = new Json2WriterT();
            writer.Write<List<int>>(new List<int> { 1, 2 });
            writer.Json.Append(',');
            // A null int? writes null, and a value declared as object is written by its runtime
            // type, giving 1.5.
            writer.Write<int?>(null);
            writer.Json.Append(',');
            writer.Write<object>(1.5);
            Assert.Equal("[1,2],null,1.5", writer.Json.ToString());

            var sb = new StringBuilder();
            new Json2WriterStrT(sb).Write<decimal?>(1.50m);
            Assert.Equal("1.50", sb.ToString());
        }

        [Fact]
        public void TreeNodes_AreWrittenByAllWriters()
        {
            var tree = new Node { Name = "a", Children = new List<Node> { new Node { Name = "b", Children = new List<Node> { new Node { Name = "c" } } } } };
            // Json2Writer drops the leaf's null Children, while both typed writers write
            // "Children":null, so their expected text differs.
            Assert.Equal("{\"Name\":\"a\",\"Children\":[{\"Name\":\"b\",\"Children\":[{\"Name\":\"c\"}]}]}", new Json2Writer().Serialize(tree).ToString());
            var typed = "{\"Name\":\"a\",\"Children\":[{\"Name\":\"b\",\"Children\":[{\"Name\":\"c\",\"Children\":null}]}]}";
            Assert.Equal(typed, new Json2WriterT().Serialize(tree).ToString());
            Assert.Equal(typed, new Json2WriterStrT().Serialize(tree).ToString());
        }

        [Theory]
        [InlineData("ToJson")]
        [InlineData("ToJsonStr")]
        [InlineData("Json2WriterT")]
        public void Strings_AreEscapedSoTheReaderGetsThemBack(string writer)
        {
            // Covers quote, backslash and '/', all 32 control characters, and two non-ASCII
            // characters, which pass through unescaped.
            var text = new StringBuilder("\"\\/");
            for (var c = (char)0; c < ' '; c++)
                text.Append(c);
            text.Append("\u00e9\u4e2d");
            var value = text.ToString();

            // The same text is used as key and value, so key escaping and value escaping are both
            // checked.
            var json = Parsed.Write(writer, new Dictionary<string, string> { { value, value } });
            var parsed = Parsed.ReadObj(json);
            Assert.Equal(value, parsed[value]);
            Assert.Equal("\"a\\\"b\\\\c\\n\\u0001\"", Parsed.Write(writer, "a\"b\\c\n\u0001"));
        }
    }
}
