/*
 * Shared STFS limits: 0x800-byte (2048) sectors, entry cap, maximum directory depth.
 */
namespace StfsSharp.Internal;

internal static class StfsConstants
{
	internal const int SectorSize = 0x800;

	internal const int MaxEntries = 65_536;

	internal const int MaxDirectoryDepth = 64;
}
