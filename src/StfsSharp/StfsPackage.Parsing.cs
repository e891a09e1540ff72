/*
 * Small shared helpers: a 24-bit little-endian reader, a FAT date/time decoder, and file delete
 * and timestamp calls that swallow filesystem errors.
 */
using System;
using System.IO;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    /// <summary>
    /// Bytes 01 02 03 read as 0x030201.
    /// </summary>
    private static uint ReadUInt24LittleEndian(ReadOnlySpan<byte> buffer, int offset)
    {
        return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16));
    }

    /// <summary>
    /// FAT layout: the date word packs the year as seven bits from 1980, then month and day; the
    /// time word packs hours, minutes and seconds in two-second units. All-zero words mean no
    /// timestamp.
    /// </summary>
    private static DateTimeOffset? DecodeFatTimestamp(ushort date, ushort time)
    {
        if (date == 0 && time == 0)
        {
            return null;
        }

        var year = ((date & 0xFE00) >> 9) + 1980;
        var month = (date & 0x01E0) >> 5;
        var day = date & 0x001F;
        var hour = (time & 0xF800) >> 11;
        var minute = (time & 0x07E0) >> 5;
        var second = (time & 0x001F) << 1;
        // Out-of-range fields give null, and the constructor catch covers impossible days such as
        // 31 in a 30-day month. Results are treated as UTC.
        if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59)
        {
            return null;
        }

        try
        {
            return new DateTimeOffset(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes a partly written file; errors are ignored, so the caller's own exception is the one
    /// that propagates.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TrySetLastWriteTime(string path, DateTimeOffset modified)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException or PlatformNotSupportedException)
        {
        }
    }
}
