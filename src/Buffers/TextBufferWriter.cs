/*
 * Adapts a TextBuffer to TextWriter, so text-writing code such as TextBuffer.WriteTo can append
 * into it. The writer does not own the buffer: Dispose and Close only drop the reference, and the
 * buffer stays valid for the caller.
 */
using System;
using System.IO;
using System.Text;

namespace Json.Buffers
{
    public class TextBufferWriter : TextWriter
    {
        private TextBuffer? _buf;
        /// <summary>
        /// UTF-16 little-endian without a byte order mark, matching how chars are held in memory;
        /// nothing here encodes with it.
        /// </summary>
        private static readonly Encoding _encoding = new UnicodeEncoding(false, false);

        public override Encoding Encoding => _encoding;

        /// <summary>
        /// Creates its own empty buffer, reachable through GetBuffer until the writer is disposed.
        /// </summary>
        public TextBufferWriter() : this(new TextBuffer()) { }

        public TextBufferWriter(TextBuffer buf)
        {
            if (buf == null)
                throw new ArgumentNullException(nameof(buf));

            _buf = buf;
        }

        protected override void Dispose(bool disposing)
        {
            _buf = null;

            base.Dispose(disposing);
        }

        public override void Close()
        {
            Dispose(true);
        }

        public virtual TextBuffer? GetBuffer() => _buf;

        public override void Write(char value)
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            _buf.Append(value);
        }

        public override void Write(string? value)
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            // A null string is ignored here rather than passed on, since TextBuffer.Append throws
            // on null.
            if (value is not null)
                _buf.Append(value);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));

            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (buffer.Length - index < count)
                throw new ArgumentException("buffer length");

            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            _buf.Append(buffer, index, count);
        }
    }
}
