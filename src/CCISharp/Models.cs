using System.Collections.Generic;
using System.IO;

namespace CCISharp;

/// <summary>Describes a part of a CCI image.</summary>
public sealed record CciPartInfo(string Path, ulong StartSector, ulong SectorCount, ulong UncompressedSize, long CompressedSize, ulong IndexOffset)
{
    /// <summary>Gets compressed size divided by uncompressed size.</summary>
    public double Ratio => UncompressedSize == 0 ? 0 : (double)CompressedSize / UncompressedSize;
}

/// <summary>Describes one validation issue.</summary>
public sealed record CciValidationIssue(int PartIndex, ulong? Sector, string Reason);

/// <summary>Summarizes validation results.</summary>
public sealed record CciValidationReport(
    bool IsValid,
    IReadOnlyList<CciPartInfo> Parts,
    ulong TotalSectors,
    ulong UncompressedSize,
    long CompressedSize,
    double Ratio,
    IReadOnlyList<CciValidationIssue> Issues);

/// <summary>Configures CCI reading.</summary>
public sealed record CciReaderOptions
{
    /// <summary>Gets the file share mode used for part files.</summary>
    public FileShare Share { get; init; } = FileShare.Read;

    /// <summary>Gets whether index validation is enabled.</summary>
    public bool ValidateIndex { get; init; } = true;

    /// <summary>Gets the maximum sector span allowed in one request.</summary>
    public int MaxSectorSpan { get; init; } = 1 << 20;

    /// <summary>
    /// Gets the largest index size in bytes, defaulting to the decoder's own limit. Being internal,
    /// it cannot be set through the public API, so options built by outside callers keep that
    /// default.
    /// </summary>
    internal long MaxIndexBytes { get; init; } = CciFormat.MaxIndexBytes;
}
