/*
 * Hash-table access. ReadHashTableEntry serves HashTableOffset. The Try methods, for Validate,
 * turn InvalidDataException and IOException into error messages instead of stopping.
 * VerifyTableHash checks a child table's SHA-1 against its parent's entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using StfsSharp.Models;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    private byte[] ReadHashTableEntry(long tableOffset, int index)
    {
        var table = GetHashTable(tableOffset);
        // Returns a copy of the full 24-byte entry, hash plus chain word.
        return table.AsSpan(index * HashEntrySize, HashEntrySize).ToArray();
    }

    private bool TryReadDataBlock(uint block, Span<byte> destination, out string? error)
    {
        try
        {
            lock (_sync)
            {
                _stream.Position = BlockToOffset(block);
                _stream.ReadExactly(destination);
            }

            error = null;
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            error = exception.Message;
            return false;
        }
    }

    private bool TryReadHashEntry(uint block, int level, Span<byte> destination, out string? error)
    {
        try
        {
            var tableOffset = HashTableOffset(block, level);
            var table = GetHashTable(tableOffset);
            // Slot of the block in the table at each level: block 200 gives 30 at level 0 and 1 at
            // level 1.
            var index = level switch
            {
                0 => (int)(block % EntriesPerHashTable),
                1 => (int)((block / EntriesPerHashTable) % EntriesPerHashTable),
                _ => (int)((block / BlocksPerHashLevel1) % EntriesPerHashTable),
            };
            table.AsSpan(index * HashEntrySize, HashSize).CopyTo(destination);
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            error = exception.Message;
            return false;
        }
    }

    private bool TryReadHashTable(uint block, int level, out byte[] table, out string? error)
    {
        try
        {
            table = GetHashTable(HashTableOffset(block, level));
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            table = Array.Empty<byte>();
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies the parent's stored hash into expected, hashes table into actual, and records an
    /// issue on a read failure or mismatch. Both buffers are the caller's scratch arrays and are
    /// overwritten. Issues are labelled with the child level, parentLevel - 1.
    /// </summary>
    private void VerifyTableHash(
        uint firstBlock,
        int parentLevel,
        int index,
        byte[] table,
        byte[] expected,
        byte[] actual,
        List<StfsValidationIssue> issues)
    {
        try
        {
            var parent = GetHashTable(HashTableOffset(firstBlock, parentLevel));
            parent.AsSpan(index * HashEntrySize, HashSize).CopyTo(expected);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            issues.Add(new StfsValidationIssue($"hash table level {parentLevel - 1} block {firstBlock}", exception.Message));
            return;
        }

        SHA1.HashData(table, actual);
        if (!actual.AsSpan().SequenceEqual(expected))
        {
            issues.Add(new StfsValidationIssue(
                $"hash table level {parentLevel - 1} block {firstBlock}",
                $"SHA-1 hash does not match the level-{parentLevel} hash table."));
        }
    }
}
