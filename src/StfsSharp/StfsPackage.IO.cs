/*
 * Navigates the hash tables stored among the data blocks. It maps a block to the number and byte
 * offset of the table covering it at a given level, and reads a block's successor from its level-0
 * entry. Offsets resolve top-down: each level picks one of two table copies from a flag in its
 * parent.
 */
using System.Buffers.Binary;
using System.IO;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    /// <summary>
    /// Each 24-byte level-0 entry holds a 20-byte hash followed by a big-endian word whose low 24
    /// bits name the next block. Block 200 uses index 200 % 170 = 30 and reads the word at 30 * 24
    /// + 20 = 740. A result equal to EndOfChain ends the chain.
    /// </summary>
    private uint NextBlock(uint block)
    {
        if (block >= _totalBlockCount)
        {
            throw new InvalidDataException($"STFS block {block} is outside the package block range.");
        }

        var hashTableOffset = HashTableOffset(block, 0);
        var hashTable = GetHashTable(hashTableOffset);
        var entryIndex = (int)(block % EntriesPerHashTable);
        return BinaryPrimitives.ReadUInt32BigEndian(
            hashTable.AsSpan(entryIndex * HashEntrySize + HashSize)) & EndOfChain;
    }

    private long HashTableOffset(uint block, int level)
    {
        var tableBlockNumber = HashTableBlockNumber(block, level);
        var offset = _firstBlockOffset + tableBlockNumber * (long)BlockSize;
        if (offset < 0 || offset > _streamLength - BlockSize)
        {
            throw new InvalidDataException(
                $"STFS hash table for block {block} (level {level}) points outside the package.");
        }

        // Top-level tables and read-only-format packages take the copy chosen by header flag 0x02.
        // Lower levels recurse upward and take the copy chosen by bit 0x40000000 in the parent's
        // entry for this table.
        long result;
        if (_readOnlyFormat || level >= _topLevel)
        {
            result = offset + (_rootActiveIndex ? BlockSize : 0);
        }
        else
        {
            var parentOffset = HashTableOffset(block, level + 1);
            var entryIndex = level switch
            {
                0 => (int)((block / EntriesPerHashTable) % EntriesPerHashTable),
                1 => (int)((block / BlocksPerHashLevel1) % EntriesPerHashTable),
                _ => 0,
            };
            var parentEntry = ReadHashTableEntry(parentOffset, entryIndex);
            var dataNextHash = BinaryPrimitives.ReadUInt32BigEndian(parentEntry.AsSpan(HashSize));
            result = offset + ((dataNextHash & 0x40000000) != 0 ? BlockSize : 0);
        }

        if (result > _streamLength - BlockSize)
        {
            throw new InvalidDataException(
                $"STFS hash table for block {block} (level {level}) points outside the package.");
        }

        return result;
    }

    /// <summary>
    /// Returns the block number, counted from _firstBlockOffset, of the hash table for a block at a
    /// level. With two blocks per table (step0 = 172), block 200 at level 0 gives 1 * 172 + (0 + 1)
    /// * 2 = 174; blocks below 170 share table 0.
    /// </summary>
    private uint HashTableBlockNumber(uint block, int level)
    {
        if (level == 0)
        {
            if (block < EntriesPerHashTable)
            {
                return 0;
            }

            var result = (block / EntriesPerHashTable) * _blockStep0;
            result += (block / BlocksPerHashLevel1 + 1) * (uint)_blocksPerHashTable;
            if (block >= BlocksPerHashLevel1)
            {
                result += (uint)_blocksPerHashTable;
            }

            return result;
        }

        if (level == 1)
        {
            return block < BlocksPerHashLevel1
                ? _blockStep0
                : block / BlocksPerHashLevel1 * _blockStep1 + (uint)_blocksPerHashTable;
        }

        return _blockStep1;
    }
}
