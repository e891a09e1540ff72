namespace StfsSharp.Models
{
    /// <summary>
    /// Represents STFS header information that is sufficient for UI display and routing decisions.
    /// </summary>
    public sealed record StfsTitleInfo(
        string PackagePath,
        StfsPackageKind Kind,
        string TitleName,
        uint TitleId,
        string TitleIdHex,
        byte DiscNumber,
        byte DiscCount,
        uint ContentType);
}
