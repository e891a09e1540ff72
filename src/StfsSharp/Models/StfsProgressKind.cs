/*
 * Distinguishes progress events for added directories from those for added files.
 */
namespace StfsSharp.Models;

public enum StfsProgressKind
{
	DirectoryAdded,
	FileAdded
}
