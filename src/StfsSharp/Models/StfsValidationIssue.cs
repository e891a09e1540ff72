namespace StfsSharp.Models
{
    /// <summary>
    /// Represents a supported detection or validation failure found while inspecting a package.
    /// </summary>
    public sealed record StfsValidationIssue(string Area, string Reason);
}
