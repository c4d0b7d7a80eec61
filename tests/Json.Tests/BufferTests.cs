using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Json.Buffers;
using Xunit;

namespace Json.Tests
{
    public class BufferTests
    {
        // 2060 chars: the first chunk boundary (2048) falls between '7' and '8'.
        static readonly string Big = new string('a', 2040) + "0123456789ABCDEFGHIJ";

        static TextBuffer MakeBuffer(out string expected)
        {
            var buf = new TextBuffer();
            buf.Append('x').Append(Big).Append(Big, 2040, 5).Append(Big.ToCharArray(), 2045, 10)
               .Append(new StringBuilder(Big), 2050, 10);
            expected = "x" + Big + "01234" + "56789ABCDE" + "ABCDEFGHIJ";
            return buf;
        }

        /// <summary>
        /// Takes chunks from the shared pool, 16 at a time, until it hands out this one.
        /// </summary>
        static bool PoolHandsOut(char[] chunk)
        {
            var taken = new List<char[]>();
            try
            {
                for (var i = 0; i < 10000; i++)
                {
                    var batch = TextChunkPool.Take(16);
                    taken.AddRange(batch);
                    if (batch.Contains(chunk))
                        return true;
                }
                return false;
            }
            finally
            {
                TextChunkPool.Return(taken.ToArray(), taken.Count);
            }
        }

        [Fact]
        public void TextBuffer_AppendsAcrossChunks()
        {
            using (var buf = MakeBuffer(out var expected))
            {
                Assert.Equal(expected, buf.ToString());
                Assert.Equal(expected.Length, buf.Length);
                Assert.Equal(2 * TextBuffer.ChunkSize, buf.Capacity);

                using (var other = new TextBuffer("pre"))
                {
                    other.Append(buf).Append(buf, 2040, 20).Append(buf, 2070);
                    Assert.Equal("pre" + expected + expected.Substring(2040, 20) + expected.Substring(2070), other.ToString());
                }
            }
        }

        [Fact]
        public void TextBuffer_ReadsAcrossChunks()
        {
            using (var buf = MakeBuffer(out var expected))
            {
                Assert.Equal(expected[2047], buf[2047]);
                Assert.Equal(expected[2048], buf[2048]);
                Assert.Throws<IndexOutOfRangeException>(() => buf[buf.Length]);
                Assert.Equal(expected.Substring(2040, 20), buf.Substring(2040, 20));
                Assert.Equal(expected.Substring(0, 2048), buf.Substring(0, 2048));
                Assert.Equal(expected.Substring(5, 3), buf.Substring(5, 3));

                var chars = new char[22];
                buf.CopyTo(2040, chars, 1, 20);
                Assert.Equal(expected.Substring(2040, 20), new string(chars, 1, 20));
                var sb = new StringBuilder("<");
                buf.AppendTo(sb, 2040, 20);
                Assert.Equal("<" + expected.Substring(2040, 20), sb.ToString());
                Assert.Throws<IndexOutOfRangeException>(() => buf.Substring(2070, 100));

                using (var copy = buf.Copy())
                {
                    buf.Clear();
                    Assert.Equal(0, buf.Length);
                    Assert.Equal(expected, copy.ToString());
                }
                Assert.Equal("", buf.ToString());
            }
        }

        [Fact]
        public void TextBuffer_ReadsAndWritesStreamsAndWriters()
        {
            var text = string.Concat(Enumerable.Repeat("\u00e9t\u00e9 \u4e2d ", 700));
            using (var buf = new TextBuffer("<"))
            {
                buf.ReadFrom(new MemoryStream(Encoding.UTF8.GetBytes(text)), Encoding.UTF8);
                Assert.Equal("<" + text, buf.ToString());

                var output = new MemoryStream();
                buf.WriteTo(output, new UTF8Encoding(false));
                Assert.Equal("<" + text, Encoding.UTF8.GetString(output.ToArray()));

                var writer = new StringWriter();
                buf.WriteTo(writer);
                buf.WriteTo(writer, 2040, 20);
                buf.WriteTo(writer, 4096);
                Assert.Equal("<" + text + buf.Substring(2040, 20) + buf.Substring(4096, buf.Length - 4096), writer.ToString());
            }
        }

