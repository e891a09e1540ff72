/*
 * Reads a sector image split across one or more part files, each with its own header and offset
 * index, and presents them as one continuous run of sectors. Open finds and loads the parts in
 * order and gives each a starting sector, so the parts cover consecutive ranges. The constructor
 * then sums their sizes. ReadSector finds the part that owns a sector by binary search, asks that
 * part's index for the stored span, reads it under the part's lock and decodes it. Read,
 * ExtractToIso and Validate are all built on ReadSector. After Dispose, the read, stream, extract
 * and validate methods throw ObjectDisposedException.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace CCISharp;

public sealed class CciFile : IDisposable
{
    /// <summary>
    /// Holds one opened part: its stream, parsed header and index, and the first global sector it
    /// covers. Sync guards the stream's seek-then-read pairs, and Dispose closes the stream only
    /// when ownership was handed over.
    /// </summary>
    private sealed class Part : IDisposable
    {
        public object Sync { get; } = new object();
        public Part(string path, Stream stream, bool ownsStream, CciHeader header, CciIndex index, ulong startSector)
        { Path = path; Stream = stream; OwnsStream = ownsStream; Header = header; Index = index; StartSector = startSector; }
        public string Path { get; } public Stream Stream { get; } public bool OwnsStream { get; }
        public CciHeader Header { get; } public CciIndex Index { get; } public ulong StartSector { get; }
        public void Dispose() { if (OwnsStream) Stream.Dispose(); }
    }

    /// <summary>
    /// Kept in StartSector order with no gaps between ranges, which FindPart's binary search relies
    /// on.
    /// </summary>
    private readonly Part[] _parts;
    private readonly CciPartInfo[] _partInfos;
    /// <summary>
    /// Upper bound in bytes on one stored sector span; it is passed to every index lookup.
    /// </summary>
    private readonly int _maxSectorSpan;
    private bool _disposed;

    private CciFile(Part[] parts, int maxSectorSpan)
    {
        _parts = parts; _maxSectorSpan = maxSectorSpan;
        _partInfos = new CciPartInfo[parts.Length];
        ulong total = 0; long compressed = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            Part p = parts[i];
            ulong sectors = p.Header.SectorCount;
            total += sectors;
            long fileLength;
            try
            {
                fileLength = p.Stream.Length;
            }
            catch (NotSupportedException)
            {
                // A forward-only stream has no length, so its encoded
                // contribution cannot be made available. (Any I/O-level
                // failure here propagates to the caller rather than being
                // counted as a valid zero-sized part.)
                fileLength = 0;
            }
            compressed += fileLength;
            _partInfos[i] = new CciPartInfo(p.Path, p.StartSector, sectors, sectors * CciFormat.SectorSize, fileLength, p.Header.IndexOffset);
        }
        TotalSectors = total;
        // checked throws OverflowException when the total byte length exceeds long, and both Open
        // overloads catch that and return InvalidSize.
        Length = checked((long)(total * CciFormat.SectorSize));
        CompressedSize = compressed;
    }

    public CciHeader Header => _parts[0].Header;
    public IReadOnlyList<CciPartInfo> Parts => _partInfos;
    public ulong TotalSectors { get; }
    public long Length { get; }
    public long CompressedSize { get; }
    /// <summary>
    /// Parts opened from a stream have an empty path, which is reported as null.
    /// </summary>
    public string? FirstPath => !string.IsNullOrEmpty(_parts[0].Path) ? _parts[0].Path : null;

    public static CciError Open(string path, out CciFile? cci) => Open(path, null, out cci);
    public static CciError Open(string path, CciReaderOptions? options, out CciFile? cci)
    {
        cci = null;
        if (string.IsNullOrWhiteSpace(path)) return CciError.InvalidArgument;
        options ??= new CciReaderOptions();
        // A raw sector's span must equal SectorSize, so a cap below one sector would reject every
        // raw sector; such a cap is refused up front.
        if (options.MaxSectorSpan < CciFormat.SectorSize) return CciError.InvalidArgument;
        List<string> paths = DiscoverParts(path);
        if (paths.Count == 0) return CciError.NotFound;

        // start adds up sector counts, so each part's StartSector is the sum of all earlier parts'
        // counts; for example, parts of 100 and 50 sectors start at 0 and 100.
        var parts = new List<Part>(paths.Count); ulong start = 0;
        foreach (string part in paths)
        {
            FileStream stream;
            // Each failure path disposes the parts opened so far before returning its error code.
            try { stream = new FileStream(part, FileMode.Open, FileAccess.Read, options.Share, 65536, FileOptions.RandomAccess); }
            catch (FileNotFoundException) { DisposeParts(parts); return CciError.NotFound; }
            catch (DirectoryNotFoundException) { DisposeParts(parts); return CciError.NotFound; }
            catch (UnauthorizedAccessException) { DisposeParts(parts); return CciError.AccessDenied; }
            catch (ArgumentException) { DisposeParts(parts); return CciError.InvalidArgument; }
            catch (IOException) { DisposeParts(parts); return CciError.Io; }
            CciError error = LoadPart(stream, true, part, start, options, out Part? loaded);
            if (error != CciError.None || loaded is null)
            {
                // No Part owns the stream yet at this point, so it is disposed directly.
                stream.Dispose(); DisposeParts(parts); return error;
            }
            parts.Add(loaded); start = checked(start + loaded.Header.SectorCount);
        }
        if (parts.Count == 0)
        {
            return CciError.NotFound;
        }
        try
        {
            // On success the new CciFile owns every part's stream.
            cci = new CciFile(parts.ToArray(), options.MaxSectorSpan);
        }
        catch (OverflowException)
        {
            DisposeParts(parts);
            return CciError.InvalidSize;
        }
        return CciError.None;
    }

    /// <summary>
    /// Throws CciException carrying the error code instead of returning the code.
    /// </summary>
    public static CciFile OpenOrThrow(string path, CciReaderOptions? options = null)
    {
        CciError e = Open(path, options, out CciFile? cci);
        return e != CciError.None || cci is null ? throw new CciException(e) : cci;
    }

    public static CciError Open(Stream stream, bool ownsStream, out CciFile? cci) => Open(stream, ownsStream, null, out cci);
    public static CciError Open(Stream stream, bool ownsStream, CciReaderOptions? options, out CciFile? cci)
    {
        cci = null;
        if (stream is null) return CciError.InvalidArgument;
        options ??= new CciReaderOptions();
        // Seeking is needed both to load the header and index and to read sectors at arbitrary
        // offsets.
        if (!stream.CanRead || !stream.CanSeek || options.MaxSectorSpan < CciFormat.SectorSize) return CciError.InvalidArgument;
        // A single stream part starts at sector 0 and has an empty path, so FirstPath reports
        // null.
        CciError error = LoadPart(stream, ownsStream, string.Empty, 0, options, out Part? part);
        if (error != CciError.None || part is null)
        {
            // When ownsStream is false the caller keeps the stream, so it is left open on failure.
            if (ownsStream) stream.Dispose();
            return error;
        }
        try
        {
            cci = new CciFile([part], options.MaxSectorSpan);
        }
        catch (OverflowException)
        {
            part.Dispose();
            return CciError.InvalidSize;
        }
        return CciError.None;
    }

    private static void DisposeParts(IEnumerable<Part> parts) { foreach (Part part in parts) part.Dispose(); }

    /// <summary>
    /// Reads the header at offset 0 and then the index at the header's IndexOffset, checking both
    /// against the stream length before renting the index buffer.
    /// </summary>
    private static CciError LoadPart(Stream stream, bool ownsStream, string path, ulong startSector, CciReaderOptions options, out Part? part)
    {
        part = null;
        long length;
        try { length = stream.Length; }
        catch (IOException) { return CciError.Io; }
        if (length < CciFormat.HeaderSize) return CciError.Truncated;

        var header = new byte[CciFormat.HeaderSize];
        try
        {
            stream.Seek(0, SeekOrigin.Begin);
            stream.ReadExactly(header, 0, header.Length);
        }
        catch (EndOfStreamException) { return CciError.Truncated; }
        catch (IOException) { return CciError.Io; }

        CciError e = CciHeader.TryRead(header, out CciHeader h);
        if (e != CciError.None) return e;
        // Limiting SectorCount to int.MaxValue and IndexOffset to long.MaxValue makes the casts
        // below lossless.
        if (h.SectorCount > int.MaxValue || h.IndexOffset > long.MaxValue) return CciError.InvalidSize;

        long offset = (long)h.IndexOffset;
        // The index holds one 4-byte entry per sector plus one closing entry, so 1000 sectors need
        // 4004 bytes.
        long indexLength = checked(((long)h.SectorCount + 1L) * 4);
        if (indexLength > options.MaxIndexBytes) return CciError.InvalidIndex;
        // The last test is written as indexLength > length - offset so it cannot overflow; the
        // whole index must lie after the header and inside the stream.
        if (offset < CciFormat.HeaderSize || offset > length || indexLength > length - offset) return CciError.InvalidIndex;

        int indexByteCount = (int)indexLength;
        // A pooled buffer may be larger than requested, so only the first indexByteCount bytes are
        // used, and the finally returns the buffer on every path.
        byte[] rawIndex = ArrayPool<byte>.Shared.Rent(indexByteCount);
        try
        {
            try
            {
                stream.Seek(offset, SeekOrigin.Begin);
                stream.ReadExactly(rawIndex, 0, indexByteCount);
            }
            catch (EndOfStreamException) { return CciError.Truncated; }
            catch (IOException) { return CciError.Io; }

            e = CciIndex.TryRead(rawIndex.AsSpan(0, indexByteCount), (int)h.SectorCount, h.IndexOffset, options.MaxSectorSpan, options.ValidateIndex, out CciIndex? index);
            // A null index reported with no error is still treated as InvalidIndex.
            if (e != CciError.None || index is null) return e == CciError.None ? CciError.InvalidIndex : e;
            part = new Part(path, stream, ownsStream, h, index, startSector);
            return CciError.None;
        }
        finally { ArrayPool<byte>.Shared.Return(rawIndex); }
    }

    /// <summary>
    /// Expands a numbered name into the full set of parts. The name must end with the format
    /// extension, preceded by a dot and a number without leading zeros. Files numbered from 1
    /// upward are then probed until one is missing. For prefix.2 plus the extension, with prefix.1
    /// and prefix.2 present, both are returned in order. If prefix.1 is missing the chain is empty,
    /// so only the given path is returned. A name that does not fit the pattern yields just itself.
    /// </summary>
    private static List<string> DiscoverParts(string path)
    {
        var paths = new List<string> { path };
        if (!path.EndsWith(CciFormat.Extension, StringComparison.OrdinalIgnoreCase)) return paths;
        string withoutExtension = path[..^CciFormat.Extension.Length];
        int dot = withoutExtension.LastIndexOf('.');
        if (dot < 0 || dot == withoutExtension.Length - 1) return paths;
        string digits = withoutExtension[(dot + 1)..];
        if (digits.Length == 0 || digits[0] == '0' || digits.Any(c => c is < '0' or > '9')) return paths;
        if (!int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int firstPart) || firstPart < 1)
            return paths;
        string prefix = withoutExtension[..dot];
        if (prefix.Length == 0) return paths;
        // The suffix keeps the casing of the extension as it appears in the given path.
        string suffix = path[^CciFormat.Extension.Length..];
        var chain = new List<string>(9);
        for (int i = 1; i < int.MaxValue; i++)
        {
            string next = prefix + "." + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + suffix;
            if (!File.Exists(next)) break;
            chain.Add(next);
        }
        // The probed chain is used only if it reaches the given part's number.
        return chain.Count < firstPart ? paths : chain;
    }

    /// <summary>
    /// Binary search over the consecutive part ranges: a part covers StartSector up to, but not
    /// including, StartSector + SectorCount, and a sector past the last part yields null.
    /// </summary>
    private Part? FindPart(ulong sector)
    {
        int low = 0, high = _parts.Length - 1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            Part part = _parts[mid];
            ulong end = part.StartSector + part.Header.SectorCount;
            if (sector < part.StartSector) high = mid - 1;
            else if (sector >= end) low = mid + 1;
            else return part;
        }
        return null;
    }

    public CciError ReadSector(ulong sector, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.Length < CciFormat.SectorSize) return CciError.InvalidArgument;
        Part? part = FindPart(sector);
        if (part is null) return CciError.Range;
        // The part-local index is below the part's sector count, which LoadPart limited to
        // int.MaxValue.
        int index = checked((int)(sector - part.StartSector));
        // TryGetSpan repeats the span checks, so a bad entry is caught here even if the index was
        // loaded without validation.
        if (!part.Index.TryGetSpan(index, _maxSectorSpan, out long offset, out int length, out bool lz4))
            return CciError.CorruptSector;

        byte[] blob = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            // The stream's position is shared, so the seek and the read must happen together under
            // the part's lock; decoding runs after the lock is released.
            lock (part.Sync)
            {
                try
                {
                    part.Stream.Seek(offset, SeekOrigin.Begin);
                    part.Stream.ReadExactly(blob, 0, length);
                }
                catch (EndOfStreamException) { return CciError.Truncated; }
                catch (IOException) { return CciError.Io; }
            }
            // Only the first SectorSize bytes of buffer are written.
            return CciSectorCodec.TryDecode(blob.AsSpan(0, length), lz4, buffer);
        }
        finally { ArrayPool<byte>.Shared.Return(blob); }
    }

    /// <summary>
    /// Splits a byte range into sector reads through one scratch sector and copies the needed slice
    /// of each. For example, offset SectorSize + 10 with a buffer of SectorSize bytes copies
    /// SectorSize - 10 bytes of sector 1 starting at byte 10, then 10 bytes of sector 2.
    /// </summary>
    public CciError Read(ulong offset, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.Length == 0) return CciError.None;
        // The range must end within Length; the check is written so the subtraction cannot
        // overflow, and an out-of-range request reads nothing.
        if (offset >= (ulong)Length || (ulong)buffer.Length > (ulong)(Length - (long)offset)) return CciError.Range;
        byte[] scratch = ArrayPool<byte>.Shared.Rent(CciFormat.SectorSize);
        try
        {
            int copied = 0;
            while (copied < buffer.Length)
            {
                long absolute = (long)offset + copied;
                ulong sector = (ulong)absolute / CciFormat.SectorSize;
                int start = (int)(absolute % CciFormat.SectorSize);
                CciError e = ReadSector(sector, scratch);
                // A failing sector stops the read, and bytes already copied stay in buffer.
                if (e != CciError.None) return e;
                int n = Math.Min(CciFormat.SectorSize - start, buffer.Length - copied);
                scratch.AsSpan(start, n).CopyTo(buffer.Slice(copied)); copied += n;
            }
            return CciError.None;
        }
        finally { ArrayPool<byte>.Shared.Return(scratch); }
    }

    /// <summary>
    /// Each call returns a new CciStream over this file.
    /// </summary>
    public CciStream OpenStream() { ObjectDisposedException.ThrowIf(_disposed,this); return new CciStream(this); }

    /// <summary>
    /// Writes every sector in order to a temporary file next to the target. The file is moved to
    /// outputPath only when all sectors decoded; on an error it is deleted instead.
    /// </summary>
    public CciError ExtractToIso(string outputPath, CciExtractOptions? options = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(outputPath)) return CciError.InvalidArgument;
        options ??= new CciExtractOptions();
        try { if (File.Exists(outputPath) && !options.Overwrite) return CciError.AlreadyExists; }
        catch (UnauthorizedAccessException) { return CciError.AccessDenied; }
        catch (IOException) { return CciError.Io; }

        // Any leftover temporary file from an earlier run is deleted before writing starts.
        string temp = outputPath + ".tmp";
        byte[] sector = ArrayPool<byte>.Shared.Rent(CciFormat.SectorSize);
        CciError error = CciError.None;
        try
        {
            TryDelete(temp);
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                if (options.Preallocate) output.SetLength(Length);
                // Progress is reported about once per hundredth of the sectors: 250 sectors give
                // an interval of 2, and any count below 200 gives 1, which reports every sector.
                long interval = Math.Max(1, (long)TotalSectors / 100);
                long written = 0;
                for (ulong sectorNumber = 0; sectorNumber < TotalSectors; sectorNumber++)
                {
                    // Cancellation is checked once per sector and turns into Cancelled through the
                    // catch below.
                    options.CancellationToken.ThrowIfCancellationRequested();
                    error = ReadSector(sectorNumber, sector);
                    if (error != CciError.None) break;
                    output.Write(sector, 0, CciFormat.SectorSize); written += CciFormat.SectorSize;
                    if ((long)sectorNumber % interval == 0)
                        options.Progress?.Report(new CciProgress((long)sectorNumber, (long)TotalSectors, (long)sectorNumber * CciFormat.SectorSize, written));
                }
                // The final report with full counts is sent only on success.
                if (error == CciError.None)
                    options.Progress?.Report(new CciProgress((long)TotalSectors, (long)TotalSectors, Length, written));
            }
            // The using block has already closed the temporary file before it is deleted or moved.
            if (error != CciError.None) { TryDelete(temp); return error; }
            File.Move(temp, outputPath, options.Overwrite);
            return CciError.None;
        }
        catch (OperationCanceledException) { TryDelete(temp); return CciError.Cancelled; }
        catch (UnauthorizedAccessException) { TryDelete(temp); return CciError.AccessDenied; }
        catch (IOException) { TryDelete(temp); return CciError.Io; }
        finally { ArrayPool<byte>.Shared.Return(sector); }
    }

    /// <summary>
    /// Checks the index span of every sector in every part. With deep set, it also reads and
    /// decodes each sector whose span is valid. Any bad span makes the result InvalidIndex; if
    /// there is none, decode failures make it CorruptSector. Issues record the part number and the
    /// sector within that part. The report's ratio is CompressedSize divided by Length, so 600
    /// stored bytes per 1000 image bytes gives 0.6.
    /// </summary>
    public CciError Validate(bool deep, out CciValidationReport? report)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var issues = new List<CciValidationIssue>();
        byte[] scratch = ArrayPool<byte>.Shared.Rent(CciFormat.SectorSize);
        bool structural = false;
        try
        {
            for (int p = 0; p < _parts.Length; p++)
            {
                Part part = _parts[p]; ulong count = part.Header.SectorCount;
                for (ulong i = 0; i < count; i++)
                {
                    if (!part.Index.TryGetSpan((int)i, _maxSectorSpan, out _, out _, out _))
                    {
                        issues.Add(new CciValidationIssue(p, i, "index span is invalid"));
                        structural = true;
                    }
                    else if (deep)
                    {
                        CciError e = ReadSector(part.StartSector + i, scratch);
                        if (e != CciError.None) issues.Add(new CciValidationIssue(p, i, e.ToMessage()));
                    }
                }
            }
        }
        finally { ArrayPool<byte>.Shared.Return(scratch); }
        report = new CciValidationReport(issues.Count == 0, _partInfos, TotalSectors, (ulong)Length, CompressedSize, Length == 0 ? 0 : (double)CompressedSize / Length, issues);
        return issues.Count == 0 ? CciError.None : (structural ? CciError.InvalidIndex : CciError.CorruptSector);
    }

    /// <summary>
    /// A second call does nothing, and streams opened with ownsStream false stay open.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; DisposeParts(_parts);
    }

    /// <summary>
    /// Deletion is best effort: I/O and access errors are ignored so that cleanup never replaces
    /// the error being returned.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
