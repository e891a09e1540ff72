/*
 * Holds a part's sector offset table: one 32-bit entry per sector plus a closing entry. The top
 * bit of an entry marks an LZ4 blob, and the low 31 bits, shifted left by IndexAlignment, give the
 * byte position. A sector's stored length is the next entry's position minus its own.
 */
using System.Buffers.Binary;

namespace CCISharp;

internal sealed class CciIndex
{
    private readonly uint[] _entries;
    private CciIndex(uint[] entries) => _entries = entries;
    public int SectorCount => _entries.Length - 1;
    public uint this[int index] => _entries[index];
    /// <summary>
    /// For example, entry 0x80000005 is an LZ4 blob at position 5 shifted left by IndexAlignment.
    /// </summary>
    public static long Position(uint entry) => (long)(entry & 0x7FFFFFFFu) << CciFormat.IndexAlignment;
    public static bool IsLz4(uint entry) => (entry & 0x80000000u) != 0;

    public static CciError TryRead(ReadOnlySpan<byte> raw, int sectorCount, ulong indexOffset, int maxSectorSpan, bool validate, out CciIndex? index)
    {
        index = null;
        if (sectorCount < 0 || raw.Length != ((long)sectorCount + 1) * 4) return CciError.InvalidIndex;
        var entries = new uint[sectorCount + 1];
        for (int i = 0; i < entries.Length; i++) entries[i] = BinaryPrimitives.ReadUInt32LittleEndian(raw[(i * 4)..]);
        if (validate)
        {
            // In the optional full pass, positions must start after the header and rise strictly.
            // Raw spans must be exactly one sector and LZ4 spans at least 2 bytes, a padding byte
            // plus data. The last position must not pass the index offset, so data ends before the
            // index.
            if (entries.Length == 0 || Position(entries[0]) < CciFormat.HeaderSize) return CciError.InvalidIndex;
            long previous = Position(entries[0]);
            for (int i = 1; i < entries.Length; i++)
            {
                long current = Position(entries[i]), span = current - previous;
                bool lz4 = IsLz4(entries[i - 1]);
                if (current < previous || span <= 0 || span > maxSectorSpan) return CciError.InvalidIndex;
                if (!lz4 && span != CciFormat.SectorSize) return CciError.InvalidIndex;
                if (lz4 && span < 2) return CciError.InvalidIndex;
                previous = current;
            }
            if ((ulong)previous > indexOffset) return CciError.InvalidIndex;
        }
        index = new CciIndex(entries);
        return CciError.None;
    }

    /// <summary>
    /// Applies the same per-sector checks on each lookup, so spans stay bounded even when
    /// validation was skipped at load.
    /// </summary>
    public bool TryGetSpan(int sector, int maxSectorSpan, out long offset, out int length, out bool lz4)
    {
        offset = 0; length = 0; lz4 = false;
        if (sector < 0 || sector >= SectorCount) return false;
        offset = Position(_entries[sector]);
        long next = Position(_entries[sector + 1]);
        long span = next - offset;
        lz4 = IsLz4(_entries[sector]);
        if (offset < CciFormat.HeaderSize || span <= 0 || span > maxSectorSpan) return false;
        if (!lz4 && span != CciFormat.SectorSize) return false;
        if (lz4 && span < 2) return false;
        length = (int)span; return true;
    }
}
