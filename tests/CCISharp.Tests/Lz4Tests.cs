/*
 * Checks the library's LZ4 block codec against the K4os LZ4Codec in both directions. Blocks from
 * the fast encoder at two levels and from Lz4Hc must decode with both decoders. Blocks from
 * LZ4Codec's HC level must decode with Lz4.Decompress. Hand-built malformed blocks, truncated
 * blocks and short buffers must be rejected with exceptions.
 */
using K4os.Compression.LZ4;

namespace CCISharp.Tests;

public class Lz4Tests
{
    /// <summary>
    /// Every third 700-byte run is zeros, and the other runs cycle a 13-character text. The text
    /// shifts by i / 5000, so long inputs are not one repeated period. Index 0 always falls in a
    /// zero run.
    /// </summary>
    static byte[] Compressible(int length) =>
        Enumerable.Range(0, length).Select(i => (byte)(i / 700 % 3 == 0 ? 0 : "stfs and cci "[i % 13] + i / 5000)).ToArray();

    static byte[] Random(int length, int seed = 1)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    static byte[] Decode(byte[] block, int length)
    {
        var output = new byte[length];
        // Decompress returns the number of bytes written, and it must exactly fill the expected
        // length.
        Assert.Equal(length, Lz4.Decompress(block, output));
        return output;
    }

    [Fact]
    public void BlocksRoundTripAndMatchTheStandardFormat()
    {
        // One hash table serves every call, as in the sector encoder.
        var table = new int[1 << 12];
        foreach (var data in new[] { Compressible(2048), Random(2048), Compressible(100_000), Random(70_000) })
        {
            var encoders = new Func<byte[], Span<byte>, int>[]
            {
                (input, output) => Lz4.Compress(input, output, 9, table),
                (input, output) => Lz4.Compress(input, output, 1, table),
                (input, output) => Lz4Hc.Compress(input, output),
            };
            foreach (var encode in encoders)
            {
                // The buffer is sized for the worst case, so incompressible random input still
                // fits.
                var block = new byte[Lz4.MaxCompressedOutputSize(data.Length)];
                var length = encode(data, block);
                block = block[..length];
                Assert.Equal(data, Decode(block, data.Length));
                var theirs = new byte[data.Length];
                Assert.Equal(data.Length, LZ4Codec.Decode(block, theirs));
                Assert.Equal(data, theirs);
                // Only the compressible inputs are certain to start with 0. They must shrink below
                // a quarter of their size.
                if (data[0] == 0)
                    Assert.True(length < data.Length / 4);
            }
            var encoded = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
            var written = LZ4Codec.Encode(data, encoded, LZ4Level.L09_HC);
            Assert.Equal(data, Decode(encoded[..written], data.Length));
        }
    }

    /// <summary>
    /// Each block follows the standard LZ4 layout: a token whose high nibble counts literals and
    /// whose low nibble counts extra match length, then the literals, then a two-byte little-endian
    /// offset.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x10, 0x61, 0x00, 0x00 })]          // zero offset
    [InlineData(new byte[] { 0x10, 0x61, 0x02, 0x00 })]          // offset before the output's start
    [InlineData(new byte[] { 0xF0, 0xFF })]                      // length extension runs past the source
    [InlineData(new byte[] { 0x10, 0x61, 0x01 })]                // truncated offset
    [InlineData(new byte[] { 0x1F, 0x61, 0x01, 0x00, 0xFF, 0xFF, 0x0F })] // match past the destination
    public void MalformedBlocksAreRejected(byte[] block)
    {
        // The 300-byte destination is large enough that only a fault in the block itself can cause
        // the throw.
        var destination = new byte[300];
        Assert.Throws<InvalidDataException>(() => Lz4.Decompress(block, destination));
    }

    [Fact]
    public void TruncatedBlockIsRejectedAndShortDestinationRefused()
    {
        var data = Compressible(2048);
        var block = new byte[Lz4.MaxCompressedOutputSize(data.Length)];
        var length = Lz4.Compress(data, block, 1, null);
        // Cutting off the last 3 bytes leaves the block incomplete.
        Assert.Throws<InvalidDataException>(() => Lz4.Decompress(block.AsSpan(0, length - 3), new byte[2048]));
        // A destination one byte short of the decoded size is refused rather than filled partly.
        Assert.Throws<InvalidDataException>(() => Lz4.Decompress(block.AsSpan(0, length), new byte[2047]));
        // This input would compress to far less than 2048 bytes. The refusal therefore depends on
        // the output buffer's capacity, not on the actual result.
        Assert.Throws<ArgumentException>(() => Lz4.Compress(data, new byte[2048], 1, null));
    }
}
