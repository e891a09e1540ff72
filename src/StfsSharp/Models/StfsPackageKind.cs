namespace StfsSharp.Models;

public enum StfsPackageKind
{
	// Xbox Live Arcade.
	Xbla,

	// Xbox Live Indie Games.
	Xblig
}
