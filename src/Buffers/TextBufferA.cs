/*
 * Holds text in one contiguous char array that grows in BlockSize steps, and recycles whole buffer
 * objects through TextBufferAPool. Instances come only from Take, which reuses a pooled buffer
 * when there is one. Dispose, or the finalizer when the object becomes unreachable, clears the
 * buffer and puts it back in the pool. The finalizer also re-registers the object, so it can be
 * finalized again after its next reuse.
 */
using System;
using System.IO;
using System.Text;

namespace Json.Buffers
{
    public class TextBufferA : IDisposable
    {
        public const int BlockSize = 2048;

        private char[] _buf;

        private int _length;
        public int Length => _length;

        public int Capacity => _buf.Length;

        #region Pool

        /// <summary>
        /// The capacity argument only sizes a newly created buffer; a pooled one comes back at
        /// whatever size it already has.
        /// </summary>
        public static TextBufferA Take(int capacity = BlockSize)
        {
            return TextBufferAPool.TryTake(capacity) ?? new TextBufferA(capacity);
        }

        #endregion

        #region Pool

        private TextBufferA(int capacity = BlockSize)
        {
            _buf = new char[capacity];
            _length = 0;
        }

        /// <summary>
        /// During shutdown or unload the object is left to be collected. Otherwise it goes back
        /// into the pool, which keeps it reachable, and is re-registered so the same path runs the
        /// next time it is dropped.
        /// </summary>
        ~TextBufferA()
        {
            // compensate for gc finalize thread termination
            if (Environment.HasShutdownStarted || AppDomain.CurrentDomain.IsFinalizingForUnload())
                return;

            TextBufferAPool.Return(this);
            GC.ReRegisterForFinalize(this);
        }

        /// <summary>
        /// Finalization is not suppressed here; while the buffer sits in the pool, the pool's
        /// reference keeps the finalizer from running.
        /// </summary>
        public void Dispose()
        {
            TextBufferAPool.Return(this);
        }

        #endregion

        public char this[int index] => _buf[index];

        #region Get

        public void CopyTo(int pos, char[] buffer, int index, int num)
        {
            Array.Copy(_buf, pos, buffer, index, num);
        }

        public string Substring(int pos, int num)
        {
            return new string(_buf, pos, num);
        }

        #endregion

        #region Write

        public void ReadFrom(Stream input, Encoding encoding)
        {
            using var reader = new StreamReader(input, encoding);

            var posInBuf = _length;

            // ensure capacity
            if (posInBuf == _buf.Length)
                Array.Resize(ref _buf, _buf.Length + BlockSize);

            while (true)
            {
                var n = reader.Read(_buf, posInBuf, _buf.Length - posInBuf);
                if (n == 0)
                    break;

                posInBuf += n;

                // ensure capacity
                if (posInBuf == _buf.Length)
                    Array.Resize(ref _buf, _buf.Length + BlockSize);
            }

            // Disposing the reader at the end of the method also closes input.
            _length = posInBuf;
        }

        public void WriteTo(Stream output, Encoding encoding)
        {
            // Disposing the StreamWriter flushes the text and closes output.
            using var writer = new StreamWriter(output, encoding);

            writer.Write(_buf, 0, _length);
        }

        public void WriteTo(TextWriter output)
        {
            output.Write(_buf, 0, _length);
        }

        public override string ToString()
        {
            return new string(_buf, 0, _length);
        }

        #endregion

        #region Append

        public TextBufferA Append(char ch)
        {
            // The length advances first, so EnsureCapacity sees the new length: at capacity 2048
            // and length 2048, the array grows to 4096 before the char is stored at index 2048.
            var cursor = _length++;

            EnsureCapacity(_length);

            _buf[cursor] = ch;

            return this;
        }

        public TextBufferA Append(string str)
        {
            // A null string reaches the three-argument overload and throws ArgumentException
            // there.
            return Append(str, 0, str?.Length ?? 0);
        }

        public TextBufferA Append(string str, int index, int count)
        {
            if (str == null)
                throw new ArgumentException(nameof(str));

            if (index < 0)
                throw new ArgumentException(nameof(index));

            if (count < 0)
                throw new ArgumentException(nameof(count));

            if (index + count > str.Length)
                throw new ArgumentException("index, count");

            if (count == 0)
                return this;

            if (count == 1)
                return Append(str[index]);

            var offset = _length;
            // The length is raised by count before the copy, and the copy goes to the old length
            // saved in offset.
            EnsureCapacity(_length += count);

            str.CopyTo(index, _buf, offset, count);

            return this;
        }

        public TextBufferA Append(char[] buffer, int index, int count)
        {
            if (buffer == null)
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

            var offset = _length;
            EnsureCapacity(_length += count);

            Array.Copy(buffer, index, _buf, offset, count);

            return this;
        }

        #endregion

        #region Manipulate Capacity

        public void EnsureCapacity(int capacity)
        {
            if (capacity <= _buf.Length)
                return;

            // Rounds to (capacity / BlockSize + 1) * BlockSize: 2049 gives 4096, and an exact 4096
            // gives 6144.
            capacity = (capacity / BlockSize + 1) * BlockSize;
            Array.Resize(ref _buf, capacity);
        }

        public void Clear()
        {
            _length = 0;
        }

        #endregion
    }

    /// <summary>
    /// Shared by all threads, so every access to the list goes through _lock.
    /// </summary>
    public static class TextBufferAPool
    {
        private static readonly object _lock = new();
        private static readonly System.Collections.Generic.List<TextBufferA> _pool = new();

        /// <summary>
        /// Returns the most recently pooled buffer, or null when the pool is empty; capacity is not
        /// consulted.
        /// </summary>
        public static TextBufferA? TryTake(int capacity = TextBufferA.BlockSize)
        {
            lock (_lock)
            {
                if (_pool.Count == 0)
                    return null;

                var i = _pool.Count - 1;
                var buf = _pool[i];
                _pool.RemoveAt(i);

                return buf;
            }
        }

        /// <summary>
        /// A buffer already in the pool is not added again, so a second Dispose cannot have it
        /// handed out twice.
        /// </summary>
        public static void Return(TextBufferA buf)
        {
            // Clearing first means a reused buffer starts at length 0. Contains scans the whole
            // pool.
            buf.Clear();

            lock (_lock)
                if (!_pool.Contains(buf))
                    _pool.Add(buf);
        }
    }
}
