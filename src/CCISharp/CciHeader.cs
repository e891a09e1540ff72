/*
 * Parses and writes the fixed-size file header. Its fields are a magic value, the header size, the
 * uncompressed size, the index offset, the block size, the version and the index alignment, all
 * little-endian. TryRead checks the fields in turn and returns the first mismatch as its own error
 * code, leaving header as default.
 */
using System.Buffers.Binary;

namespace CCISharp;

public readonly record struct CciHeader(ulong UncompressedSize, ulong IndexOffset, uint BlockSize, byte Version, byte IndexAlignment)
{
    /// <summary>
    /// TryRead rejects sizes that are zero or not a whole number of sectors, so for parsed headers
    /// this division is exact.
    /// </summary>
    public ulong SectorCount => UncompressedSize / CciFormat.SectorSize;

    public static CciError TryRead(ReadOnlySpan<byte> source, out CciHeader header)
    {
        header = default;
        if (source.Length < CciFormat.HeaderSize) return CciError.Truncated;
        if (BinaryPrimitives.ReadUInt32LittleEndian(source) != CciFormat.Magic) return CciError.InvalidHeader;
        if (BinaryPrimitives.ReadUInt32LittleEndian(source[4..]) != CciFormat.HeaderSize) return CciError.UnsupportedHeaderSize;

        ulong uncompressedSize = BinaryPrimitives.ReadUInt64LittleEndian(source[8..]);
        if (uncompressedSize == 0 || uncompressedSize % CciFormat.SectorSize != 0) return CciError.InvalidSize;

        ulong indexOffset = BinaryPrimitives.ReadUInt64LittleEndian(source[16..]);
        if (indexOffset < CciFormat.HeaderSize) return CciError.InvalidIndex;

        uint blockSize = BinaryPrimitives.ReadUInt32LittleEndian(source[24..]);
        if (blockSize != CciFormat.SectorSize) return CciError.UnsupportedBlockSize;

        byte version = source[28];
        if (version != CciFormat.Version) return CciError.UnsupportedVersion;

        byte alignment = source[29];
        if (alignment != CciFormat.IndexAlignment)
            return CciError.UnsupportedIndexAlignment;

        header = new CciHeader(uncompressedSize, indexOffset, blockSize, version, alignment);
        return CciError.None;
    }

    public void Write(Span<byte> destination)
    {
        if (destination.Length < CciFormat.HeaderSize)
            throw new ArgumentException("Destination must be at least 32 bytes.", nameof(destination));

        // Clearing first leaves every byte after the alignment field zero.
        destination[..CciFormat.HeaderSize].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(destination, CciFormat.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], CciFormat.HeaderSize);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], UncompressedSize);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[16..], IndexOffset);
        // The block size field is written from CciFormat.SectorSize rather than from BlockSize.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], CciFormat.SectorSize);
        destination[28] = Version;
        destination[29] = IndexAlignment;
    }
}
