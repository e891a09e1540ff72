namespace StfsSharp.Models;

/// <summary>
/// Lightweight summary of a Games on Demand (GOD) title discovered under a content root.
/// A GOD title is recognised by its catalogue header record (<c>Gc / gc0\0</c>) plus its
/// <c>.data</c> sibling directory; this record carries metadata that can be surfaced without
/// loading any data blocks.
/// </summary>
/// <param name="HeaderPath">Absolute path of the <c>Gc / gc0\0</c> header file.</param>
/// <param name="TitleName">Human-readable title name, null-terminated UTF-16LE in the header.</param>
/// <param name="TitleId">Title ID from <c>ExecutionInfo</c>.</param>
/// <param name="TitleIdHex">
/// Title ID rendered as eight uppercase hex digits, e.g. <c>594109F6</c>.
/// </param>
/// <param name="DiscNumber">1-based disc number (always 1 for single-disc releases).</param>
/// <param name="DiscCount">Total discs in the set; equals the number of concat parts for the associated volume.</param>
public sealed record GodTitleInfo(
    string HeaderPath,
    string TitleName,
    uint TitleId,
    string TitleIdHex,
    byte DiscNumber,
    byte DiscCount);
