/*
 * Stores text as a list of fixed-size char chunks taken from TextChunkPool, so large text can be
 * built without copying into one contiguous array. A character position maps to chunk position /
 * ChunkSize at offset position % ChunkSize. Every read, copy and append walks the chunks with that
 * split, taking at most the rest of the current chunk per step. Capacity only grows: EnsureChunk
 * extends the chunk list in blocks of ChunkBlock slots and fills it with pooled chunks, and Clear
 * keeps them. Dispose, or the finalizer if Dispose was never called, hands the chunks back to the
 * pool and sets the length to -1.
 */
using System;
using System.IO;
using System.Text;
#nullable enable annotations

namespace Json.Buffers
{
    public class TextBuffer : IDisposable
    {
        // chunk sizes
        public const int ChunkSize = 2048;
        /// <summary>
        /// The chunk-list array grows in steps of this many slots, so adding chunks rarely
        /// reallocates it.
        /// </summary>
        public const int ChunkBlock = 64;

        /// <summary>
        /// Only the first _nChunks slots hold chunks; the slots after them are null.
        /// </summary>
        private char[][]? _chunks;
        /// <summary>
        /// Number of chunks taken from the pool, which is also the count handed back on Dispose.
        /// </summary>
        private int _nChunks;

        /// <summary>
        /// Characters in use, or -1 after Dispose, which is what Disposed tests.
        /// </summary>
        private int _length;
        public int Length => _length;

        public int Capacity => _nChunks * ChunkSize;

        public bool Disposed => _length == -1;

        /// <summary>
        /// Reserves chunks for the whole string first, so the append only fills them.
        /// </summary>
        public TextBuffer(string str)
            : this(str.Length)
        {
            Append(str);
        }

        public TextBuffer(int capacity = 0)
        {
            EnsureCapacity(capacity);
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~TextBuffer()
        {
            if (_chunks is not null)
                TextChunkPool.Return(_chunks, _nChunks);
        }

        public void Dispose()
        {
            // helps debugging
            if (Disposed)
                return;

            // After the chunks are returned, the list is dropped so only the pool holds them; a
            // second Dispose returns early on the -1 length.
            if (_chunks is not null)
                TextChunkPool.Return(_chunks, _nChunks);

            _chunks = null;
            _nChunks = 0;
            _length = -1;

            GC.SuppressFinalize(this);
        }

        public char this[int index]
        {
            get
            {
                if (index >= _length)
                    throw new IndexOutOfRangeException(nameof(index));

                // Example: index 5000 reads chunk 5000 / 2048 = 2 at offset 5000 % 2048 = 904.
                return _chunks![index / ChunkSize][index % ChunkSize];
            }
        }

        #region

        public TextBuffer Copy()
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            // The constructor reserves chunks for _length, and the initializer then sets the
            // length so the loop can fill the chunks directly instead of appending. For length
            // 3000 the loop copies 2048 chars, then 952.
            var buff = new TextBuffer(_length) { _length = _length };

            var i = 0;
            var len = _length;

            while (len > 0)
            {
                var take = len >= ChunkSize ? ChunkSize : len;
                Array.Copy(_chunks![i], buff._chunks![i], take);

                // len goes to zero or below after the last, partial chunk, which ends the loop.
                len -= ChunkSize;
                i++;
            }

            return buff;
        }

        #endregion

        #region Get

        /// <summary>
        /// pos must be below Length, so even a zero-length copy at the very end is rejected.
        /// </summary>
        public void CopyTo(int pos, char[] buffer, int index, int num)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            if (pos >= _length)
                throw new IndexOutOfRangeException(nameof(pos));

            if (pos + num > _length)
                throw new IndexOutOfRangeException(nameof(num));

            var iChunk = pos / ChunkSize;
            var iPos = pos % ChunkSize;

            while (num > 0)
            {
                // Takes at most the rest of the current chunk; after the first step every copy
                // starts at offset 0. Example: pos 2000, num 100 copies 48 chars from chunk 0,
                // then 52 from chunk 1.
                var take = ChunkSize - iPos;
                if (take > num)
                    take = num;

                Array.Copy(_chunks![iChunk], iPos, buffer, index, take);

                index += take;
                num -= take;

                iChunk++;
                iPos = 0;
            }
        }

        public void AppendTo(StringBuilder sb, int pos, int num)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            if (sb is null)
                throw new NullReferenceException(nameof(sb));

            if (pos >= _length)
                throw new IndexOutOfRangeException(nameof(pos));

            if (pos + num > _length)
                throw new IndexOutOfRangeException(nameof(num));

            var iChunk = pos / ChunkSize;
            var iPos = pos % ChunkSize;

