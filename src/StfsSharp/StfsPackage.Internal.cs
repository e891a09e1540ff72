/*
 * Reads the package's content. It streams a file's bytes by following its block chain, parses the
 * file table into entries with full paths, recognises an STFS header, and converts block numbers
 * to byte offsets past the interleaved hash tables. ReadEntries runs once, from the constructor;
 * the chunk reader backs CopyTo, ReadAllBytes and ReadFileChunks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StfsSharp.Internal;
using StfsSharp.Models;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    /// <summary>
    /// Walks the chain from StartBlock and hands each block's bytes to sink in one reused buffer,
    /// so sink must copy whatever it keeps before returning. A 10000-byte file yields chunks of
    /// 4096, 4096 and 1808. A zero-size file returns without touching the stream.
    /// </summary>
    private void ReadFileChunksCore<TState>(StfsEntry entry, TState state, Action<TState, byte[], int, int> sink)
    {
        var remaining = entry.Size;
        if (remaining == 0)
        {
            return;
        }

        var block = entry.StartBlock;
        var blockCount = entry.BlockCount;
        var buffer = new byte[BlockSize];
        for (uint index = 0; index < blockCount && remaining > 0; index++)
        {
            if (block >= _totalBlockCount)
            {
                throw new InvalidDataException($"STFS file '{entry.Path}' references block {block} outside the package.");
            }

            var count = (int)Math.Min(BlockSize, remaining);
            ReadBlockBytes(block, buffer.AsSpan(0, count));
            sink(state, buffer, 0, count);
            remaining -= count;

            // The successor is looked up only between blocks, so the last block's chain word is
            // never read.
            if (index + 1 < blockCount)
            {
                block = NextBlock(block);
                if (block == EndOfChain)
                {
                    throw new InvalidDataException($"STFS file '{entry.Path}' ends before its declared size.");
                }
            }
        }

        // Reached when BlockCount blocks were read but fewer than Size bytes came out.
        if (remaining != 0)
        {
            throw new InvalidDataException($"STFS file '{entry.Path}' is truncated ({remaining} bytes missing).");
        }
    }

    /// <summary>
    /// Entries are matched by path, not by reference, so an entry with the same path from elsewhere
    /// maps onto this package's entry; unknown paths throw.
    /// </summary>
    private StfsEntry ResolveEntry(StfsEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Find(entry.Path)
            ?? throw new ArgumentException($"Entry '{entry.Path}' is not part of STFS package '{_packagePath}'.", nameof(entry));
    }

    /// <summary>
    /// The first pass reads raw 64-byte records along the file-table chain. The second checks
    /// parent links and builds slash-joined paths. Table order is kept, and the second pass
    /// requires every parent to come before its children.
    /// </summary>
    private List<StfsEntry> ReadEntries()
    {
        var raw = new List<RawEntry>();
        var block = _fileTableBlockNumber;
        var sawEntryTerminator = false;
        for (var outer = 0; outer < _fileTableBlockCount; outer++)
        {
            // File-table blocks are addressed with BlockToOffset directly and chained with
            // NextBlock.
            var buffer = ReadBlockBytes(BlockToOffset(block));
            for (var index = 0; index < EntriesPerBlock; index++)
            {
                var offset = index * DirectoryEntrySize;
                // Byte 0x28 of a record packs the name length in its low six bits, the directory
                // flag in 0x80 and the contiguous flag in 0x40.
                var nameLength = buffer[offset + 0x28] & 0x3F;
                // An empty name ends the whole table, not just this block; no later blocks are
                // read.
                if (nameLength == 0)
                {
                    sawEntryTerminator = true;
                    break;
                }

                if (nameLength > 40)
                {
                    throw new InvalidDataException($"STFS file table entry has an invalid name length ({nameLength}).");
                }

                // Names are decoded as Latin-1 and rejected if they hold NUL, are "." or "..", or
                // fail the EntryNames structural check.
                var rawName = Encoding.Latin1.GetString(buffer.AsSpan(offset, nameLength));
                if (rawName.Contains('\0')
                    || rawName == "."
                    || rawName == ".."
                    || EntryNames.IsStructurallyInvalidEntryName(rawName))
                {
                    throw new InvalidDataException($"Unsafe STFS entry name: '{rawName}'.");
                }

                var header = buffer[offset + 0x28];
                // Block counts and the start block are 24-bit little-endian; the parent index,
                // size and timestamps are big-endian.
                var allocatedBlocks = ReadUInt24LittleEndian(buffer, offset + 0x29);
                var allocatedBlocksCopy = ReadUInt24LittleEndian(buffer, offset + 0x2C);
                var firstBlock = ReadUInt24LittleEndian(buffer, offset + 0x2F);
                var parentIndex = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 0x32));
                var size = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset + 0x34));
                var createdDate = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 0x38));
                var createdTime = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 0x3A));
                var writeDate = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 0x3C));
                var writeTime = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 0x3E));
                var isDirectory = (header & 0x80) != 0;
                var isContiguous = (header & 0x40) != 0;
                // Files take the larger of the two allocated-block fields; directories always get
                // zero.
                var blockCount = isDirectory
                    ? 0
                    : Math.Max(allocatedBlocks, allocatedBlocksCopy);
                if (!isDirectory && size > 0)
                {
                    // Blocks needed to hold the size, rounded up: 4097 bytes need (4097 + 4095) /
                    // 4096 = 2. A zero count is replaced by this value, and a smaller count is
                    // rejected.
                    var requiredBlocks = (uint)((size + BlockSize - 1L) / BlockSize);
                    if (blockCount == 0)
                    {
                        blockCount = requiredBlocks;
                    }

                    if (blockCount < requiredBlocks)
                    {
                        throw new InvalidDataException($"STFS file '{rawName}' declares {size} bytes in {blockCount} blocks.");
                    }
                }

                // The range check treats the file as a run of BlockCount blocks starting at
                // firstBlock; ulong keeps the sum from wrapping.
                if (!isDirectory && blockCount > 0
                    && (firstBlock >= _totalBlockCount
                        || (ulong)firstBlock + blockCount > _totalBlockCount))
                {
                    throw new InvalidDataException($"STFS file '{rawName}' points outside the package block range.");
                }

                raw.Add(new RawEntry(
                    rawName,
                    isDirectory,
                    size,
                    firstBlock,
                    blockCount,
                    isContiguous,
                    parentIndex,
                    DecodeFatTimestamp(createdDate, createdTime),
                    DecodeFatTimestamp(writeDate, writeTime)));
                // The table is rejected as soon as it passes MaxEntries records.
                if (raw.Count > MaxEntries)
                {
                    throw new InvalidDataException($"STFS package has more than {MaxEntries} file table entries.");
                }
            }

            if (sawEntryTerminator)
            {
                break;
            }

            // The last declared file-table block is not followed, so its chain word is never read.
            if (outer + 1 < _fileTableBlockCount)
            {
                block = NextBlock(block);
                if (block == EndOfChain || block >= _totalBlockCount)
                {
                    throw new InvalidDataException("STFS file table block chain ends before the declared block count.");
                }
            }
        }

        var result = new List<StfsEntry>(raw.Count);
        var paths = new string[raw.Count];
        for (var index = 0; index < raw.Count; index++)
        {
            var rawEntry = raw[index];
            // ushort.MaxValue marks a top-level entry; any other parent must have a lower index,
            // which also rules out cycles.
            if (rawEntry.ParentIndex != ushort.MaxValue && rawEntry.ParentIndex >= index)
            {
                throw new InvalidDataException($"STFS entry '{rawEntry.Name}' has an invalid parent index ({rawEntry.ParentIndex}).");
            }

            if (rawEntry.ParentIndex != ushort.MaxValue && !raw[rawEntry.ParentIndex].IsDirectory)
            {
                throw new InvalidDataException($"STFS entry '{rawEntry.Name}' has a non-directory parent.");
            }

            // Parent indices strictly fall, so this walk always ends; it only bounds nesting by
            // MaxDirectoryDepth.
            var depth = 0;
            for (var parent = rawEntry.ParentIndex; parent != ushort.MaxValue; parent = raw[parent].ParentIndex)
            {
                if (++depth > StfsConstants.MaxDirectoryDepth)
                {
                    throw new InvalidDataException($"STFS directory depth exceeds {StfsConstants.MaxDirectoryDepth} at '{rawEntry.Name}'.");
                }
            }

            // The parent's path is already in paths because its index is lower.
            var path = rawEntry.ParentIndex == ushort.MaxValue
                ? rawEntry.Name
                : $"{paths[rawEntry.ParentIndex]}/{rawEntry.Name}";
            paths[index] = path;
            // Directory sizes are reported as zero, whatever the record held.
            result.Add(new StfsEntry(
                path,
                rawEntry.Name,
                rawEntry.IsDirectory,
                rawEntry.IsDirectory ? 0 : rawEntry.Size,
                rawEntry.StartBlock,
                rawEntry.BlockCount,
                rawEntry.IsContiguous,
                rawEntry.Created,
                rawEntry.Modified));
        }

        return result;
    }

    /// <summary>
    /// Needs at least VolumeTypeOffset + 4 bytes, a header XContentHeaderReader accepts, volume
    /// type 0, and one of the content types below.
    /// </summary>
    private static bool IsStfsHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < VolumeTypeOffset + 4 || !XContentHeaderReader.IsXContent(header))
        {
            return false;
        }

        if (BinaryPrimitives.ReadUInt32BigEndian(header[VolumeTypeOffset..]) != VolumeTypeStfs)
        {
            return false;
        }

        var contentType = XContentHeaderReader.ReadContentType(header);
        // Only these content types are accepted. ContentTypeXbla is the one reported as XBLA.
        return contentType is XContentHeaderReader.ContentTypeXblig
            or XContentHeaderReader.ContentTypeXbla
            or XContentHeaderReader.ContentTypeCommunityGame;
    }

    /// <summary>
    /// Adds to the block number the hash-table blocks stored before it: one table per 170 blocks at
    /// level 0, per 28900 at level 1 and per 170^3 at level 2, stopping at the first level the
    /// block does not reach. With two blocks per table, block 170 gives 170 + 2 * 2 + 1 * 2 = 176.
    /// </summary>
    private long BlockToOffset(uint block)
    {
        ulong cumulativeBlock = block;
        var divisor = (ulong)EntriesPerHashTable;
        for (var level = 0; level < 3; level++)
        {
            cumulativeBlock += (block + divisor) / divisor * (ulong)_blocksPerHashTable;
            if (block < divisor)
            {
                break;
            }

            divisor *= EntriesPerHashTable;
        }

        // checked makes an overflowing product throw OverflowException instead of wrapping.
        var result = _firstBlockOffset + checked((long)cumulativeBlock * BlockSize);
        if (result < 0 || result > _streamLength - BlockSize)
        {
            throw new InvalidDataException($"STFS block {block} points outside the package.");
        }

        return result;
    }
}
