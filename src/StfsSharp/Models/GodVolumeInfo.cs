namespace StfsSharp.Models;

/// <summary>
/// Parsed view of a single GOD disc-image volume: the header record (<c>Gc / gc0\0</c>) plus the
/// set of concat parts referenced by that header. Parsing the header is cheap (a single read of
/// <c>PartCount * 0x1000</c> bytes); decryption and extraction can then operate against this
/// descriptor without re-walking the <c>.data</c> directory.
/// </summary>
/// <param name="HeaderPath">Absolute path of the <c>Gc / gc0\0</c> header file.</param>
/// <param name="DataDirectory">Absolute path of the <c>{name}.data/</c> directory that holds the concat parts.</param>
/// <param name="DataFileCount">
/// Number of data-file concat parts declared by the header. This is the authoritative part
/// count — a stray file that happens to match the <c>{name}.NNN</c> regex but is not listed
/// in the header MUST be ignored.
/// </param>
/// <param name="StartingBlock">Album-relative starting block declared by the header (always 0 for disc images).</param>
/// <param name="DataBlockCount">Total data-block count across every concat part.</param>
/// <param name="EnhancedGdf">True when the header's enhanced-GDF flag is set.</param>
/// <param name="Length">Total bytes across the concat parts after concatenation (sum of part lengths).</param>
/// <param name="Parts">Absolute paths to every concat part in order, e.g. <c>{name}.000</c>, <c>{name}.001</c>, ….</param>
public sealed record GodVolumeInfo(
    string HeaderPath,
    string DataDirectory,
    uint DataFileCount,
    uint StartingBlock,
    uint DataBlockCount,
    bool EnhancedGdf,
    long Length,
    IReadOnlyList<string> Parts);
