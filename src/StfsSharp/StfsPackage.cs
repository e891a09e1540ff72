/*
 * Opens an STFS package file and exposes its entries. The constructor reads a fixed-size header
 * and rejects anything that fails IsStfsHeader or has impossible sizes. It derives the block
 * geometry the hash-table math relies on, reads the file table once into entries and a
 * case-insensitive path index, and builds the Info summary. Public reads take _sync around the
 * shared stream and check disposal; the package owns the stream from Open until Dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using StfsSharp.Internal;
using StfsSharp.Models;

namespace StfsSharp;

public sealed partial class StfsPackage : IDisposable
{
    private const int BlockSize = 0x1000;
    private const int HeaderReadSize = 0x971A;
    private const int HeaderSizeOffset = 0x340;
    private const int TitleIdOffset = 0x360;
    private const int DiscNumberOffset = 0x366;
    private const int DiscCountOffset = 0x367;
    private const int TitleNameOffset = 0x411;
    private const int TitleNameLength = 0x80;
    private const int VolumeDescriptorOffset = 0x379;
    private const int FlagsOffset = 0x37B;
    private const int FileTableBlockCountOffset = 0x37C;
    private const int FileTableBlockNumberOffset = 0x37E;
    private const int TotalBlockCountOffset = 0x395;
    private const int FreeBlockCountOffset = 0x399;
    private const int VolumeTypeOffset = 0x3A9;
    private const int DataFileCountOffset = 0x39D;
    private const int DirectoryEntrySize = 0x40;
    private const int EntriesPerBlock = 0x40;
    private const int HashEntrySize = 0x18;
    private const int HashSize = 0x14;
    /// <summary>
    /// 0xAA is 170 entries per hash table, and 0x70E4 is 170 * 170 = 28900 blocks under one level-1
    /// table.
    /// </summary>
    private const int EntriesPerHashTable = 0xAA;
    private const int BlocksPerHashLevel1 = 0x70E4;
    private const int HeaderHashOffset = 0x32C;
    private const int ContentStartOffset = 0x344;
    private const int TopHashOffset = 0x381;
    /// <summary>
    /// The chain word's masked 24-bit value that ends a chain; block counts are capped at it, so no
    /// real block number equals it.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFF;
    private const uint VolumeTypeStfs = 0;
    private const int MaxHashTableCacheEntries = 16;
    private const int MaxEntries = 65_536;

    private readonly FileStream _stream;
    private readonly long _streamLength;
    private readonly string _packagePath;
    /// <summary>
    /// Byte offset of the block area: the header size rounded up to a 4096 boundary.
    /// </summary>
    private readonly long _firstBlockOffset;
    private readonly uint _totalBlockCount;
    private readonly ushort _fileTableBlockCount;
    private readonly uint _fileTableBlockNumber;
    private readonly bool _readOnlyFormat;
    private readonly bool _rootActiveIndex;
    /// <summary>
    /// Blocks each hash table occupies: 1 in read-only format, otherwise 2, with HashTableOffset
    /// choosing between the pair.
    /// </summary>
    private readonly int _blocksPerHashTable;
    /// <summary>
    /// 170 + that count and 28900 + 171 * that count, the spacing steps used by
    /// HashTableBlockNumber.
    /// </summary>
    private readonly uint _blockStep0;
    private readonly uint _blockStep1;
    private readonly int _topLevel;
    private readonly List<StfsEntry> _entries;
    private readonly IReadOnlyList<StfsEntry> _entriesView;
    private readonly Dictionary<string, StfsEntry> _byPath;
    private readonly Dictionary<long, byte[]> _hashTableCache = new();
    private readonly object _sync = new();
    private bool _disposed;

    private StfsPackage(FileStream stream, string packagePath)
    {
        _stream = stream;
        _streamLength = stream.Length;
        _packagePath = Path.GetFullPath(packagePath);
        // The whole fixed header must be present before any field is parsed.
        if (_streamLength < HeaderReadSize)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' is too small ({_streamLength} bytes).");
        }

        var header = new byte[HeaderReadSize];
        stream.Position = 0;
        stream.ReadExactly(header);
        if (!IsStfsHeader(header))
        {
            throw new InvalidDataException($"Not an XBLA/XBLIG STFS package: '{packagePath}'.");
        }

        var headerSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(HeaderSizeOffset));
        if (headerSize == 0 || headerSize > stream.Length)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' has an invalid header size ({headerSize}).");
        }

        // A header size of 0x971A rounds to 0xA000. A header size of 0x1000 stays 0x1000, which is
        // below HeaderReadSize and is rejected.
        _firstBlockOffset = (headerSize + (BlockSize - 1L)) & ~(BlockSize - 1L);
        if (_firstBlockOffset < HeaderReadSize || _firstBlockOffset + BlockSize > stream.Length)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' has no room for its hash tables.");
        }

        var flags = header[FlagsOffset];
        _readOnlyFormat = (flags & 0x01) != 0;
        _rootActiveIndex = (flags & 0x02) != 0;
        _blocksPerHashTable = _readOnlyFormat ? 1 : 2;
        _blockStep0 = (uint)(EntriesPerHashTable + _blocksPerHashTable);
        _blockStep1 = (uint)(BlocksPerHashLevel1 + (0xAB * _blocksPerHashTable));

        _totalBlockCount = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(TotalBlockCountOffset));
        var freeBlockCount = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(FreeBlockCountOffset));
        _fileTableBlockCount = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(FileTableBlockCountOffset));
        _fileTableBlockNumber = ReadUInt24LittleEndian(header, FileTableBlockNumberOffset);
        // Capping the count at EndOfChain keeps every block number below the end marker.
        if (_totalBlockCount == 0 || _totalBlockCount > EndOfChain)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' has an invalid block count ({_totalBlockCount}).");
        }

        if (_fileTableBlockCount == 0
            || _fileTableBlockCount > _totalBlockCount
            || _fileTableBlockNumber >= _totalBlockCount)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' has an invalid file table location.");
        }

        var dataFileCount = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(DataFileCountOffset));
        if (dataFileCount > 1)
        {
            throw new InvalidDataException($"STFS package '{packagePath}' is a multi-file container; use the GOD/SVOD reader.");
        }

        // Level 0 for up to 170 blocks, 1 for up to 28900, otherwise 2; 200 blocks gives level 1.
        _topLevel = _totalBlockCount <= EntriesPerHashTable
            ? 0
            : _totalBlockCount <= BlocksPerHashLevel1
                ? 1
                : 2;

        _entries = ReadEntries();
        _entriesView = _entries.AsReadOnly();
        // Paths compare case-insensitively, so two entries that differ only in case count as
        // duplicates and the open fails.
        _byPath = new Dictionary<string, StfsEntry>(_entries.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _entries)
        {
            if (!_byPath.TryAdd(entry.Path, entry))
            {
                throw new InvalidDataException($"STFS package '{packagePath}' contains duplicate entry '{entry.Path}'.");
            }
        }

        var contentType = XContentHeaderReader.ReadContentType(header);
        // Every accepted content type other than ContentTypeXbla, community games included, is
        // reported as Xblig.
        var kind = contentType == XContentHeaderReader.ContentTypeXbla
            ? StfsPackageKind.Xbla
            : StfsPackageKind.Xblig;
        var titleId = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(TitleIdOffset));
        var title = XContentHeaderReader.SanitizeTitleName(
            XContentHeaderReader.DecodeTitleName(header.AsSpan(TitleNameOffset, TitleNameLength)));
        // An empty sanitized title falls back to the title ID as eight hex digits.
        if (title.Length == 0)
        {
            title = titleId.ToString("X8", CultureInfo.InvariantCulture);
        }

        var files = 0;
        var directories = 0;
        long payload = 0;
        foreach (var entry in _entries)
        {
            if (entry.IsDirectory)
            {
                directories++;
            }
            else
            {
                files++;
                payload += entry.Size;
            }
        }

        Info = new StfsPackageInfo(
            _packagePath,
            kind,
            title,
            titleId,
            $"0x{titleId:X8}",
            header[DiscNumberOffset],
            header[DiscCountOffset],
            contentType,
            _streamLength,
            headerSize,
            _firstBlockOffset,
            _totalBlockCount,
            freeBlockCount,
            _fileTableBlockCount,
            _fileTableBlockNumber,
            _readOnlyFormat,
            files,
            directories,
            payload);
    }

    public StfsPackageInfo Info { get; }

    public IReadOnlyList<StfsEntry> Entries => _entriesView;

    /// <summary>
    /// Cheap probe that reads only the first VolumeTypeOffset + 4 bytes; a missing file or any
    /// listed I/O or argument error gives false.
    /// </summary>
    public static bool IsStfsPackage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0x400, FileOptions.RandomAccess);
            if (stream.Length < VolumeTypeOffset + 4)
            {
                return false;
            }

            Span<byte> header = stackalloc byte[VolumeTypeOffset + 4];
            stream.ReadExactly(header);
            return IsStfsHeader(header);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// On success the package owns the stream; if the constructor throws, the stream is disposed
    /// before rethrowing.
    /// </summary>
    public static StfsPackage Open(string path, FileShare share = FileShare.Read)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = share,
            BufferSize = 0x10000,
            Options = FileOptions.RandomAccess,
        });

        try
        {
            return new StfsPackage(stream, path);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens with the default FileShare.Read; only the listed exception types become false, and
    /// others propagate.
    /// </summary>
    public static bool TryOpen(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out StfsPackage? package)
    {
        package = null;
        try
        {
            package = Open(path);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are trimmed, so "\Content\a.bin\" finds
    /// "Content/a.bin" in any letter case.
    /// </summary>
    public StfsEntry? Find(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = path.Replace('\\', '/').Trim('/');
        return _byPath.TryGetValue(normalized, out var entry) ? entry : null;
    }

    public byte[] ReadAllBytes(StfsEntry entry)
    {
        var resolved = ResolveEntry(entry);
        if (resolved.IsDirectory)
        {
            throw new ArgumentException($"'{resolved.Path}' is a directory.", nameof(entry));
        }

        if (resolved.Size > int.MaxValue)
        {
            throw new IOException($"STFS file '{resolved.Path}' is too large for ReadAllBytes ({resolved.Size} bytes).");
        }

        // The array is exactly Size bytes, and the chunk reader writes exactly that many or
        // throws, so the fixed-size MemoryStream never has to grow.
        var data = new byte[resolved.Size];
        using var stream = new MemoryStream(data);
        CopyTo(resolved, stream);
        return data;
    }

    public void CopyTo(StfsEntry entry, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var resolved = ResolveEntry(entry);
        if (resolved.IsDirectory)
        {
            throw new ArgumentException($"'{resolved.Path}' is a directory.", nameof(entry));
        }

        // The destination is written while _sync is held, so other reads on this package wait
        // until the copy ends.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ReadFileChunksCore(resolved, destination, static (state, buffer, offset, count) => state.Write(buffer, offset, count));
        }
    }

    /// <summary>
    /// sink receives the same buffer for every chunk, as described at ReadFileChunksCore.
    /// </summary>
    public void ReadFileChunks<TState>(StfsEntry entry, TState state, Action<TState, byte[], int, int> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var resolved = ResolveEntry(entry);
        if (resolved.IsDirectory)
        {
            throw new ArgumentException($"'{resolved.Path}' is a directory.", nameof(entry));
        }

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ReadFileChunksCore(resolved, state, sink);
        }
    }

    /// <summary>
    /// Safe to call more than once; taking _sync lets a running read finish before the stream
    /// closes.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _hashTableCache.Clear();
            _stream.Dispose();
        }
    }

    /// <summary>
    /// A file-table record before its full path is built; see ReadEntries.
    /// </summary>
    private sealed record RawEntry(
        string Name,
        bool IsDirectory,
        uint Size,
        uint StartBlock,
        uint BlockCount,
        bool IsContiguous,
        ushort ParentIndex,
        DateTimeOffset? Created,
        DateTimeOffset? Modified);
}
