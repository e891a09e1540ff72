/*
 * Turns one stored sector blob back into sector bytes: raw blobs are copied as they are, and LZ4
 * blobs are unpacked from their padded layout.
 */
namespace CCISharp;

internal static class CciSectorCodec
{
    private const int SectorSize = CciFormat.SectorSize;

    public static CciError TryDecode(ReadOnlySpan<byte> blob, bool lz4, Span<byte> sector)
    {
        if (sector.Length < SectorSize) return CciError.InvalidArgument;
        if (!lz4)
        {
            if (blob.Length != SectorSize) return CciError.CorruptSector;
            blob.CopyTo(sector); return CciError.None;
        }
        if (blob.Length < 2) return CciError.CorruptSector;
        // An LZ4 blob is a padding count from 0 to 3, the compressed bytes, then that many filler
        // bytes; a 12-byte blob with padding 1 holds 10 compressed bytes, which must decode to
        // exactly one sector.
        int padding = blob[0]; if (padding > 3) return CciError.CorruptSector;
        int compressedLength = blob.Length - 1 - padding;
        if (compressedLength < 1) return CciError.CorruptSector;
        try
        {
            int decoded = Lz4.Decompress(blob.Slice(1, compressedLength), sector);
            return decoded == SectorSize ? CciError.None : CciError.CorruptSector;
        }
        catch (System.IO.InvalidDataException) { return CciError.CorruptSector; }
    }
}
