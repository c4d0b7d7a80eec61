using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Json;
using Json.Buffers;
using Json.Core.Readers;
using Json.Core.Writers;
using Xunit;

// The pools and JsonMain.WarningOccured are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Json.Tests
{
    public enum Color { Red = 1, Green = 2 }

    public class Node
    {
        [Json] public string Name;
        [Json] public List<Node> Children;

        public static string Shape(Node n)
        {
            if (n == null) return "null";
            return n.Name + "(" + (n.Children == null ? "-" : string.Join(",", n.Children.Select(Shape))) + ")";
        }
    }

    public class Sample
    {
        [Json] public int Int;
        [Json("long")] public long Long { get; set; }
        [Json] public double Double;
        [Json] public decimal Decimal;
        [Json] public bool Bool;
        [Json("text")] public string Text;
        [Json] public char Char;
        [Json] public char[] Chars;
        [Json] public byte[] Bytes;
        [Json] public Guid Guid;
        [Json] public DateTime Date { get; set; }
        [Json] public TimeSpan Span;
        [Json] public Color Color;
        [Json] public int? Set;
        [Json] public int? Unset;
        [Json] public int[] Ints;
        [Json] public List<string> Strings;
        [Json] public Stack<int> Stack;
        [Json] public Dictionary<string, int> ByName;
        [Json] public Dictionary<int, string> ById;
        [Json] public object Boxed;
        [Json] public Node Tree;
        [Json] public string NullText;
        [Json] public IList NullList;

        public const string Tricky = "say \"hi\" \\ back\nnext\ttab";

        public static Sample Make()
        {
            return new Sample
            {
                Int = -42, Long = 1L << 40, Double = 0.1, Decimal = 12.50m, Bool = true, Text = Tricky,
                Char = 'x', Chars = new[] { 'a', '"', 'b' }, Bytes = new byte[] { 0, 1, 2, 250, 255 },
                Guid = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                Date = new DateTime(2026, 12, 14, 10, 30, 15, 123, DateTimeKind.Utc),
                Span = new TimeSpan(1, 2, 3, 4, 5), Color = Color.Green, Set = 7,
                Ints = new[] { 1, 2, 3 }, Strings = new List<string> { "a", "b" },
                Stack = new Stack<int>(new[] { 1, 2, 3 }),
                ByName = new Dictionary<string, int> { { "q\"uote", 1 }, { "plain", 2 } },
                ById = new Dictionary<int, string> { { 1, "one" }, { 2, "two" } },
                Boxed = "boxed",
                Tree = new Node { Name = "root", Children = new List<Node> { new Node { Name = "left" }, new Node { Name = "right", Children = new List<Node>() } } },
            };
        }

        public void AssertEqual(Sample o)
        {
            Assert.Equal((Int, Long, Double, Decimal, Bool, Text, Char), (o.Int, o.Long, o.Double, o.Decimal, o.Bool, o.Text, o.Char));
            Assert.Equal((Guid, Date, Date.Kind, Span, Color, Set, Unset), (o.Guid, o.Date, o.Date.Kind, o.Span, o.Color, o.Set, o.Unset));
            Assert.Equal(Chars, o.Chars);
            Assert.Equal(Bytes, o.Bytes);
            Assert.Equal(Ints, o.Ints);
            Assert.Equal(Strings, o.Strings);
            Assert.Equal(Stack, o.Stack);
            Assert.Equal(ByName, o.ByName);
            Assert.Equal(ById, o.ById);
            Assert.Equal(Boxed, o.Boxed);
            Assert.Equal(Node.Shape(Tree), Node.Shape(o.Tree));
            Assert.Null(o.NullText);
            Assert.Null(o.NullList);
        }
    }

    public static class Parsed
    {
        /// <summary>
        /// Parses JSON text with the library's reader.
        /// </summary>
        public static object Read(string json)
        {
            using (var buffer = new TextBuffer(json))
                return new JsonReaderT(buffer).Parse();
        }

        public static Dictionary<string, object> Obj(object parsed)
        {
            return ((List<KeyValuePair<string, object>>)parsed).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public static Dictionary<string, object> ReadObj(string json)
        {
            return Obj(Read(json));
        }

        /// <summary>
        /// The three ways to write: ToJson (Json2Writer), ToJsonStr (Json2WriterStrT) and Json2WriterT.
        /// </summary>
        public static string Write(string writer, object obj)
        {
            switch (writer)
            {
                case "ToJson":
                    using (var buffer = obj.ToJson())
                        return buffer.ToString();
                case "ToJsonStr":
                    return obj.ToJsonStr();
                default:
                    return new Json2WriterT().Serialize(obj).ToString();
            }
        }
    }
}
