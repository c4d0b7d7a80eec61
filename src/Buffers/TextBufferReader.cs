/*
 * Exposes a TextBuffer as a TextReader that reads forward from a start position. The end is the
 * buffer length captured at construction, so text appended later is not seen. Each read advances
 * _pos. Dispose only drops the buffer reference, after which reads throw ObjectDisposedException;
 * the TextBuffer itself is left undisposed.
 */
using System;
using System.IO;

namespace Json.Buffers
{
    public class TextBufferReader : TextReader
    {
        private TextBuffer? _buf;
        private int _pos;
        private int _length;

        public TextBufferReader(TextBuffer buf, int pos = 0)
        {
            if (buf == null)
                throw new ArgumentNullException(nameof(buf));

            // pos may equal Length, which gives a reader already at its end.
            if (pos > buf.Length)
                throw new ArgumentException(nameof(pos));

            _buf = buf;
            _pos = pos;
            _length = buf.Length;
        }

        protected override void Dispose(bool disposing)
        {
            _buf = null;
            _pos = 0;
            _length = 0;

            base.Dispose(disposing);
        }

        public override int Peek()
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            if (_pos == _length)
                return -1;

            return _buf[_pos];
        }

        public override int Read()
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            if (_pos == _length)
                return -1;

            return _buf[_pos++];
        }

        public override int Read(char[] buffer, int index, int count)
        {
            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));

            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (buffer.Length - index < count)
                throw new ArgumentException();

            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            // take is capped by the remaining characters; at the end it is 0, and 0 is returned.
            var take = _length - _pos;
            if (take > 0)
            {
                if (take > count)
                    take = count;

                _buf.CopyTo(_pos, buffer, index, take);
                _pos += take;
            }

            return take;
        }

        public override string? ReadLine()
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            var begin = _pos;
            var i = begin;

            for (; i < _length; i++)
            {
                var ch = _buf[i];
                // A line ends at '\n', '\r' or "\r\n"; the terminator is consumed but not
                // returned. Example: "a\r\nb" yields "a", then "b", then null.
                if (ch is '\n' or '\r')
                {
                    var str = _buf.Substring(_pos, i - _pos);

                    _pos = i + 1;
                    if (ch == '\r' && _pos < _length && _buf[_pos] == '\n')
                        _pos++;

                    return str;
                }
            }

            // Text after the last terminator comes back as a final line; when nothing is left, the
            // result is null.
            if (i > _pos)
            {
                var str = _buf.Substring(_pos, i - _pos);
                _pos = i;

                return str;
            }

            return null;
        }

        public override string? ReadToEnd()
        {
            if (_buf is null)
                throw new ObjectDisposedException("Disposed");

            string str;

            // TextBuffer.Substring rejects a start at or past its length, so the empty case is
            // handled here.
            if (_pos == _length)
            {
                str = string.Empty;
            }
            else
            {
                str = _buf.Substring(_pos, _length - _pos);
            }

            _pos = _length;

            return str;
        }
    }
}
