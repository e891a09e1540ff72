using System.Buffers.Binary;

namespace CCISharp;

/// <summary>
/// LZ4 block format: the fast encoder, the decoder and the helpers that the HC encoder shares.
/// </summary>
internal static class Lz4
{
	/// <summary>
	/// The largest block that any input of this length can encode to: incompressible data grows by
	/// one length byte for every 255 literals, plus the token.
	/// </summary>
	public static int MaxCompressedOutputSize(
		int inputLength)
	{
		return inputLength + (inputLength / 255) + 16;
	}

	/// <summary>
	/// Compresses <paramref name="input"/> as one LZ4 block and returns the bytes written. Each
	/// search miss advances by acceleration, growing by one for every 64 misses in a row, so a higher
	/// acceleration finds fewer matches faster.
	/// </summary>
	public static int Compress(
		ReadOnlySpan<byte> input,
		Span<byte> destination,
		int acceleration,
		int[]? hashTable)
	{
		const int MinMatch = 4;
		const int MfLimit = 12;
		const int LastLiterals = 5;
		const int MaxDistance = 65535;
		const int HashBits = 12;
		const int SkipTrigger = 6;
		var required = MaxCompressedOutputSize(input.Length);
		if (destination.Length < required) {
			throw new ArgumentException($"Destination is too small ({destination.Length} bytes); at least {required} required", nameof(destination));
		}
		var output = 0;
		if (input.Length < MfLimit + 1) {
			WriteLastLiterals(input, destination, ref output, 0);
			return output;
		}
		// -1 marks an empty bucket, so no position that an earlier input left behind is matched.
		hashTable ??= new int[1 << HashBits];
		hashTable.AsSpan().Fill(-1);
		acceleration = Math.Max(acceleration, 1);
		var lastMatchStart = input.Length - MfLimit;
		var matchLimit = input.Length - LastLiterals;
		var anchor = 0;
		var position = 0;
		while (true) {
			var searches = acceleration << SkipTrigger;
			int candidate;
			while (true) {
				if (position > lastMatchStart) {
					WriteLastLiterals(input, destination, ref output, anchor);
					return output;
				}
				var hash = Hash(input, position);
				candidate = hashTable[hash];
				hashTable[hash] = position;
				if (candidate >= 0 && position - candidate <= MaxDistance && Read(input, candidate) == Read(input, position)) {
					break;
				}
				position += searches++ >> SkipTrigger;
			}
			// The match is extended backwards over literals that also match.
			while (position > anchor && candidate > 0 && input[position - 1] == input[candidate - 1]) {
				position--;
				candidate--;
			}
			var length = MinMatch;
			while (position + length < matchLimit && input[candidate + length] == input[position + length]) {
				length++;
			}
			var literalLength = position - anchor;
			var encodedMatchLength = length - MinMatch;
			var offset = position - candidate;
			destination[output++] = (byte)((Math.Min(literalLength, 15) << 4) | Math.Min(encodedMatchLength, 15));
			if (literalLength >= 15) {
				WriteInteger(destination, ref output, literalLength - 15);
			}
			input.Slice(anchor, literalLength).CopyTo(destination[output..]);
			output += literalLength;
			destination[output++] = (byte)offset;
			destination[output++] = (byte)(offset >> 8);
			if (encodedMatchLength >= 15) {
				WriteInteger(destination, ref output, encodedMatchLength - 15);
			}
			position += length;
			anchor = position;
		}

		static uint Read(
			ReadOnlySpan<byte> input,
			int pos) => BinaryPrimitives.ReadUInt32LittleEndian(input[pos..]);

		static int Hash(
			ReadOnlySpan<byte> input,
			int pos) => unchecked((int)((Read(input, pos) * 2654435761u) >> (32 - HashBits)));
	}

	/// <summary>
	/// Decodes one LZ4 block into <paramref name="destination"/> and returns the bytes written.
	/// A malformed block throws <see cref="InvalidDataException"/> before anything is written past
	/// the destination.
	/// </summary>
	public static int Decompress(
		ReadOnlySpan<byte> source,
		Span<byte> destination)
	{
		const int MinMatch = 4;
		var input = 0;
		var output = 0;
		while (true) {
			if (input >= source.Length) {
				throw new InvalidDataException("LZ4 block ends before a token.");
			}
			var token = source[input++];
			var literalLength = ReadLength(source, ref input, token >> 4);
			if (literalLength > source.Length - input || literalLength > destination.Length - output) {
				throw new InvalidDataException("LZ4 literal run overruns the block.");
			}
			source.Slice(input, literalLength).CopyTo(destination[output..]);
			input += literalLength;
			output += literalLength;
			// The last sequence holds literals only and ends the block.
			if (input == source.Length) {
				return output;
			}
			if (source.Length - input < 2) {
				throw new InvalidDataException("LZ4 block ends inside a match offset.");
			}
			var offset = source[input] | (source[input + 1] << 8);
			input += 2;
			if (offset == 0 || offset > output) {
				throw new InvalidDataException($"LZ4 match offset {offset} is invalid at output {output}.");
			}
			var matchLength = ReadLength(source, ref input, token & 15) + MinMatch;
			if (matchLength > destination.Length - output) {
				throw new InvalidDataException("LZ4 match overruns the destination.");
			}
			// Byte by byte, since a match may overlap the bytes it is copying.
			for (var i = 0; i < matchLength; i++, output++) {
				destination[output] = destination[output - offset];
			}
		}

		static int ReadLength(
			ReadOnlySpan<byte> source,
			ref int input,
			int nibble)
		{
			var length = nibble;
			if (nibble == 15) {
				byte next;
				do {
					if (input >= source.Length) {
						throw new InvalidDataException("LZ4 block ends inside a length.");
					}
					next = source[input++];
					length += next;
				} while (next == 255 && length < int.MaxValue / 2);
			}
			return length;
		}
	}

	/// <summary>
	/// Writes the closing sequence: a token and the literals from anchor to the end of input.
	/// </summary>
	public static void WriteLastLiterals(
		ReadOnlySpan<byte> input,
		Span<byte> destination,
		ref int output,
		int anchor)
	{
		var literalLength = input.Length - anchor;
		destination[output++] = (byte)(Math.Min(literalLength, 15) << 4);
		if (literalLength >= 15) {
			WriteInteger(destination, ref output, literalLength - 15);
		}
		input[anchor..].CopyTo(destination[output..]);
		output += literalLength;
	}

	/// <summary>
	/// Writes a length's extension bytes: 255 while the value lasts, then the rest. Example: 300
	/// gives 255 then 45.
	/// </summary>
	public static void WriteInteger(
		Span<byte> destination,
		ref int output,
		int value)
	{
		while (value >= 255) {
			destination[output++] = 255;
			value -= 255;
		}
		destination[output++] = (byte)value;
	}
}
