/*
 * Produces a standard LZ4 block using a hash-chain match finder. Each 4-byte sequence is hashed
 * into a head table, and a chain array links every position back to the previous position with the
 * same hash. Compress walks the input and asks FindBest for the longest earlier match within 65535
 * bytes. If the next position offers a longer match, it defers by one byte; otherwise it writes a
 * token, the literals, the offset and the length extensions, then inserts every position the match
 * covers. Generation stamps mark which head entries belong to the current block, so the tables
 * need no clearing between blocks.
 */
using System.Numerics;

namespace CCISharp;

/// <summary>
/// LZ4 high-compression block encoder.
/// </summary>
internal sealed class Lz4HcEncoder
{
	const int MinMatch = 4;
	/// <summary>
	/// Under the LZ4 block format, a match must start at least 12 bytes before the end, and the
	/// last 5 bytes are always literals.
	/// </summary>
	const int MfLimit = 12;
	const int LastLiterals = 5;
	const int MaxDistance = 65535;
	const int HashBits = 14;
	const int HashSize = 1 << HashBits;
	const uint HashPrime = 2654435761u;

	readonly int[] _head = new int[HashSize];
	/// <summary>
	/// A head entry counts only when its stamp equals the current generation. Anything else is left
	/// over from an earlier block.
	/// </summary>
	readonly int[] _stamp = new int[HashSize];
	/// <summary>
	/// This is indexed by input position, so BeginBlock grows it to at least the block length.
	/// </summary>
	int[] _chain = new int[512];
	int _generation = 1;

	public int Compress(
		ReadOnlySpan<byte> input,
		Span<byte> destination,
		int level)
	{
		if (level is < 10 or > 12) {
			throw new ArgumentOutOfRangeException(nameof(level), level, "LZ4-HC level must be 10..12.");
		}
		var required = Lz4.MaxCompressedOutputSize(input.Length);
		if (destination.Length < required) {
			throw new ArgumentException($"Destination is too small ({destination.Length} bytes); at least {required} required", nameof(destination));
		}
		var output = 0;
		// Inputs of 12 bytes or fewer are too short for any match and are written as one literal
		// run.
		if (input.Length < MfLimit + 1) {
			Lz4.WriteLastLiterals(input, destination, ref output, 0);
			return output;
		}
		BeginBlock(input.Length);
		var attempts = level switch {
			10 => 32,
			11 => 64,
			_ => 128
		};
		var anchor = 0;
		var lastInsertableMatch = input.Length - MfLimit;
		var position = 0;
		while (position <= lastInsertableMatch) {
			var best = FindBest(input, position, attempts, out var bestLength);
			Insert(input, position);
			if (bestLength < MinMatch) {
				position++;
				continue;
			}
			// This is a one-step lazy match. If the next position has a strictly longer match, the
			// current byte stays a literal. Equal lengths keep the current match.
			if (position + 1 <= lastInsertableMatch) {
				FindBest(input, position + 1, attempts, out var nextLength);
				if (nextLength > bestLength) {
					position++;
					continue;
				}
			}
			var literalLength = position - anchor;
			var encodedMatchLength = bestLength - MinMatch;
			var offset = position - best;
			// The high nibble holds the literal length and the low nibble holds the match length
			// minus 4, each capped at 15 with the rest written as extension bytes. For example, 20
			// literals and a 23-byte match give token 0xFF, a literal extension of 5 and a match
			// extension of 4.
			var token = (byte)((Math.Min(literalLength, 15) << 4) | Math.Min(encodedMatchLength, 15));
			destination[output++] = token;
			if (literalLength >= 15) {
				Lz4.WriteInteger(destination, ref output, literalLength - 15);
			}
			input.Slice(anchor, literalLength).CopyTo(destination[output..]);
			output += literalLength;
			// The offset is written as 16 bits, low byte first, which MaxDistance keeps in range.
			destination[output++] = (byte)offset;
			destination[output++] = (byte)(offset >> 8);
			if (encodedMatchLength >= 15) {
				Lz4.WriteInteger(destination, ref output, encodedMatchLength - 15);
			}
			var matchEnd = position + bestLength;
			// The match start was inserted before the search, so only the covered positions after
			// it are added here.
			for (var p = position + 1; p < matchEnd; p++) {
				Insert(input, p);
			}
			position = matchEnd;
			anchor = position;
		}
		Lz4.WriteLastLiterals(input, destination, ref output, anchor);
		return output;
	}