        [Fact]
        public void TextBuffer_Dispose_ReturnsChunksToThePool()
        {
            var buf = new TextBuffer(new string('\uE000', 3000));
            buf.Dispose();
            buf.Dispose();
            Assert.True(buf.Disposed);
            Assert.Throws<ObjectDisposedException>(() => buf.ToString());
            Assert.Throws<ObjectDisposedException>(() => buf.Append('x'));

            var found = new List<char[]>();
            for (var i = 0; i < 100000 && found.Count < 2; i++)
            {
                var taken = TextChunkPool.Take();
                if (taken[0] == '\uE000')
                    found.Add(taken);
            }
            Assert.Equal(2, found.Count);
            Assert.Equal(TextBuffer.ChunkSize, found[0].Length);
            TextChunkPool.Return(found.ToArray(), 2);
        }

        [Fact]
        public void TextChunkPool_TakesAndReturns()
        {
            var chunks = TextChunkPool.Take(3);
            Assert.Equal(3, chunks.Length);
            Assert.All(chunks, c => Assert.Equal(TextBuffer.ChunkSize, c.Length));
            Assert.Equal(3, chunks.Distinct().Count());
            TextChunkPool.Return(chunks, 2);
            Assert.True(PoolHandsOut(chunks[1]));
        }

        [Fact]
        public void TextChunkThreadLocalPool_KeepsTheLastChunksThatFit()
        {
            var pool = new TextChunkThreadLocalPool();
            var chunks = Enumerable.Range(0, 5).Select(i => new char[TextBuffer.ChunkSize]).ToArray();
            Assert.Equal(3, pool.Return(chunks, 5));
            Assert.Equal(1, pool.Return(chunks, 1));
            Assert.Same(chunks[4], pool.Take());
            Assert.Same(chunks[3], pool.Take());
            Assert.Null(pool.Take());
            Assert.Same(TextChunkPool.ThreadLocalPool, TextChunkPool.ThreadLocalPool);
        }

        [Fact]
        public void TextBufferA_AppendsGrowsAndGoesBackToThePool()
        {
            var buf = TextBufferA.Take();
            buf.Append('x').Append(Big).Append(Big, 2040, 5).Append(Big.ToCharArray(), 2045, 10);
            var expected = "x" + Big + "01234" + "56789ABCDE";
            Assert.Equal(expected, buf.ToString());
            Assert.Equal(4096, buf.Capacity);
            Assert.Equal(expected[2048], buf[2048]);
            Assert.Equal("01234", buf.Substring(2041, 5));
            var chars = new char[3];
            buf.CopyTo(1, chars, 0, 3);
            Assert.Equal("aaa", new string(chars));
            buf.EnsureCapacity(4096);
            Assert.Equal(4096, buf.Capacity);
            buf.EnsureCapacity(4097);
            Assert.Equal(6144, buf.Capacity);

            var output = new MemoryStream();
            buf.WriteTo(output, new UTF8Encoding(false));
            var writer = new StringWriter();
            buf.WriteTo(writer);
            Assert.Equal(expected, writer.ToString());

            buf.Clear();
            buf.ReadFrom(new MemoryStream(output.ToArray()), Encoding.UTF8);
            Assert.Equal(expected, buf.ToString());

            buf.Dispose();
            buf.Dispose();
            var again = TextBufferA.Take();
            Assert.Same(buf, again);
            Assert.Equal(0, again.Length);
            var other = TextBufferA.Take();
            Assert.NotSame(again, other);
            other.Dispose();
            again.Dispose();
        }

        [Fact]
        public void TextBufferReader_ReadsLinesCharsAndTheRest()
        {
            using (var buf = new TextBuffer(Big + "\na\rb\r\nc\n\nd"))
            {
                var reader = new TextBufferReader(buf);
                Assert.Equal('a', reader.Peek());
                Assert.Equal('a', reader.Read());
                var chars = new char[2050];
                Assert.Equal(2050, reader.Read(chars, 0, 2050));
                Assert.Equal(Big.Substring(1, 2050), new string(chars));
                Assert.Equal(Big.Substring(2051), reader.ReadLine());
                Assert.Equal(new[] { "a", "b", "c", "", "d" }, new[] { reader.ReadLine(), reader.ReadLine(), reader.ReadLine(), reader.ReadLine(), reader.ReadLine() });
                Assert.Null(reader.ReadLine());
                Assert.Equal(-1, reader.Read());
                Assert.Equal(-1, reader.Peek());
                Assert.Equal(0, reader.Read(chars, 0, 5));
                Assert.Equal("", reader.ReadToEnd());

                var fromStart = new TextBufferReader(buf);
                var fromEnd = new TextBufferReader(buf, buf.Length);
                var fromMiddle = new TextBufferReader(buf, 2048);
                var text = buf.ToString();
                buf.Append("later");
                Assert.Equal(text, fromStart.ReadToEnd());
                Assert.Equal("", fromStart.ReadToEnd());
                Assert.Equal("", fromEnd.ReadToEnd());
                Assert.Equal(text.Substring(2048), fromMiddle.ReadToEnd());
                fromMiddle.Dispose();
                Assert.Throws<ObjectDisposedException>(() => fromMiddle.Read());
            }
        }