            while (num > 0)
            {
                var take = ChunkSize - iPos;
                if (take > num)
                    take = num;

                sb.Append(_chunks![iChunk], iPos, take);
                num -= take;

                iChunk++;
                iPos = 0;
            }
        }

        public override string ToString()
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            // Zero chunks occurs only when nothing was ever reserved, e.g. a buffer created with
            // capacity 0 and never appended to.
            if (_nChunks == 0)
                return string.Empty;

            // A single chunk becomes a string directly, without a StringBuilder.
            if (_nChunks == 1)
                return new string(_chunks![0], 0, _length);

            var sb = new StringBuilder(_length);

            var iChunk = 0;
            var len = _length;

            while (len > 0)
            {
                sb.Append(_chunks![iChunk++], 0, len > ChunkSize ? ChunkSize : len);
                len -= ChunkSize;
            }

            return sb.ToString();
        }

        public string Substring(int pos, int num)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            if (pos >= _length)
                throw new IndexOutOfRangeException(nameof(pos));

            if (pos + num > _length)
                throw new IndexOutOfRangeException(nameof(num));

            var posChunk1 = pos / ChunkSize;
            // This is the chunk holding the position just past the range. When it equals the
            // starting chunk, the range fits in one chunk. Example: pos 100, num 50 gives chunks 0
            // and 0, so one new string. Pos 2040, num 20 gives 0 and 1, so the loop joins 8 + 12
            // chars.
            var posChunk2 = (pos + num) / ChunkSize;
            var posOfChunk = pos % ChunkSize;

            if (posChunk1 == posChunk2)
                return new string(_chunks![posChunk1], posOfChunk, num);

            var sb = new StringBuilder(_length);
            while (num > 0)
            {
                var take = ChunkSize - posOfChunk;
                if (take > num)
                    take = num;

                sb.Append(_chunks![posChunk1], posOfChunk, take);
                num -= take;

                posChunk1++;
                posOfChunk = 0;
            }

            return sb.ToString();
        }

        #endregion

        #region Write

        /// <summary>
        /// Appends everything decoded from input after the current text; disposing the StreamReader
        /// at the end also closes input.
        /// </summary>
        public void ReadFrom(Stream input, Encoding encoding)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            using var reader = new StreamReader(input, encoding);

            while (true)
            {
                var iChunk = _length / ChunkSize;
                var offset = _length % ChunkSize;

                // The chunk is taken before reading, so when the text ends exactly on a chunk
                // boundary one empty chunk is still added.
                EnsureChunk(iChunk);

                // Each read is limited to the space left in the current chunk, so the next pass
                // moves on to the following chunk; 0 means the input is exhausted.
                var n = reader.Read(_chunks![iChunk], offset, ChunkSize - offset);
                if (n == 0)
                    break;

                _length += n;
            }
        }

        /// <summary>
        /// Disposing the StreamWriter at the end flushes the text and also closes output.
        /// </summary>
        public void WriteTo(Stream output, Encoding encoding)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            using var writer = new StreamWriter(output, encoding);

            var i = 0;
            var len = _length;

            while (len > 0)
            {
                writer.Write(_chunks![i++], 0, len > ChunkSize ? ChunkSize : len);
                len -= ChunkSize;
            }
        }

        /// <summary>
        /// Leaves output open and unflushed for the caller.
        /// </summary>
        public void WriteTo(TextWriter output)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            var i = 0;
            var len = _length;

            while (len > 0)
            {
                output.Write(_chunks![i++], 0, len > ChunkSize ? ChunkSize : len);
                len -= ChunkSize;
            }
        }

        /// <summary>
        /// len 0 means up to the end. Example: pos 3000 on a 5000-char buffer writes 2000 chars.
        /// That is chunk 1 at offset 952: first 1096 chars to the end of chunk 1, then 904 from
        /// chunk 2 at offset 0.
        /// </summary>
        public void WriteTo(TextWriter output, int pos, int len = 0)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            if (len == 0)
                len = _length - pos;

            var begin = pos;
            var end = pos + len;

            var i = begin / ChunkSize;
            pos = begin % ChunkSize;

            // Write first chunk
            if (pos != 0)
            {
                len = ChunkSize - pos;
                if (len > end - begin)
                    len = end - begin;

                output.Write(_chunks![i++], pos, len);

                begin += len;
            }

            while (begin < end)
            {
                len = end - begin;
                if (len > ChunkSize)
                    len = ChunkSize;

                output.Write(_chunks![i++], 0, len);

                begin += len;
            }
        }

        #endregion

        #region Append

        public TextBuffer Append(char ch)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            // The length advances before the chunk is ensured, and the character goes at the old
            // length.
            var cursor = _length++;

            var iChunk = cursor / ChunkSize;
            EnsureChunk(iChunk);

            _chunks![iChunk][cursor % ChunkSize] = ch;

            return this;
        }

        /// <summary>
        /// count 0 means the rest of str from index, so an empty string appends nothing. Note that
        /// count is derived before index is validated.
        /// </summary>
        public TextBuffer Append(string str, int index = 0, int count = 0)
        {
            if (str is null)
                throw new ArgumentException(nameof(str));

            if (count == 0)
                count = str.Length - index;

            if (index < 0)
                throw new ArgumentException(nameof(index));

            if (count < 0)
                throw new ArgumentException(nameof(count));

            if (index + count > str.Length)
                throw new ArgumentException("index, count");

            if (count == 1)
                return Append(str[index]);

            // Reserving all needed chunks up front means the copy loop never allocates.
            EnsureCapacity(_length + count);

            var iChunk = _length / ChunkSize;
            var offset = _length % ChunkSize;

            while (count > 0)
            {
                // First fill the rest of the current chunk, then whole chunks. Example: at length
                // 2040, appending 20 chars copies 8 into chunk 0 and 12 into chunk 1.
                var take = ChunkSize - offset;
                if (take > count)
                    take = count;

                str.CopyTo(index, _chunks![iChunk], offset, take);

                index += take;
                count -= take;
                _length += take;

                iChunk++;
                offset = 0;
            }

            return this;
        }

        public TextBuffer Append(char[] buffer, int index, int count)
        {
            if (buffer is null)
                throw new ArgumentException(nameof(buffer));

            if (index < 0)
                throw new ArgumentException(nameof(index));

            if (count < 0)
                throw new ArgumentException(nameof(count));

            if (index + count > buffer.Length)
                throw new ArgumentException("index, count");

            if (count == 0)
                return this;

            if (count == 1)
                return Append(buffer[index]);

            EnsureCapacity(_length + count);

            var iChunk = _length / ChunkSize;
            var offset = _length % ChunkSize;

            while (count > 0)
            {
                var take = ChunkSize - offset;
                if (take > count)
                    take = count;

                Array.Copy(buffer, index, _chunks![iChunk], offset, take);

                index += take;
                count -= take;
                _length += take;

                iChunk++;
                offset = 0;
            }

            return this;
        }

        public TextBuffer Append(StringBuilder sb, int index, int count)
        {
            if (sb is null)
                throw new ArgumentException("buffer");

            if (index < 0)
                throw new ArgumentException(nameof(index));

            if (count < 0)
                throw new ArgumentException(nameof(count));

            if (index + count > sb.Length)
                throw new ArgumentException("index, count");

            if (count == 0)
                return this;

            if (count == 1)
                return Append(sb[index]);

            EnsureCapacity(_length + count);

            var iChunk = _length / ChunkSize;
            var offset = _length % ChunkSize;

            while (count > 0)
            {
                var take = ChunkSize - offset;
                if (take > count)
                    take = count;

                sb.CopyTo(index, _chunks![iChunk], offset, take);

                index += take;
                count -= take;
                _length += take;

                iChunk++;
                offset = 0;
            }

            return this;
        }

        /// <summary>
        /// Streams buf's chunks in through a TextBufferWriter; disposing that writer only drops its
        /// reference, so this buffer stays usable.
        /// </summary>
        public TextBuffer Append(TextBuffer buf)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            using var writer = new TextBufferWriter(this);

            buf.WriteTo(writer);

            return this;
        }

        /// <summary>
        /// pos and len mean the same as in WriteTo(TextWriter, int, int); len 0 takes the rest of
        /// buf.
        /// </summary>
        public TextBuffer Append(TextBuffer buf, int pos, int len = 0)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            using var writer = new TextBufferWriter(this);

            buf.WriteTo(writer, pos, len);

            return this;
        }

        #endregion

        /// <summary>
        /// Only the length resets; the chunks stay reserved and Capacity is unchanged.
        /// </summary>
        public void Clear()
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            _length = 0;
        }

        /// <summary>
        /// Reserves chunks up to index capacity / ChunkSize, so capacity 2048 gives 2 chunks and
        /// 5000 gives 3; capacity 0 or less reserves nothing.
        /// </summary>
        public void EnsureCapacity(int capacity)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(TextBuffer));

            if (capacity > 0)
            {
                var iChunk = capacity / ChunkSize;
                EnsureChunk(iChunk);
            }
        }

        private void EnsureChunk(int iChunk)
        {
            if (iChunk < _nChunks)
                return;

            var len = iChunk + 1;

            EnsureChunkList(len);
            TakeChunks(len - _nChunks);
        }

        private void EnsureChunkList(int len)
        {
            // Rounds the slot count up to a multiple of ChunkBlock: 3 becomes 64, 65 becomes 128.
            var mod = len % ChunkBlock;
            if (mod > 0)
                len += (ChunkBlock - mod);

            if (_chunks is null)
                _chunks = new char[len][];
            else if (len > _chunks.Length)
                Array.Resize(ref _chunks, len);
        }

        /// <summary>
        /// Fills the next count slots from the pool, advancing _nChunks with each one.
        /// </summary>
        private void TakeChunks(int count)
        {
            for (var i = 0; i < count; i++)
                _chunks![_nChunks++] = TextChunkPool.Take();
        }
    }
}
