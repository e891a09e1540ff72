/*
 * Produces the stored form of one sector at a chosen level. Levels 0 and below store it raw, 1 to
 * 9 use the fast LZ4 compressor with a reused hash table, and 10 and up use the high-compression
 * encoder. Compressed output uses the same padded layout the decoder expects.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace CCISharp;

internal sealed class CciSectorEncoder : IDisposable
{
    private const int SectorSize = CciFormat.SectorSize;
    private readonly int _level;
    private readonly int _acceleration;
    private readonly int[]? _hashTable;
    private readonly Lz4HcEncoder? _hc;
    /// <summary>
    /// Sized for the compressor's worst case; this buffer and the hash table are reused by every
    /// call, so calls on one instance must not overlap.
    /// </summary>
    private readonly byte[] _scratch = new byte[Lz4.MaxCompressedOutputSize(SectorSize)];

    public CciSectorEncoder(int level)
    {
        _level = level;
        if (level >= 10)
        {
            _hc = new Lz4HcEncoder();
        }
        else if (level > 0)
        {
            _hashTable = new int[1 << 12];
            _acceleration = CciWriter.Acceleration(level);
        }
    }

    public CciError Encode(ReadOnlySpan<byte> sector, Span<byte> destination, out int written, out bool compressed)
    {
        written = 0; compressed = false;
        if (sector.Length != SectorSize || destination.Length < SectorSize) return CciError.InvalidArgument;
        if (_level <= 0)
        {
            sector.CopyTo(destination); written = SectorSize; return CciError.None;
        }
        int compressedLength;
        try
        {
            compressedLength = _hc != null
                ? _hc.Compress(sector, _scratch, _level)
                : Lz4.Compress(sector, _scratch, _acceleration, _hashTable);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.InvalidDataException)
        {
            compressedLength = 0;
        }
        // Compression is kept only when it saves more than 8 bytes; compressor errors or poor
        // ratios fall back to the raw sector.
        if (compressedLength > 0 && compressedLength < SectorSize - 8)
        {
            // Pads the padding byte plus the data to a multiple of 4: 10 compressed bytes make 11,
            // aligned up to 12, so padding is 1 and total is 12.
            int padding = AlignUp(compressedLength + 1, 4) - (compressedLength + 1);
            int total = compressedLength + 1 + padding;
            destination[0] = (byte)padding;
            _scratch.AsSpan(0, compressedLength).CopyTo(destination[1..]);
            destination.Slice(1 + compressedLength, padding).Clear();
            written = total; compressed = true; return CciError.None;
        }
        sector.CopyTo(destination); written = SectorSize; return CciError.None;
    }

    private static int AlignUp(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    public void Dispose() { }
}
