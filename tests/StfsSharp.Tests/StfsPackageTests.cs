/*
 * Tests the STFS reader on packages built by StfsPackageWriter in a temporary directory that each
 * instance owns. The tests cover header probing, package info and entry listing, and case- and
 * separator-insensitive lookup. They also read a file across several blocks, validate layouts that
 * need one or three hash tables, extract with progress reports and skipping, and reject damaged
 * data, headers and file tables. Package() builds the shared tree: two nested directories, a
 * four-block file, a 100-byte file and an empty file.
 */
using StfsSharp.Models;

namespace StfsSharp.Tests;

public sealed class StfsPackageTests : IDisposable
{
    /// <summary>
    /// Calls the delegate directly, so every report is in the list as soon as ExtractTo returns.
    /// </summary>
    sealed class Reports<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// 3 * 4096 + 904 = 13192 bytes, so the file fills three 4096-byte blocks and 904 bytes of a
    /// fourth.
    /// </summary>
    static readonly byte[] Big = Bytes(3 * 4096 + 904, 1);
    static readonly byte[] Small = Bytes(100, 2);
    readonly string _dir = Directory.CreateTempSubdirectory("stfs-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    string Package(bool readOnly = true, string title = "Test Title", uint contentType = 0xD0000) =>
        StfsPackageWriter.Write(
            Path.Combine(_dir, "package"),
            [("Content", null), ("Content/data", null), ("Content/data/Big.bin", Big), ("Content/small.txt", Small), ("empty.bin", [])],
            readOnly,
            title,
            contentType);

    [Fact]
    public void ProbesTellPackagesFromOtherFiles()
    {
        var path = Package();
        Assert.True(StfsPackage.IsStfsPackage(path));
        Assert.True(StfsPackage.TryOpen(path, out var package));
        package.Dispose();
        var bytes = File.ReadAllBytes(path);
        // The probe reads only the signature, content and volume type; Open needs the whole header.
        foreach (var (content, probe) in new[] { (bytes[..0x400], true), (bytes[..0x100], false), ([.. "LIVX"u8, .. bytes[4..]], false) })
        {
            File.WriteAllBytes(path, content);
            Assert.Equal(probe, StfsPackage.IsStfsPackage(path));
            Assert.False(StfsPackage.TryOpen(path, out package));
        }
        // A missing file makes the probe return false rather than throw.
        Assert.False(StfsPackage.IsStfsPackage(Path.Combine(_dir, "missing")));
    }

    /// <summary>
    /// The displayed title has ':' replaced by '_'. An empty title with this content type shows the
    /// expected hex string and is classed as Xblig.
    /// </summary>
    [Theory]
    [InlineData("Test Title", 0xD0000u, "Test Title", StfsPackageKind.Xbla)]
    [InlineData("Café: Zoë", 0xD0000u, "Café_ Zoë", StfsPackageKind.Xbla)]
    [InlineData("", 0x2000000u, "4D5307E6", StfsPackageKind.Xblig)]
    public void OpenReadsInfoAndEntries(string title, uint contentType, string shownTitle, StfsPackageKind kind)
    {
        using var package = StfsPackage.Open(Package(title: title, contentType: contentType));
        // The empty file counts as a file, so there are 3 files. Directories do not add to the
        // total size, which is 13192 + 100.
        Assert.Equal((shownTitle, kind, 3, 2, Big.Length + 100L), (package.Info.TitleName, package.Info.Kind, package.Info.FileCount, package.Info.DirectoryCount, package.Info.TotalFileSize));
        Assert.Equal(
            ["Content", "Content/data", "Content/data/Big.bin", "Content/small.txt", "empty.bin"],
            package.Entries.Select(entry => entry.Path));
        Assert.Equal([0, 0, Big.Length, 100, 0], package.Entries.Select(entry => entry.Size));
        // Every entry carries the writer's fixed timestamps, compared in UTC.
        Assert.All(package.Entries, entry => Assert.Equal((StfsPackageWriter.Created, StfsPackageWriter.Modified), (entry.Created!.Value.UtcDateTime, entry.Modified!.Value.UtcDateTime)));
    }

    [Fact]
    public void FindNormalizesPaths()
    {
        using var package = StfsPackage.Open(Package());
        // Lookup ignores case and accepts backslashes and leading or trailing separators.
        Assert.Equal("Content/data/Big.bin", package.Find("\\CONTENT\\Data\\big.BIN/")?.Path);
        Assert.True(package.Find("/content/")?.IsDirectory);
        Assert.Null(package.Find("Content/missing"));
        // A name of only whitespace finds no entry.
        Assert.Null(package.Find(" "));
    }

    [Fact]
    public void ReadsAFileChainedOutOfOrder()
    {
        using var package = StfsPackage.Open(Package());
        var entry = package.Find("Content/data/Big.bin")!;
        Assert.Equal(Big, package.ReadAllBytes(entry));
        var copy = new MemoryStream();
        package.CopyTo(entry, copy);
        Assert.Equal(Big, copy.ToArray());
        var chunks = new List<byte[]>();
        package.ReadFileChunks(entry, chunks, (list, buffer, offset, count) => list.Add(buffer[offset..(offset + count)]));
        // There is one chunk per block: three full blocks and then the 904-byte tail.
        Assert.Equal([4096, 4096, 4096, 904], chunks.Select(chunk => chunk.Length));
        Assert.Equal(Big, chunks.SelectMany(chunk => chunk));
        // Reading a directory's bytes throws instead of returning an empty array.
        Assert.Throws<ArgumentException>(() => package.ReadAllBytes(package.Find("Content")!));
    }

    [Theory]
    [InlineData(4, false)]
    [InlineData(200, false)]
    [InlineData(200, true)]
    public void ReadsAndValidatesEveryLayout(int blocks, bool readOnly)
    {
        // Five bytes short of whole blocks, so the last block holds 4091 bytes.
        var data = Bytes(blocks * 4096 - 5, 3);
        var path = StfsPackageWriter.Write(Path.Combine(_dir, "package"), [("dir", null), ("dir/data.bin", data), ("small", Small)], readOnly);
        using var package = StfsPackage.Open(path);
        Assert.Equal(data, package.ReadAllBytes(package.Find("dir/data.bin")!));
        Assert.Equal(Small, package.ReadAllBytes(package.Find("small")!));
        var report = package.Validate();
        Assert.Empty(report.Issues);
        // Blocks checked are the data blocks, plus one for the small file, plus the file table in
        // block 0. Layouts over 170 blocks check three hash tables; smaller ones check one.
        Assert.Equal((true, blocks + 2, blocks > 170 ? 3 : 1), (report.IsValid, report.BlocksChecked, report.HashTablesChecked));
    }

    [Fact]
    public void ExtractToWritesTheTree()
    {
        using var package = StfsPackage.Open(Package());
        var output = Path.Combine(_dir, "out");
        var reports = new List<StfsProgress>();
        // The return value counts files only, so it is 3. Progress lists directories before files,
        // with paths starting at '/'.
        Assert.Equal(3, package.ExtractTo(output, progress: new Reports<StfsProgress>(reports.Add)));
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(output, "Content", "data", "Big.bin")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(output, "empty.bin")));
        // Extracted files take their last-write time from the entry's Modified time.
        Assert.Equal(StfsPackageWriter.Modified, File.GetLastWriteTimeUtc(Path.Combine(output, "Content", "small.txt")));
        Assert.Equal(
            ["DirectoryAdded /Content", "DirectoryAdded /Content/data", "FileAdded /Content/data/Big.bin", "FileAdded /Content/small.txt", "FileAdded /empty.bin"],
            reports.Select(report => $"{report.Type} {report.Path}"));

