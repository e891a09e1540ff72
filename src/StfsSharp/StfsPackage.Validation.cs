/*
 * Checks package integrity and collects problems as issues instead of stopping at the first. Under
 * _sync it hashes each addressable data block against its level-0 entry and walks each file's
 * block chain. It checks level-0 and level-1 tables against their parents, the top table against
 * the hash stored in the header, and the header region against the header hash. The report is
 * valid only when no issue was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using StfsSharp.Models;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    public StfsValidationReport Validate(CancellationToken ct = default)
    {
        // Holding _sync for the whole run keeps other reads and Dispose out; the helpers' nested
        // locks re-enter it.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var issues = new List<StfsValidationIssue>();
            var block = new byte[BlockSize];
            var actual = new byte[HashSize];
            var expected = new byte[HashSize];
            // Blocks that fit after the first block offset: with _firstBlockOffset 0xA000 and a
            // stream 0xA000 + 5 * 4096 bytes long, this is 5. Only blocks below the lesser of this
            // and the declared count are hashed.
            var maxAddressableBlocks = Math.Max(0L, (_streamLength - _firstBlockOffset) / BlockSize);
            var limit = Math.Min(_totalBlockCount, maxAddressableBlocks);
            if (_totalBlockCount > maxAddressableBlocks)
            {
                issues.Add(new StfsValidationIssue(
                    "volume",
                    $"declared block count {_totalBlockCount} exceeds the {maxAddressableBlocks} blocks the package can hold."));
            }

            var blocksChecked = 0;
            long bytesHashed = 0;
            for (uint index = 0; index < limit; index++)
            {
                ct.ThrowIfCancellationRequested();
                // A failed read or hash lookup records one issue and moves to the next block
                // without hashing.
                if (!TryReadDataBlock(index, block, out var readError))
                {
                    issues.Add(new StfsValidationIssue($"block {index}", readError!));
                    continue;
                }

                if (!TryReadHashEntry(index, 0, expected, out var hashError))
                {
                    issues.Add(new StfsValidationIssue($"block {index}", hashError!));
                    continue;
                }

                SHA1.HashData(block, actual);
                if (!actual.AsSpan().SequenceEqual(expected))
                {
                    issues.Add(new StfsValidationIssue($"block {index}", "SHA-1 hash does not match the level-0 hash table."));
                }

                // Counts blocks whose hash was compared, matching or not; bytesHashed grows by a
                // full block each time.
                blocksChecked++;
                bytesHashed += BlockSize;
            }

            var fileCount = 0;
            foreach (var entry in _entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory)
                {
                    continue;
                }

                fileCount++;
                if (entry.BlockCount == 0)
                {
                    continue;
                }

                // Walks each file's chain. It stops at the first out-of-range block, repeated
                // block, lookup failure or early EndOfChain, and otherwise after BlockCount
                // blocks, without reading the last block's successor.
                var visited = new HashSet<uint>();
                var current = entry.StartBlock;
                for (uint blockIndex = 0; blockIndex < entry.BlockCount; blockIndex++)
                {
                    if (current >= _totalBlockCount)
                    {
                        issues.Add(new StfsValidationIssue(entry.Path, $"block {current} is outside the package block range."));
                        break;
                    }

                    if (!visited.Add(current))
                    {
                        issues.Add(new StfsValidationIssue(entry.Path, $"block chain contains a cycle at block {current}."));
                        break;
                    }

                    if (blockIndex + 1 >= entry.BlockCount)
                    {
                        break;
                    }

                    try
                    {
                        current = NextBlock(current);
                    }
                    catch (InvalidDataException exception)
                    {
                        issues.Add(new StfsValidationIssue(entry.Path, exception.Message));
                        break;
                    }

                    if (current == EndOfChain)
                    {
                        issues.Add(new StfsValidationIssue(
                            entry.Path,
                            $"block chain ends after {blockIndex + 1} of {entry.BlockCount} blocks."));
                        break;
                    }
                }
            }

            var hashTablesChecked = 0;
            // One level-0 table per 170 blocks, rounded up: a limit of 171 gives 2.
            var firstLevelTables = (limit + EntriesPerHashTable - 1) / EntriesPerHashTable;
            for (long table = 0; table < firstLevelTables; table++)
            {
                ct.ThrowIfCancellationRequested();
                var firstBlock = (uint)(table * EntriesPerHashTable);
                if (!TryReadHashTable(firstBlock, 0, out var levelZero, out var tableError))
                {
                    issues.Add(new StfsValidationIssue($"hash table level 0 group {table}", tableError!));
                    continue;
                }

                hashTablesChecked++;
                if (_topLevel >= 1)
                {
                    // The table's slot in its level-1 parent is its number modulo 170.
                    VerifyTableHash(firstBlock, 1, (int)(table % EntriesPerHashTable), levelZero, expected, actual, issues);
                }
            }

            var secondLevelTables = (firstLevelTables + EntriesPerHashTable - 1) / EntriesPerHashTable;
            // Level-1 tables are checked only when _topLevel is at least 1; each covers 170
            // level-0 tables, so its first block is group * 28900.
            for (long group = 0; group < secondLevelTables && _topLevel >= 1; group++)
            {
                ct.ThrowIfCancellationRequested();
                var firstBlock = (uint)(group * EntriesPerHashTable * EntriesPerHashTable);
                if (!TryReadHashTable(firstBlock, 1, out var levelOne, out var tableError))
                {
                    issues.Add(new StfsValidationIssue($"hash table level 1 group {group}", tableError!));
                    continue;
                }

                hashTablesChecked++;
                if (_topLevel >= 2)
                {
                    VerifyTableHash(firstBlock, 2, (int)(group % EntriesPerHashTable), levelOne, expected, actual, issues);
                }
            }

            // The top table is the one at level _topLevel, looked up through block 0, and its
            // SHA-1 is compared with the 20 bytes at TopHashOffset.
            if (!TryReadHashTable(0, _topLevel, out var topTable, out var topError))
            {
                issues.Add(new StfsValidationIssue("top hash", topError!));
            }
            else
            {
                ReadStreamBytes(TopHashOffset, expected);
                SHA1.HashData(topTable, actual);
                if (!actual.AsSpan().SequenceEqual(expected))
                {
                    issues.Add(new StfsValidationIssue("top hash", "SHA-1 hash does not match the top-level hash table."));
                }
            }

            // The header hash covers the bytes from ContentStartOffset up to the first block, read
            // in 64 KiB pieces straight from the stream under the lock already held.
            var protectedHeaderBytes = _firstBlockOffset - ContentStartOffset;
            if (protectedHeaderBytes > 0)
            {
                using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                var headerBuffer = new byte[0x10000];
                var remaining = protectedHeaderBytes;
                _stream.Position = ContentStartOffset;
                while (remaining > 0)
                {
                    var count = (int)Math.Min(headerBuffer.Length, remaining);
                    _stream.ReadExactly(headerBuffer.AsSpan(0, count));
                    sha1.AppendData(headerBuffer, 0, count);
                    remaining -= count;
                }

                ReadStreamBytes(HeaderHashOffset, expected);
                if (!sha1.GetHashAndReset().AsSpan().SequenceEqual(expected))
                {
                    issues.Add(new StfsValidationIssue("header hash", "SHA-1 hash does not match the package header."));
                }
            }

            return new StfsValidationReport(
                issues.Count == 0,
                fileCount,
                blocksChecked,
                hashTablesChecked,
                bytesHashed,
                issues);
        }
    }
}
