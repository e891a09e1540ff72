/*
 * Round-trip tests for CCI images. Each test writes a synthetic ISO into a temporary directory
 * owned by its class instance. It compresses that ISO with CciWriter, reopens the result with
 * CciFile, and compares sectors, ranges, streams, extracted ISOs, validation reports and error
 * codes with the padded original. The corruption test also relies on the on-disk layout: a 64-bit
 * little-endian index offset at header byte 16, and 32-bit index entries whose low 31 bits, times
 * 4, locate a sector record.
 */
using System.Buffers.Binary;

namespace CCISharp.Tests;

public sealed class CciTests : IDisposable
{
    /// <summary>
    /// Report calls the delegate directly, so a value is recorded before Report returns.
    /// Progress&lt;T&gt; may instead post it elsewhere. The tests depend on this to read the final
    /// report and to cancel during a run.
    /// </summary>
    sealed class Reports<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("cci-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>Writes an image of mixed text and random sectors, ending in a short sector.</summary>
    byte[] Image(string name, int sectors, int seed = 1)
    {
        // The image is 1000 bytes short of whole sectors, so its last sector holds 1048 bytes. For
        // example, 9 sectors give 18432 - 1000 = 17432 bytes.
        var data = new byte[sectors * 2048 - 1000];
        var random = new Random(seed);
        for (var sector = 0; sector < sectors; sector++)
        {
            // Math.Min clips the span for the final, short sector.
            var span = data.AsSpan(sector * 2048, Math.Min(2048, data.Length - sector * 2048));
            // Sectors 2, 5, 8 and so on get random, incompressible bytes. The others repeat
            // "sector N", whose length is 7 plus the digits of N; for sector 12 the text is
            // "sector 12", repeating every 9 bytes.
            if (sector % 3 == 2)
                random.NextBytes(span);
            else
                for (var i = 0; i < span.Length; i++)
                    span[i] = (byte)("sector " + sector)[i % (7 + sector.ToString().Length)];
        }
        File.WriteAllBytes(PathOf(name), data);
        return data;
    }

    /// <summary>
    /// Zero-pads to whole sectors, which is what a reader returns. The outer modulo makes the
    /// padding 0 for an already aligned image; 17432 bytes get 1000 bytes of padding.
    /// </summary>
    static byte[] Padded(byte[] image) => [.. image, .. new byte[(2048 - image.Length % 2048) % 2048]];

    string Compress(CciWriteOptions options, string name = "disc.cci")
    {
        Assert.Equal(CciError.None, CciWriter.Compress(PathOf("disc.iso"), PathOf(name), options));
        return PathOf(name);
    }

    static byte[] ReadAll(string path)
    {
        using var cci = CciFile.OpenOrThrow(path);
        // Reads the whole decoded image in one call from offset 0.
        var data = new byte[cci.Length];
        Assert.Equal(CciError.None, cci.Read(0, data));
        return data;
    }

    [Fact]
    public void CompressedImageReadsBackBySectorAndRange()
    {
        var image = Padded(Image("disc.iso", 9));
        var reports = new List<CciProgress>();
        var options = new CciWriteOptions { SplitBytes = 0, Progress = new Reports<CciProgress>(reports.Add) };
        // The output name has no extension, and the file opened below is disc.cci, so the
        // extension is appended.
        Assert.Equal(CciError.None, CciWriter.Compress(PathOf("disc.iso"), PathOf("disc"), options));

        using var cci = CciFile.OpenOrThrow(PathOf("disc.cci"));
        Assert.Equal(9ul, cci.TotalSectors);
        Assert.True(cci.CompressedSize < image.Length);
        var sector = new byte[2048];
        for (var i = 0; i < 9; i++)
        {
            Assert.Equal(CciError.None, cci.ReadSector((ulong)i, sector));
            Assert.Equal(image.AsSpan(i * 2048, 2048).ToArray(), sector);
        }
        var range = new byte[5000];
        Assert.Equal(CciError.None, cci.Read(3000, range));
        Assert.Equal(image.AsSpan(3000, 5000).ToArray(), range);
        // Sector 9 is one past the last one, so the read fails with Range.
        Assert.Equal(CciError.Range, cci.ReadSector(9, sector));
        // A read that would run past the end fails as a whole, with no partial result.
        Assert.Equal(CciError.Range, cci.Read((ulong)image.Length - 10, range));
        // The last report shows 9 of 9 sectors, the unpadded source size (17432), the size of the
        // written file, and 0 in the last field.
        Assert.Equal(new CciProgress(9, 9, image.Length - 1000, new FileInfo(PathOf("disc.cci")).Length, 0), reports[^1]);
    }

    [Fact]
    public void StreamSeeksAndReads()
    {
        var image = Padded(Image("disc.iso", 5));
        using var cci = CciFile.OpenOrThrow(Compress(new CciWriteOptions { SplitBytes = 0 }));
        using var stream = cci.OpenStream();
        var buffer = new byte[3000];
        // The position becomes Length - 4000, so a full 3000 bytes are still available.
        stream.Seek(-4000, SeekOrigin.End);
        Assert.Equal(3000, stream.Read(buffer));
        Assert.Equal(image.AsSpan(image.Length - 4000, 3000).ToArray(), buffer);
        stream.Position = 100;
        // A seek relative to Current adds to the position set just before: 100 + 1000 = 1100.
        stream.Seek(1000, SeekOrigin.Current);
        stream.ReadExactly(buffer);
        Assert.Equal(image.AsSpan(1100, 3000).ToArray(), buffer);
        // Only 10 bytes remain, so Read returns 10 and then 0 at the end.
        stream.Position = image.Length - 10;
        Assert.Equal(10, stream.Read(buffer));
        Assert.Equal(0, stream.Read(buffer));
    }

    [Fact]
    public void ExtractToIsoWritesTheImage()
    {
        var image = Padded(Image("disc.iso", 6));
        Compress(new CciWriteOptions());
        // With default options the output is named as a split part, disc.1.cci, even for this
        // small image.
        using var cci = CciFile.OpenOrThrow(PathOf("disc.1.cci"));
        Assert.Equal(CciError.None, cci.ExtractToIso(PathOf("out.iso")));
        Assert.Equal(image, File.ReadAllBytes(PathOf("out.iso")));
        // A second extraction refuses to replace the existing ISO.
        Assert.Equal(CciError.AlreadyExists, cci.ExtractToIso(PathOf("out.iso")));
    }

    [Fact]
    public void ValidateReportsTheCorruptSector()
    {
        Image("disc.iso", 4);
        var path = Compress(new CciWriteOptions { SplitBytes = 0 });
        using (var cci = CciFile.OpenOrThrow(path))
        {
            Assert.Equal(CciError.None, cci.Validate(deep: true, out var report));
            Assert.True(report!.IsValid);
        }
        var bytes = File.ReadAllBytes(path);
        var indexOffset = (int)BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(16));
        // The entry at offset 4 belongs to sector 1, a text sector. The assert requires its top
        // bit to be set before its record is corrupted.
        var entry = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(indexOffset + 4));
        Assert.True(entry >= 0x80000000u);
        // The record's first byte is its padding count, 0 to 3.
        bytes[(entry & 0x7FFFFFFF) << 2] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        using (var cci = CciFile.OpenOrThrow(path))
        {
            Assert.Equal(CciError.CorruptSector, cci.Validate(deep: true, out var report));
            // Exactly one issue is reported, and it names sector 1.
            Assert.Equal(1ul, Assert.Single(report!.Issues).Sector);
            // A shallow check does not decode sector data, so it still passes.
            Assert.Equal(CciError.None, cci.Validate(deep: false, out _));
        }
    }

    [Fact]
    public void EveryLevelAndJobCountDecodesToTheSameImage()
    {
        var image = Padded(Image("disc.iso", 70));
        // These levels cover 0 through 12. Level 13 is rejected further down.
        foreach (var options in new CciWriteOptions[] { new() { Level = 0 }, new() { Level = 1 }, new() { Level = 9, Jobs = 4 }, new() { Level = 12 } })
        {
            // The `with` expression copies the options. Overwrite lets each pass replace the
            // disc.cci written by the previous one.
            var path = Compress(options with { SplitBytes = 0, Overwrite = true });
            Assert.Equal(image, ReadAll(path));
            // Level 0 stores every sector raw; the others compress the text sectors.
            var raw = 32 + image.Length + 71 * 4;
            // A third of the sectors are random, so a compressing level only needs to come in
            // under two thirds of the raw size.
            Assert.True(options.Level == 0 ? new FileInfo(path).Length == raw : new FileInfo(path).Length < raw * 2 / 3);
        }
    }

    [Fact]
    public void SplitPartsChainAcrossTheirBoundaries()
    {
        var image = Padded(Image("disc.iso", 20, seed: 7));
        // Level 0 with an 8-sector split turns 20 sectors into parts that start at sectors 0, 8
        // and 16.
        Compress(new CciWriteOptions { Level = 0, SplitBytes = 8 * 2048 });
        Assert.False(File.Exists(PathOf("disc.cci")));
        using var cci = CciFile.OpenOrThrow(PathOf("disc.1.cci"));
        Assert.Equal([0ul, 8ul, 16ul], cci.Parts.Select(part => part.StartSector));
        var range = new byte[300];
        // This range starts 100 bytes before the first part boundary and ends 200 bytes after it.
        Assert.Equal(CciError.None, cci.Read(8 * 2048 - 100, range));
        Assert.Equal(image.AsSpan(8 * 2048 - 100, 300).ToArray(), range);
        Assert.Equal(image, ReadAll(PathOf("disc.1.cci")));
    }

    [Fact]
    public void FailedCompressionsLeaveNoFile()
    {
        Image("disc.iso", 200);
        var source = PathOf("disc.iso");
        // Level 0 with a 20-sector split cannot hold 200 raw sectors in fewer than ten parts, so
        // the writer returns TooManyParts. No .cci file is left behind.
        Assert.Equal(CciError.TooManyParts, CciWriter.Compress(source, PathOf("many"), new CciWriteOptions { Level = 0, SplitBytes = 20 * 2048 }));
        Assert.Empty(Directory.GetFiles(_dir, "*.cci"));

        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the token, so compression stops after it has begun.
        // The test checks that no partial file remains.
        var options = new CciWriteOptions { SplitBytes = 0, CancellationToken = cancel.Token, Progress = new Reports<CciProgress>(_ => cancel.Cancel()) };
        Assert.Equal(CciError.Cancelled, CciWriter.Compress(source, PathOf("cancelled"), options));
        Assert.Empty(Directory.GetFiles(_dir, "*.cci"));

        // A leftover second part clashes with the default split naming, so compression without
        // Overwrite fails with AlreadyExists.
        File.WriteAllText(PathOf("taken.2.cci"), "x");
        Assert.Equal(CciError.AlreadyExists, CciWriter.Compress(source, PathOf("taken")));
        Assert.Equal(CciError.None, CciWriter.Compress(source, PathOf("taken"), new CciWriteOptions { Overwrite = true }));
        // With Overwrite, the leftover second part is gone afterwards.
        Assert.False(File.Exists(PathOf("taken.2.cci")));
        Assert.Equal(CciError.InvalidArgument, CciWriter.Compress(source, PathOf("x"), new CciWriteOptions { Level = 13 }));
        Assert.Equal(CciError.NotFound, CciWriter.Compress(PathOf("none.iso"), PathOf("x")));
    }

    [Fact]
    public void OpenRejectsBadHeaderAndIndex()
    {
        Image("disc.iso", 3);
        var path = Compress(new CciWriteOptions { SplitBytes = 0 });
        var good = File.ReadAllBytes(path);
        var bad = good.ToArray();
        // Flipping one bit in the first header byte is enough for InvalidHeader, and the out value
        // is null.
        bad[0] ^= 1;
        File.WriteAllBytes(path, bad);
        Assert.Equal(CciError.InvalidHeader, CciFile.Open(path, out var cci));
        Assert.Null(cci);
        bad = good.ToArray();
        // The index offset now points at the end of the file, which gives InvalidIndex.
        BinaryPrimitives.WriteUInt64LittleEndian(bad.AsSpan(16), (ulong)good.Length);
        File.WriteAllBytes(path, bad);
        Assert.Equal(CciError.InvalidIndex, CciFile.Open(path, out _));
        // A 20-byte stream is cut off inside the header, so it reports Truncated rather than
        // InvalidHeader.
        Assert.Equal(CciError.Truncated, CciFile.Open(new MemoryStream(good[..20]), true, out _));
        Assert.Equal(CciError.NotFound, CciFile.Open(PathOf("none.cci"), out _));
        // OpenOrThrow turns the error code into a CciException that carries it.
        Assert.Equal(CciError.InvalidHeader, Assert.Throws<CciException>(() => CciFile.OpenOrThrow(PathOf("disc.iso"))).Error);
    }

    [Fact]
    public async Task CompressAsyncWritesTheImage()
    {
        var image = Padded(Image("disc.iso", 3));
        Assert.Equal(CciError.None, await CciWriter.CompressAsync(PathOf("disc.iso"), PathOf("async.cci")));
        Assert.Equal(image, ReadAll(PathOf("async.1.cci")));
    }
}
