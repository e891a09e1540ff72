namespace StfsSharp.Models;

/// <summary>
/// Describes a file or directory inside an STFS Content package.
/// </summary>
/// <param name="Path">Full path within the package (e.g. "\C812\digoutpt.pdf").</param>
/// <param name="Name">File or folder name only (e.g. "digoutpt.pdf").</param>
/// <param name="IsDirectory">True if this entry is a folder.</param>
/// <param name="Size">Size in bytes. Always 0 for directories.</param>
/// <param name="StartBlock">Absolute block offset where the first data block begins.</param>
/// <param name="BlockCount">Total number of 0x1000-byte blocks belonging to this entry.</param>
/// <param name="IsContiguous">See <see cref="Stfs.IsContiguous"/> — XSC requires this to be true.</param>
/// <param name="Created">Creation time from the volume descriptor, or null if zero/unavailable.</param>
/// <param name="Modified">Modification time from the volume descriptor, or null if zero/unavailable.</param>
public sealed record StfsEntry(
    string Path,
    string Name,
    bool IsDirectory,
    long Size,
    uint StartBlock,
    uint BlockCount,
    bool IsContiguous,
    DateTimeOffset? Created,
    DateTimeOffset? Modified);