	void BeginBlock(
		int length)
	{
		if (_chain.Length < length) {
			_chain = new int[length];
		}
		_generation++;
		// Resetting to 1 requires clearing the stamps. Otherwise old entries that still carry
		// stamp 1 would look current.
		if (_generation == int.MaxValue) {
			Array.Clear(_stamp);
			_generation = 1;
		}
	}

	void Insert(
		ReadOnlySpan<byte> input,
		int pos)
	{
		if (pos + MinMatch > input.Length) {
			return;
		}
		var hash = Hash(input, pos);
		// A value of -1 ends the chain, so FindBest stops there.
		var previous = _stamp[hash] == _generation ? _head[hash] : -1;
		_chain[pos] = previous;
		_head[hash] = pos;
		_stamp[hash] = _generation;
	}

	int FindBest(
		ReadOnlySpan<byte> input,
		int pos,
		int attempts,
		out int bestLength)
	{
		bestLength = 0;
		var bestPosition = -1;
		var hash = Hash(input, pos);
		if (_stamp[hash] != _generation) {
			return -1;
		}
		var candidate = _head[hash];
		// Matches stop 5 bytes before the end so that the final literals are preserved.
		var maximumMatch = input.Length - LastLiterals - pos;
		// The search ends after 32, 64 or 128 candidates depending on level, at the end of the
		// chain, or once a candidate lies more than 65535 bytes back. Chain entries only get older
		// as the walk goes on.
		while (candidate >= 0 && attempts-- > 0) {
			if (pos - candidate > MaxDistance) {
				break;
			}
			// This is a cheap pre-check. A candidate can only beat the current best if it also
			// matches at index bestLength.
			if (bestLength == 0 || input[candidate + bestLength] == input[pos + bestLength]) {
				var length = CountMatch(input, candidate, pos, maximumMatch);
				// LZ4HC keeps the nearer equal-length candidate. The same ordering is used here.
				if (length > bestLength) {
					bestLength = length;
					bestPosition = candidate;
					if (length == maximumMatch) {
						break;
					}
				}
			}
			candidate = _chain[candidate];
		}
		return bestPosition;
	}

	static int Hash(
		ReadOnlySpan<byte> input,
		int pos)
	{
		var sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(pos, MinMatch));
		// The hash multiplies the 4 bytes by a constant and keeps the top 14 bits, giving an index
		// from 0 to 16383.
		return unchecked((int)(sequence * HashPrime) >>> (32 - HashBits));
	}

	static int CountMatch(
		ReadOnlySpan<byte> input,
		int candidate,
		int pos,
		int maxLength)
	{
		var length = 0;
		const int width = 8;
		while (length + width <= maxLength) {
			var diff = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(input.Slice(candidate + length, width))
				^ System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(input.Slice(pos + length, width));
			if (diff != 0ul) {
				// Because the load is little-endian, the lowest set bit lies in the first
				// differing byte. For example, a trailing zero count of 19 means 2 more bytes
				// match.
				return length + (BitOperations.TrailingZeroCount(diff) / 8);
			}
			length += width;
		}
		if (length + MinMatch <= maxLength) {
			var diff = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(candidate + length, MinMatch))
				^ System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(pos + length, MinMatch));
			if (diff != 0u) {
				return length + (BitOperations.TrailingZeroCount(diff) / 8);
			}
			length += MinMatch;
		}
		while (length < maxLength && input[candidate + length] == input[pos + length]) {
			length++;
		}
		return length;
	}
}

/// <summary>LZ4 high-compression helpers.</summary>
public static class Lz4Hc
{
	/// <summary>
	/// Compresses <paramref name="input"/> into <paramref name="destination"/> as an LZ4 block
	/// and returns the number of bytes written.
	/// </summary>
	public static int Compress(
		ReadOnlySpan<byte> input,
		Span<byte> destination,
		int level = 12)
	{
		// A fresh encoder is created for each call, so no table state carries over between calls.
		return new Lz4HcEncoder().Compress(input, destination, level);
	}
}
