/*
 * Wraps another stream and feeds the bytes passing through it into a HashAlgorithm, so a digest of
 * the transferred data is available once the transfer ends. The base class owns both the wrapped
 * stream and the hash. Its constructor feeds an optional pre-seed. FinalizeHash appends an
 * optional post-seed, closes the hash and caches the result. The read subclass hashes only what
 * Read returns, and the write subclass hashes only what Write receives; the other direction passes
 * straight through. Finalization happens on the first GetHash or GetHashHex call, or on Dispose,
 * whichever comes first, and data moved after it is not hashed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
#nullable enable annotations

namespace Json.Buffers
{
    // Stream class that hashes transferred data.
    public abstract class HashStream : Stream
    {
        private const string HexChars = "0123456789abcdef";
        /// <summary>
        /// Zero-length input for TransformFinalBlock when no post-seed was given, so the hash is
        /// still closed out.
        /// </summary>
        private static readonly byte[] EmptyArray = new byte[0];

        /// <summary>
        /// Dispose sets both fields to null. Members below treat a null Stream as having no wrapped
        /// stream, and a null Hash as already finalized.
        /// </summary>
        protected Stream? Stream;
        protected HashAlgorithm? Hash;

        /// <summary>
        /// Passed as the final block, so it is hashed after all streamed data.
        /// </summary>
        private readonly byte[]? _postSeed;
        /// <summary>
        /// Cached digest; once it is set, GetHash no longer touches Hash.
        /// </summary>
        private byte[]? _hashBytes;
        private string? _hashHex;

        /// <summary>
        /// preSeed enters the hash before any stream data: a 3-byte pre-seed followed by 10 written
        /// bytes hashes all 13 in that order.
        /// </summary>
        protected HashStream(Stream? wrappedStream, HashAlgorithm hash, byte[]? preSeed, byte[]? postSeed)
        {
            Stream = wrappedStream;
            Hash = hash;

            if (preSeed is not null && preSeed.Length > 0)
                Hash.TransformBlock(preSeed, 0, preSeed.Length, null, 0);

            _postSeed = postSeed;
        }

        protected override void Dispose(bool disposing)
        {
            // The finally block clears the references and calls base.Dispose even if finalizing
            // the hash or disposing the wrapped stream throws.
            try
            {
                if (disposing)
                {
                    // Finalizing here keeps the digest available through GetHash after the stream
                    // is disposed.
                    if (Hash is not null)
                        FinalizeHash();

                    Stream?.Dispose();
                }
            }
            finally
            {
                Stream = null;
                Hash = null;

                base.Dispose(disposing);
            }
        }

        private void FinalizeHash()
        {
            // The using disposes the HashAlgorithm right after its final block, so Hash.Hash must
            // be read inside it.
            using (Hash)
            {
                if (_postSeed is not null)
                    Hash.TransformFinalBlock(_postSeed, 0, _postSeed.Length);
                else
                    Hash.TransformFinalBlock(EmptyArray, 0, 0);

                _hashBytes = Hash.Hash;
            }

            // With Hash null, Read and Write stop calling TransformBlock and Dispose skips a
            // second finalization.
            Hash = null;
        }

        /// <summary>
        /// The first call closes the hash, so data read or written afterwards is not part of the
        /// returned digest.
        /// </summary>
        public byte[]? GetHash()
        {
            if (_hashBytes is null)
                FinalizeHash();

            return _hashBytes;
        }

        public string? GetHashHex()
        {
            return _hashHex ??= GetHexString(GetHash());
        }

        /// <summary>
        /// Returns the bytes a StreamWriter produces for seed in the given encoding, for use as a
        /// pre- or post-seed. The writer is disposed before ToArray so its buffered characters are
        /// flushed; MemoryStream.ToArray still works after the writer has closed the stream.
        /// </summary>
        public static byte[] MakeSeed(Encoding encoding, string? seed)
        {
            using var stream = new MemoryStream();

            using (var sw = new StreamWriter(stream, encoding))
                sw.Write(seed);

            return stream.ToArray();
        }

        /// <summary>
        /// Same as the one-string form, with the strings encoded in order into one byte sequence.
        /// </summary>
        public static byte[] MakeSeed(Encoding encoding, string? seed0, string? seed1)
        {
            using var stream = new MemoryStream();

            using (var sw = new StreamWriter(stream, encoding))
            {
                sw.Write(seed0);
                sw.Write(seed1);
            }

            return stream.ToArray();
        }

        public static byte[] MakeSeed(Encoding encoding, string? seed0, string? seed1, string? seed2)
        {
            using var stream = new MemoryStream();

            using (var sw = new StreamWriter(stream, encoding))
            {
                sw.Write(seed0);
                sw.Write(seed1);
                sw.Write(seed2);
            }

            return stream.ToArray();
        }

        public override bool CanRead => Stream?.CanRead == true;
        public override bool CanSeek => Stream?.CanSeek == true;
        public override bool CanTimeout => Stream?.CanTimeout == true;
        public override int ReadTimeout { get => (Stream ?? throw new InvalidOperationException()).ReadTimeout; set => (Stream ?? throw new InvalidOperationException()).ReadTimeout = value; }
        public override int WriteTimeout { get => (Stream ?? throw new InvalidOperationException()).WriteTimeout; set => (Stream ?? throw new InvalidOperationException()).WriteTimeout = value; }
        /// <summary>
        /// With no wrapped stream CanWrite reports true, matching HashWriteStream.Write, which then
        /// only hashes.
        /// </summary>
        public override bool CanWrite => Stream is null || Stream.CanWrite;
        public override long Length => Stream?.Length ?? 0;

        public override long Position
        {
            get => Stream?.Position ?? 0L;
            set
            {
                if (Stream is not null)
                    Stream.Position = value;
            }
        }

        public override void Flush()
        {
            Stream?.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => Stream?.Seek(offset, origin) ?? throw new NotSupportedException();
        public override void SetLength(long value) => (Stream ?? throw new NotSupportedException()).SetLength(value);

        private static string GetHexString(byte[]? bytes)
        {
            // Two hex digits per byte, high nibble first: byte 175 gives 175 / 16 = 10 -> 'a' and
            // 175 % 16 = 15 -> 'f', so "af".
            var c = new char[bytes!.Length * 2];

            var j = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                var b = bytes[i];
                c[j++] = HexChars[b / 16];
                c[j++] = HexChars[b % 16];
            }

            return new string(c);
        }
    }

    // Stream that hashes the data read through it
    public class HashReadStream : HashStream
    {
        /// <summary>
        /// The null check runs only after the base constructor has stored the argument and fed
        /// preSeed into the hash.
        /// </summary>
        public HashReadStream(Stream wrappedStream, HashAlgorithm hash, byte[]? preSeed = null, byte[]? postSeed = null)
            : base(wrappedStream, hash, preSeed, postSeed)
        {
            if (wrappedStream is null)
                throw new ArgumentNullException(nameof(wrappedStream));
        }

        // Read data from the stream and digest it
        public override int Read(byte[] buffer, int offset, int count)
        {
            // count is reused to hold the number of bytes actually read, and only those bytes are
            // hashed; at end of stream 0 comes back and nothing is hashed.
            count = Stream.Read(buffer, offset, count);
            if (Hash is not null && count > 0)
                Hash.TransformBlock(buffer, offset, count, null, 0);

            return count;
        }

        /// <summary>
        /// Writes go to the wrapped stream without being hashed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Stream.Write(buffer, offset, count);
        }
    }

    public class Md5ReadStream : HashReadStream
    {
        public Md5ReadStream(Stream wrappedStream, byte[]? preSeed = null, byte[]? postSeed = null)
            : base(wrappedStream, new MD5CryptoServiceProvider(), preSeed, postSeed)
        {
        }
    }

    // Stream that hashes the data written through it
    public class HashWriteStream : HashStream
    {
        /// <summary>
        /// Unlike the read variant, this accepts a null wrappedStream; writes are then only hashed,
        /// which makes the stream a digest-only sink.
        /// </summary>
        public HashWriteStream(Stream wrappedStream, HashAlgorithm hash, byte[]? preSeed = null, byte[]? postSeed = null)
            : base(wrappedStream, hash, preSeed, postSeed)
        {
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Stream?.Read(buffer, offset, count) ?? throw new NotSupportedException();

        // Write data through the stream and digest it
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The data goes to the wrapped stream first, so if that write throws, the bytes are
            // not hashed.
            Stream?.Write(buffer, offset, count);

            if (Hash is not null && count > 0)
                Hash.TransformBlock(buffer, offset, count, null, 0);
        }
    }

    public class Md5WriteStream : HashWriteStream
    {
        public Md5WriteStream(Stream wrappedStream, byte[]? preSeed = null, byte[]? postSeed = null)
            : base(wrappedStream, new MD5CryptoServiceProvider(), preSeed, postSeed)
        {
        }
    }
}
