using System.Collections.Generic;
using Json;
using Json.Buffers;
using Xunit;

namespace Json.Tests
{
    public class Inner
    {
        [Json] public int A;
        [Json("b")] public int B;
        [Json(Tags = "secret")] public string C;
        [Json] public Inner Child;

        public static Inner Make()
        {
            return new Inner { A = 1, B = 2, C = "c", Child = new Inner { A = 3, B = 4, C = "d" } };
        }
    }

    public class Outer
    {
        [Json(SkipKeys = "b", SkipTags = "secret")] public Inner Cut;
        [Json(SkipKeys = "b", SkipDepth = 1)] public Inner Shallow;
        [Json] public Inner Plain;

        public static Outer Make()
        {
            return new Outer { Cut = Inner.Make(), Shallow = Inner.Make(), Plain = Inner.Make() };
        }
    }

    public class Deep
    {
        [Json(SkipKeys = "b, ,b", SkipDepth = 2)] public Inner Two;
        [Json(SkipKeys = "A")] public Inner NotRenamed;
        [Json(SkipTags = "secret")] public List<Inner> Items;
    }

    public class Picky
    {
        [Json] public int Kept;
        [Json, JsonSkip] public int Skipped;
        public int Plain;
        [Json] public int Prop { get; set; }
        [JsonSkip] public int SkippedProp { get; set; }
    }

    public class MemberTests
    {
        static Dictionary<string, object> At(Dictionary<string, object> obj, string member)
        {
            return Parsed.Obj(obj[member]);
        }

        static void AssertWhole(Dictionary<string, object> inner)
        {
            Assert.True(inner.ContainsKey("A"));
            Assert.True(inner.ContainsKey("b"));
            Assert.True(inner.ContainsKey("C"));
        }

        static void AssertCut(Dictionary<string, object> inner, bool tagsToo)
        {
            Assert.True(inner.ContainsKey("A"));
            Assert.False(inner.ContainsKey("b"));
            Assert.Equal(!tagsToo, inner.ContainsKey("C"));
        }

        [Theory]
        [InlineData("ToJson")]
        [InlineData("ToJsonStr")]
        [InlineData("Json2WriterT")]
        public void Constraints_LeaveMembersOutOfTheValue(string writer)
        {
            var json = Parsed.ReadObj(Parsed.Write(writer, Outer.Make()));
            AssertCut(At(json, "Cut"), true);
            AssertCut(At(At(json, "Cut"), "Child"), true);
            AssertCut(At(json, "Shallow"), false);
            AssertWhole(At(At(json, "Shallow"), "Child"));
            AssertWhole(At(json, "Plain"));
            AssertWhole(At(At(json, "Plain"), "Child"));
        }

        [Theory]
        [InlineData("ToJson")]
        [InlineData("ToJsonStr")]
        [InlineData("Json2WriterT")]
        public void Caches_KeepConstrainedAndWholeWritesApart(string writer)
        {
            AssertWhole(Parsed.ReadObj(Parsed.Write(writer, Inner.Make())));
            Constraints_LeaveMembersOutOfTheValue(writer);
            var inner = Parsed.ReadObj(Parsed.Write(writer, Inner.Make()));
            AssertWhole(inner);
            AssertWhole(At(inner, "Child"));
            Assert.Equal(Parsed.Write(writer, Inner.Make()), Parsed.Write(writer, Inner.Make()));
        }

        [Theory]
        [InlineData("ToJson")]
        [InlineData("ToJsonStr")]
        [InlineData("Json2WriterT")]
        public void SkipDepth_CountsObjectLevels_AndKeysSkipOnlyRenamedMembers(string writer)
        {
            var deep = new Deep
            {
                Two = Inner.Make(), NotRenamed = Inner.Make(), Items = new List<Inner> { Inner.Make() },
            };
            deep.Two.Child.Child = Inner.Make();
            var json = Parsed.ReadObj(Parsed.Write(writer, deep));
            AssertCut(At(json, "Two"), false);
            AssertCut(At(At(json, "Two"), "Child"), false);
            AssertWhole(At(At(At(json, "Two"), "Child"), "Child"));
            AssertWhole(At(json, "NotRenamed"));
            var item = Parsed.Obj(((System.Collections.ArrayList)json["Items"])[0]);
            Assert.False(item.ContainsKey("C"));
            Assert.False(At(item, "Child").ContainsKey("C"));
        }

        [Fact]
        public void ClrNames_AreNotSkippedByKey()
        {
            var json = Parsed.ReadObj(Outer.Make().ToJsonStr(true));
            var cut = At(json, "Cut");
            Assert.True(cut.ContainsKey("B"));
            Assert.False(cut.ContainsKey("C"));
            Assert.True(At(json, "Shallow").ContainsKey("B"));
            // The same constraints with JSON names afterwards still skip by key.
            Assert.False(At(Parsed.ReadObj(Outer.Make().ToJsonStr()), "Cut").ContainsKey("b"));
        }

        [Fact]
        public void ClrNames_EndWithTheCall_EvenWhenItFails()
        {
            Assert.Throws<JsonException>(() => new Loose { Table = new System.Collections.Hashtable() }.ToJsonStr(true));
            Assert.Throws<JsonException>(() => "{\"a\":".FromJsonStr<Inner>(true));
            Assert.Contains("\"b\":2", Parsed.Write("ToJson", Inner.Make()));
            using (var buffer = new TextBuffer("{\"b\":2}"))
                Assert.Equal(2, buffer.FromJson<Inner>().B);
        }

        [Fact]
        public void SkippedAndUnmarkedMembers_AreNeitherWrittenNorRead()
        {
            var picky = new Picky { Kept = 1, Skipped = 2, Plain = 3, Prop = 4, SkippedProp = 5 };
            Assert.Equal("{\"Kept\":1,\"Prop\":4}", picky.ToJsonStr());
            using (var buffer = picky.ToJson())
                Assert.Equal("{\"Kept\":1,\"Prop\":4}", buffer.ToString());

            var back = "{\"Kept\":1,\"Skipped\":2,\"Plain\":3,\"Prop\":4,\"SkippedProp\":5}".FromJsonStr<Picky>();
            Assert.Equal((1, 0, 0, 4, 0), (back.Kept, back.Skipped, back.Plain, back.Prop, back.SkippedProp));
        }
    }
}
