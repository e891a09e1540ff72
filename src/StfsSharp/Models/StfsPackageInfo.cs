namespace StfsSharp.Models
{
    /// <summary>
    /// Represents the normalized public information extracted from an STFS package header.
    /// </summary>
    public sealed record StfsPackageInfo(
        string PackagePath,
        StfsPackageKind Kind,
        string TitleName,
        uint TitleId,
        string TitleIdHex,
        byte DiscNumber,
        byte DiscCount,
        uint ContentType,
        long PackageLength,
        uint HeaderSize,
        long FirstBlockOffset,
        uint TotalBlockCount,
        uint FreeBlockCount,
        ushort FileTableBlockCount,
        uint FileTableBlockNumber,
        bool IsReadOnlyFormat,
        int FileCount,
        int DirectoryCount,
        long TotalFileSize);

    /// <summary>
    /// Represents a small progress payload used by STFS long running operations.
    /// </summary>
    public readonly record struct StfsProgress(
        StfsProgressKind Type,
        string? Path = null,
        long Sector = 0,
        long Size = 0);
}
