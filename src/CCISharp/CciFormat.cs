/*
 * Fixed sizes, version, alignment and limits of the CCI layout.
 */
namespace CCISharp;

public static class CciFormat
{
    public const uint Magic = 0x4D49_4343; // "CCIM"
    public const int HeaderSize = 32;
    public const int SectorSize = 2048;
    public const byte Version = 1;
    public const byte IndexAlignment = 2;
    /// <summary>
    /// Equals 2,095,084 × SectorSize (2048), a whole number of sectors.
    /// </summary>
    public const long DefaultSplitBytes = 4_290_732_032L;
    /// <summary>
    /// (uint.MaxValue − 1) × IndexAlignment = 4,294,967,294 × 2 = 8,589,934,588 bytes.
    /// </summary>
    internal const long MaxRepresentablePosition = (uint.MaxValue - 1L) * IndexAlignment;
    internal const long MaxIndexBytes = 64L * 1024 * 1024;
    public const string Extension = ".cci";
}
