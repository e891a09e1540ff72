/*
 * Reads the leading header of an STFS package file and pulls fields from it at fixed offsets.
 * TryReadHeader loads the first MinimumHeaderLength bytes and keeps them only when IsXContent
 * finds one of the three big-endian signatures. The returned buffer spans every offset defined
 * here, so it can be handed to ReadContentType. DecodeTitleName turns the UTF-16BE title bytes
 * into text, and SanitizeTitleName makes that text usable as a file name.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace StfsSharp.Internal;

internal static class XContentHeaderReader
{
	// Fixed STFS header offsets.
	internal const int ContentTypeOffset = 0x344;

	internal const int TitleIdOffset = 0x360;

	internal const int DiscNumberOffset = 0x366;

	internal const int DiscCountOffset = 0x367;

	internal const int TitleNameOffset = 0x411;
	internal const int TitleNameLength = 0x80;
	/// <summary>
	/// 0x411 + 0x80 = 0x491 (1169) bytes, enough to cover the whole title name field.
	/// </summary>
	internal const int MinimumHeaderLength = TitleNameOffset + TitleNameLength;

	// XContent (STFS-format) signatures.
	internal const uint SignatureConsole = 0x434F4E20u; // "CON "
	internal const uint SignatureLive = 0x4C495645u;    // "LIVE"
	internal const uint SignaturePirs = 0x50495253u;    // "PIRS"

	// Known content types.
	internal const uint ContentTypeNxe = 0x4000u;
	internal const uint ContentTypeGod = 0x7000u;
	internal const uint ContentTypeXbla = 0xD0000u;
	internal const uint ContentTypeXblig = 0x2u;
	internal const uint ContentTypeCommunityGame = 0x2000000u;

	internal static bool TryReadHeader(
		string? headerPath,
		out byte[] header)
	{
		return TryReadHeader(
			headerPath,
			FileShare.Read,
			out header);
	}

	internal static bool TryReadHeader(
		string? headerPath,
		FileShare share,
		out byte[] header)
	{
		// header is an empty array on every false return, never null.
		header = Array.Empty<byte>();
		if (string.IsNullOrWhiteSpace(headerPath) || !File.Exists(headerPath))
		{
			return false;
		}

		try
		{
			using var stream = new FileStream(
				headerPath,
				FileMode.Open,
				FileAccess.Read,
				share,
				bufferSize: 4096,
				FileOptions.RandomAccess);

			// Short files are rejected before reading, so ReadExactly is not asked for bytes past
			// the end of the stream.
			if (stream.Length < MinimumHeaderLength) return false;

			var read = new byte[MinimumHeaderLength];
			stream.ReadExactly(read);

			if (!IsXContent(read)) return false;

			header = read;
			return true;
		}
		catch (Exception ex) when (ex is IOException or
			UnauthorizedAccessException or ArgumentException or
			NotSupportedException)
		{
			return false;
		}
	}

	internal static bool IsXContent(ReadOnlySpan<byte> header)
	{
		// Requires enough bytes for the content type field too, although only the first four bytes
		// are compared.
		if (header.Length < ContentTypeOffset + sizeof(uint)) return false;

		uint magic = BinaryPrimitives.ReadUInt32BigEndian(header);
		return magic is SignatureConsole or SignatureLive or SignaturePirs;
	}

	internal static uint ReadContentType(ReadOnlySpan<byte> header)
	{
		// Slice throws ArgumentOutOfRangeException when the span is shorter than 0x348 bytes.
		return BinaryPrimitives.ReadUInt32BigEndian(
			header.Slice(ContentTypeOffset, sizeof(uint)));
	}

	internal static string DecodeTitleName(ReadOnlySpan<byte> bytes)
	{
		// UTF-16BE, null-padded.
		var name = Encoding.BigEndianUnicode.GetString(bytes);
		// Text is cut at the first NUL, so the padding and anything after it are dropped.
		int nullIndex = name.IndexOf('\0');

		if (nullIndex >= 0) name = name[..nullIndex];

		return name.Trim();
	}

	internal static string SanitizeTitleName(string name)
	{
		var sb = new StringBuilder(name.Length);

		foreach (char c in name)
		{
			if (char.IsControl(c)) continue;

			// Unlike SanitizeEntryName, these characters are replaced on every platform, and
			// control characters are removed rather than replaced.
			sb.Append(c is '<' or '>' or ':' or '"' or '/' or '\\' or
				'|' or '?' or '*' ? '_' : c);
		}

		// Example: " Game: 2. " becomes "Game_ 2".
		return sb.ToString().Trim().TrimEnd('.', ' ');
	}
}
