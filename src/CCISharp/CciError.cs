/*
 * Result codes, with None first as the zero default, covering argument, I/O, header, index,
 * sector, LZ4, part-count and cancellation failures.
 */
namespace CCISharp;

public enum CciError
{
    None,
    InvalidArgument,
    NotFound,
    AccessDenied,
    Io,
    InvalidHeader,
    UnsupportedHeaderSize,
    UnsupportedBlockSize,
    UnsupportedVersion,
    UnsupportedIndexAlignment,
    InvalidSize,
    InvalidIndex,
    CorruptSector,
    Truncated,
    Range,
    Lz4,
    AlreadyExists,
    TooManyParts,
    Cancelled,
}
