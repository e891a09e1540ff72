/*
 * Raw stream reads for the package. Each one seeks and reads under _sync, so position and read
 * stay paired across threads. GetHashTable adds a small cache of hash-table blocks keyed by byte
 * offset. The lock is reentrant, so callers already holding _sync can call these.
 */
using System;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    private void ReadStreamBytes(int offset, Span<byte> destination)
    {
        lock (_sync)
        {
            _stream.Position = offset;
            _stream.ReadExactly(destination);
        }
    }

    private byte[] GetHashTable(long offset)
    {
        if (_hashTableCache.TryGetValue(offset, out var cached))
        {
            return cached;
        }

        var table = ReadBlockBytes(offset);
        // Once the cache holds 16 tables it is emptied in full, which bounds its size without
        // tracking use.
        if (_hashTableCache.Count >= MaxHashTableCacheEntries)
        {
            _hashTableCache.Clear();
        }

        _hashTableCache[offset] = table;
        return table;
    }

    private byte[] ReadBlockBytes(long offset)
    {
        var buffer = new byte[BlockSize];
        lock (_sync)
        {
            _stream.Position = offset;
            _stream.ReadExactly(buffer);
        }

        return buffer;
    }

    private void ReadBlockBytes(uint block, Span<byte> destination)
    {
        var offset = BlockToOffset(block);
        lock (_sync)
        {
            _stream.Position = offset;
            _stream.ReadExactly(destination);
        }
    }
}
