using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace StfsSharp.Tests;

/// <summary>
/// Writes small STFS packages in the public layout: a 0x971A-byte header, so data starts at 0xA000,
/// then 4096-byte slots holding hash tables and data blocks. Block 0 is the file table.
/// </summary>
static class StfsPackageWriter
{
    public const int FirstBlockOffset = 0xA000;
    const int EndOfChain = 0xFFFFFF;
    public static readonly DateTime Created = new(2019, 1, 2, 3, 4, 6, DateTimeKind.Utc);
    public static readonly DateTime Modified = new(2020, 5, 17, 13, 33, 30, DateTimeKind.Utc);

    /// <summary>
    /// Entries are (path, data), with null data for a directory, parents before children. Each
    /// file's blocks are chained first, last, last - 1, … so that a chain read in block order fails.
    /// The two-copy layout writes junk into every copy that the flags and parent entries do not
    /// pick.
    /// </summary>
    public static string Write(string path, (string Path, byte[]? Data)[] entries, bool readOnly = true, string title = "Test Title", uint contentType = 0xD0000)
    {
        var blocks = new List<byte[]> { new byte[0x1000] };
        var next = new List<int> { EndOfChain };
        for (var i = 0; i < entries.Length; i++)
        {
            var (name, data) = entries[i];
            var entry = blocks[0].AsSpan(i * 0x40, 0x40);
            var slash = name.LastIndexOf('/');
            var leaf = name[(slash + 1)..];
            Encoding.Latin1.GetBytes(leaf, entry);
            var count = ((data?.Length ?? 0) + 0xFFF) / 0x1000;
            var first = blocks.Count;
            entry[0x28] = (byte)(leaf.Length | (data is null ? 0x80 : 0));
            // Each 4-byte write spills one zero byte into the next field, which is written after it.
            foreach (var (offset, value) in new[] { (0x29, count), (0x2C, count), (0x2F, count == 0 ? 0 : first) })
                BinaryPrimitives.WriteInt32LittleEndian(entry[offset..], value);
            BinaryPrimitives.WriteUInt16BigEndian(entry[0x32..], slash < 0 ? ushort.MaxValue : (ushort)Array.FindIndex(entries, e => e.Path == name[..slash]));
            BinaryPrimitives.WriteInt32BigEndian(entry[0x34..], data?.Length ?? 0);
            BinaryPrimitives.WriteUInt32BigEndian(entry[0x38..], FatTime(Created));
            BinaryPrimitives.WriteUInt32BigEndian(entry[0x3C..], FatTime(Modified));
            for (var k = 0; k < count; k++)
            {
                blocks.Add([]);
                next.Add(EndOfChain);
            }
            for (var k = 0; k < count; k++)
            {
                var block = k == 0 ? first : first + count - k;
                blocks[block] = data!.AsSpan(k * 0x1000, Math.Min(0x1000, data!.Length - k * 0x1000)).ToArray();
                next[block] = k + 1 == count ? EndOfChain : first + count - k - 1;
            }
        }

        var copies = readOnly ? 1 : 2;
        var total = blocks.Count;
        var groups = (total + 169) / 170;
        int DataSlot(int block) => block + copies * (block / 170 + 1) + (block >= 170 ? copies : 0);
        int TableSlot(int group) => group * (170 + copies) + (group > 0 ? copies : 0);
        var file = new byte[FirstBlockOffset + (DataSlot(total - 1) + 1) * 0x1000];
        file.AsSpan(FirstBlockOffset).Fill(0xEE);
        byte[] Place(int slot, byte[] data)
        {
            data.CopyTo(file, FirstBlockOffset + slot * 0x1000);
            return data;
        }

        // Below a level-1 table, odd groups use the second copy; the top table always uses the
        // copy that flags bit 1 picks.
        var topCopy = readOnly ? 0 : 1;
        var levelOne = new byte[0x1000];
        var top = levelOne;
        for (var group = 0; group < groups; group++)
        {
            var table = new byte[0x1000];
            for (var block = group * 170; block < Math.Min(total, group * 170 + 170); block++)
            {
                var data = new byte[0x1000];
                blocks[block].CopyTo(data, 0);
                Place(DataSlot(block), data);
                SHA1.HashData(data, table.AsSpan(block % 170 * 0x18));
                BinaryPrimitives.WriteInt32BigEndian(table.AsSpan(block % 170 * 0x18 + 0x14), next[block]);
            }
            var copy = groups == 1 ? topCopy : readOnly ? 0 : group % 2;
            top = Place(TableSlot(group) + copy, table);
            SHA1.HashData(table, levelOne.AsSpan(group * 0x18));
            levelOne[group * 0x18 + 0x14] = (byte)(copy == 1 ? 0x40 : 0);
        }
        if (groups > 1)
            top = Place(170 + copies + topCopy, levelOne);

        var header = file.AsSpan(0, FirstBlockOffset);
        "CON "u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header[0x340..], 0x971A);
        BinaryPrimitives.WriteUInt32BigEndian(header[0x344..], contentType);
        BinaryPrimitives.WriteUInt32BigEndian(header[0x360..], 0x4D5307E6);
        header[0x379] = 0x24;
        header[0x37B] = (byte)(readOnly ? 0x01 : 0x02);
        header[0x37C] = 1;
        SHA1.HashData(top, header[0x381..]);
        BinaryPrimitives.WriteInt32BigEndian(header[0x395..], total);
        Encoding.BigEndianUnicode.GetBytes(title, header[0x411..]);
        SHA1.HashData(header[0x344..], header[0x32C..]);
        File.WriteAllBytes(path, file);
        return path;
    }

    static uint FatTime(DateTime time) =>
        (uint)((time.Year - 1980) << 25 | time.Month << 21 | time.Day << 16 | time.Hour << 11 | time.Minute << 5 | time.Second / 2);
}
