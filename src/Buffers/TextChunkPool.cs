/*
 * Recycles the char chunks TextBuffer stores text in, through a process-wide queue; a new chunk is
 * created whenever the queue is empty. _chunksTaken counts chunks handed out minus chunks
 * returned, and it is updated atomically. A per-thread pool holding up to two chunks is also
 * offered, and its finalizer passes what it still holds back to the shared queue.
 */
using Json.Core.Utils;

using System.Threading;

namespace Json.Buffers
{
    // Keeps a pool of reusable char[] chunks, each of TextBuffer.ChunkSize chars
    public static class TextChunkPool
    {
        private static readonly ConcurrentQueueCustom<char[]> Chunks = new();

        private static long _chunksTaken;

        [System.ThreadStatic]
        private static TextChunkThreadLocalPool? _threadLocalPool;
        /// <summary>
        /// Created lazily, once per thread, because the field is thread-static.
        /// </summary>
        public static TextChunkThreadLocalPool ThreadLocalPool => _threadLocalPool ??= new TextChunkThreadLocalPool();

        public static char[] Take()
        {
            if (!Chunks.TryDequeue(out var chunk))
                chunk = CreateChunk();

            Interlocked.Increment(ref _chunksTaken);
            return chunk;
        }

        public static char[][] Take(int count)
        {
            var chunks = new char[count][];

            var i = 0;
            // Pooled chunks are used first, and the rest of the array is filled with new ones.
            while (i < count && Chunks.TryDequeue(out var chunk))
                chunks[i++] = chunk;

            while (i < count)
                chunks[i++] = CreateChunk();

            Interlocked.Add(ref _chunksTaken, count);
            return chunks;
        }

        /// <summary>
        /// Only the first count entries of chunks are enqueued.
        /// </summary>
        public static void Return(char[][] chunks, int count)
        {
            for (var i = 0; i < count; i++)
                Chunks.Enqueue(chunks[i]);

            Interlocked.Add(ref _chunksTaken, -count);
        }

        private static char[] CreateChunk()
        {
            return new char[TextBuffer.ChunkSize];
        }
    }

    public class TextChunkThreadLocalPool
    {
        public const int Chunks = 2;
        private readonly char[][] _chunks = new char[Chunks][];
        private int _nChunks;

        ~TextChunkThreadLocalPool()
        {
            if (_nChunks > 0)
                TextChunkPool.Return(_chunks, _nChunks);
        }

        public char[]? Take()
        {
            if (_nChunks != 0)
                return _chunks[--_nChunks];

            return null;
        }

        /// <summary>
        /// Keeps as many chunks as fit, taken from the end of the caller's range, and returns how
        /// many remain for the caller at the front. Example: holding 1 of 2, Return with count 5
        /// keeps chunks[4] and returns 4.
        /// </summary>
        public int Return(char[][] chunks, int count)
        {
            if (_nChunks == _chunks.Length)
                return count;

            var nFits = _chunks.Length - _nChunks;
            if (nFits > count)
                nFits = count;
            count -= nFits;

            // copy last chunks that fit
            System.Array.Copy(chunks, count, _chunks, _nChunks, nFits);
            _nChunks += nFits;

            return count;
        }
    }
}
