using System;
using System.Collections;
using System.Collections.Generic;
using Json;
using Json.Buffers;
using Xunit;

namespace Json.Tests
{
    public class Loose
    {
        [Json] public Stack<int> Stack;
        [Json] public Queue<int> Queue;
        [Json] public ArrayList List;
        [Json] public Hashtable Table;
        [Json] public IDictionary Map;
        [Json] public IList Items;
        [Json] public object Any;
        [Json] public Node Node;
        [Json] public int? Count;
    }

    public class ReadTests
    {
        [Fact]
        public void FromJson_ReadsBackWhatToJsonWrote()
        {
            var sample = Sample.Make();
            using (var buffer = sample.ToJson())
                sample.AssertEqual(buffer.FromJson<Sample>());
        }

        [Fact]
        public void FromJsonStr_ReadsBackWhatToJsonStrWrote()
        {
            var sample = Sample.Make();
            sample.AssertEqual(sample.ToJsonStr().FromJsonStr<Sample>());
        }

        [Fact]
        public void FromJsonStr_WithTrue_ReadsClrNames()
        {
            var sample = Sample.Make();
            var json = sample.ToJsonStr(true);
            sample.AssertEqual(json.FromJsonStr<Sample>(true));
            Assert.Equal(0L, json.FromJsonStr<Sample>().Long);
        }

        [Fact]
        public void FromJson_StartsAtTheGivenPosition()
        {
            using (var buffer = new TextBuffer(new string(' ', 3000) + "head:"))
            {
                var pos = buffer.Length;
                buffer.AppendJson(new List<int> { 4, 5 });
                Assert.Equal(new List<int> { 4, 5 }, buffer.FromJson<List<int>>(pos));
                Assert.Equal(new[] { 4, 5 }, (int[])buffer.FromJson(typeof(int[]), pos));
            }
        }

        [Fact]
        public void FromJsonStr_OfType()
        {
            Assert.Equal(new Dictionary<int, string> { { 1, "a" } }, "{\"1\":\"a\"}".FromJsonStr(typeof(Dictionary<int, string>)));
        }

        [Fact]
        public void Collections_ComeBackWithTheirItems()
        {
            var stack = new Stack<int>(new[] { 1, 2, 3 });
            var loose = new Loose
            {
                Stack = stack, Queue = new Queue<int>(new[] { 1, 2, 3 }), List = new ArrayList { 1, "a" },
                Table = new Hashtable { { "k", 5 } }, Map = new Dictionary<string, int> { { "m", 1 } },
                Items = new List<int> { 4 }, Any = new[] { 1, 2 },
            };
            Loose back;
            using (var buffer = loose.ToJson())
                back = buffer.FromJson<Loose>();

            Assert.Equal(3, back.Stack.Peek());
            Assert.Equal(stack, back.Stack);
            Assert.Equal(new[] { 1, 2, 3 }, back.Queue);
            Assert.Equal(new ArrayList { "1", "a" }, back.List);
            Assert.Equal("5", back.Table["k"]);
            Assert.Equal(new Dictionary<object, object> { { "m", "1" } }, back.Map);
            Assert.Equal(new ArrayList { "4" }, back.Items);
            Assert.Equal(new ArrayList { "1", "2" }, back.Any);
        }

        [Fact]
        public void UnknownKeysAreIgnored_AndNullGivesNull()
        {
            var back = "{\"x\":{\"y\":[1]},\"Node\":null,\"Count\":null,\"Items\":null,\"Map\":null,\"z\":2}".FromJsonStr<Loose>();
            Assert.Null(back.Node);
            Assert.Null(back.Count);
            Assert.Null(back.Items);
            Assert.Null(back.Map);
            Assert.Equal(3, "{\"Count\":3}".FromJsonStr<Loose>().Count);
        }

        [Fact]
        public void RepeatedKey_FailsWithTheDictionarysError_AndRaisesAWarning()
        {
            var json = "{\"a\":1,\"a\":2}";
            Assert.Throws<ArgumentException>(() => json.FromJsonStr<Dictionary<string, int>>());

            var warnings = new List<object>();
            JsonMain.WarningOccured = warnings.Add;
            try
            {
                Assert.Throws<ArgumentException>(() => json.FromJsonStr<Dictionary<string, int>>());
            }
            finally
            {
                JsonMain.WarningOccured = null;
            }
            Assert.Single(warnings);
            Assert.Contains("System.String", warnings[0].ToString());
        }

        public abstract class Shape
        {
        }

        [Fact]
        public void AbstractItemType_FailsEveryTime()
        {
            Assert.Throws<JsonException>(() => "[{}]".FromJsonStr<List<Shape>>());
            Assert.Throws<JsonException>(() => "[{}]".FromJsonStr<List<Shape>>());
        }

        [Theory]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1,}")]
        [InlineData("{\"a\":\"x")]
        [InlineData("[tru]")]
        public void MalformedJson_Fails(string json)
        {
            Assert.Throws<JsonException>(() => json.FromJsonStr<Dictionary<string, int>>());
        }
    }
}