        File.WriteAllText(Path.Combine(output, "Content", "small.txt"), "kept");
        File.Delete(Path.Combine(output, "empty.bin"));
        // With skipExisting, only the deleted empty.bin is written again, so the count is 1. The
        // edited small.txt keeps its text.
        Assert.Equal(1, package.ExtractTo(output, skipExisting: true));
        Assert.True(File.Exists(Path.Combine(output, "empty.bin")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(output, "Content", "small.txt")));
    }

    [Fact]
    public void ValidateReportsDataAndHeaderDamage()
    {
        var path = Package();
        var clean = File.ReadAllBytes(path);
        // Big's first block is located by its opening 64 bytes. The damage lands 10 bytes into it.
        var bigBlock = clean.AsSpan().IndexOf(Big.AsSpan(0, 64));
        // Each single-bit change must produce exactly one issue, in the named area.
        foreach (var (offset, area) in new[] { (bigBlock + 10, "block 1"), (0x32C, "header hash"), (0x41A, "header hash") })
        {
            var damaged = clean.ToArray();
            damaged[offset] ^= 1;
            File.WriteAllBytes(path, damaged);
            using var package = StfsPackage.Open(path);
            var report = package.Validate();
            Assert.False(report.IsValid);
            Assert.Equal(area, Assert.Single(report.Issues).Area);
        }
    }

    [Fact]
    public void OpenRefusesABadFileTable()
    {
        // Two names that differ only in case make Open fail, which matches case-insensitive
        // lookup.
        var path = StfsPackageWriter.Write(Path.Combine(_dir, "package"), [("a.bin", Small), ("A.BIN", Small)]);
        Assert.Throws<InvalidDataException>(() => StfsPackage.Open(path));

        // Entry 0 names entry 1 as its parent; the file table is block 0, in slot 1.
        path = StfsPackageWriter.Write(path, [("dir", null), ("other", null)]);
        var bytes = File.ReadAllBytes(path);
        // The bytes 0x00 then 0x01 store parent index 1, high byte first.
        bytes[StfsPackageWriter.FirstBlockOffset + 0x1000 + 0x32] = 0;
        bytes[StfsPackageWriter.FirstBlockOffset + 0x1000 + 0x33] = 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => StfsPackage.Open(path));
    }
}