        [Fact]
        public void TextBufferWriter_AppendsToItsBuffer()
        {
            var writer = new TextBufferWriter();
            writer.Write('a');
            writer.Write("bc");
            writer.Write((string)null);
            writer.Write("xdefx".ToCharArray(), 1, 3);
            writer.Write(Big);
            var buf = writer.GetBuffer();
            Assert.Equal("abcdef" + Big, buf.ToString());
            writer.Dispose();
            Assert.Null(writer.GetBuffer());
            Assert.Throws<ObjectDisposedException>(() => writer.Write('a'));
            buf.Dispose();
        }

        static readonly byte[] Data = Encoding.UTF8.GetBytes("hello, hashing world");
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        [Fact]
        public void Md5Streams_PassDataThroughAndHashSeedsAndData()
        {
            var pre = HashStream.MakeSeed(Utf8, "pre");
            var post = HashStream.MakeSeed(Utf8, "po", "st");
            var expected = MD5.HashData(pre.Concat(Data).Concat(post).ToArray());

            var read = new Md5ReadStream(new MemoryStream(Data), pre, post);
            var copy = new MemoryStream();
            read.CopyTo(copy);
            Assert.Equal(Data, copy.ToArray());
            Assert.Equal(expected, read.GetHash());
            Assert.Equal(Convert.ToHexStringLower(expected), read.GetHashHex());
            read.Dispose();
            Assert.Equal(expected, read.GetHash());

            var output = new MemoryStream();
            var write = new Md5WriteStream(output, pre, post);
            write.Write(Data, 0, 5);
            write.Write(Data, 5, Data.Length - 5);
            write.Dispose();
            Assert.Equal(Data, output.ToArray());
            Assert.Equal(expected, write.GetHash());
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Data)), HashOf(new Md5WriteStream(null)));

            var timed = new Md5ReadStream(new TimedStream());
            Assert.True(timed.CanTimeout);
            timed.ReadTimeout = 5;
            timed.WriteTimeout = 6;
            Assert.Equal((5, 6), (timed.ReadTimeout, timed.WriteTimeout));
        }

        class TimedStream : MemoryStream
        {
            public override bool CanTimeout => true;
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
        }

        static string HashOf(HashWriteStream sink)
        {
            sink.Write(Data, 0, Data.Length);
            return sink.GetHashHex();
        }

        [Fact]
        public void HashStreams_TakeAnyAlgorithm()
        {
            var read = new HashReadStream(new MemoryStream(Data), SHA256.Create(), HashStream.MakeSeed(Utf8, "a", "b", "c"));
            read.CopyTo(Stream.Null);
            Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("abc").Concat(Data).ToArray()), read.GetHash());

            var sink = new HashWriteStream(null, SHA1.Create());
            Assert.True(sink.CanWrite);
            Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(Data)), HashOf(sink));
        }

        [Fact]
        public void MakeSeed_WritesThePreambleOnce()
        {
            var bom = Encoding.UTF8.GetPreamble();
            Assert.Equal(bom.Concat(Encoding.UTF8.GetBytes("a")), HashStream.MakeSeed(Encoding.UTF8, "a"));
            Assert.Equal(bom.Concat(Encoding.UTF8.GetBytes("ab")), HashStream.MakeSeed(Encoding.UTF8, "a", "b"));
            Assert.Equal(bom.Concat(Encoding.UTF8.GetBytes("a\u00e9c")), HashStream.MakeSeed(Encoding.UTF8, "a", null, "\u00e9c"));
            Assert.Equal(Encoding.Unicode.GetBytes("xy"), HashStream.MakeSeed(new UnicodeEncoding(false, false), "x", "y"));
        }
    }
}
