/*
 * Checks and rewrites entry names so they can be used as host file names, and resolves each name
 * for extraction under a chosen policy. TryResolveExtractionName applies Reject, Sanitize or Skip
 * using the tests and sanitizer below. It then makes the result unique against a caller-owned set
 * of names, adding each accepted name to that set. Colons, reserved device names, trailing spaces
 * or dots and the extra forbidden characters only matter when running on Windows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using StfsSharp.Models;

namespace StfsSharp.Internal;

internal static class EntryNames
{
	private const int MaxHostFileNameLength = 255;

	/// <summary>
	/// A null or empty name, or one containing a slash or backslash, counts as invalid; "." and
	/// ".." pass this check and are rejected only by IsInvalidEntryName.
	/// </summary>
	internal static bool IsStructurallyInvalidEntryName(string name)
	{
		if (string.IsNullOrEmpty(name)) return true;

		if (name is "." or "..") return false;

		foreach (char c in name)
		{
			if (c is '/' or '\\') return true;
		}

		return false;
	}

	internal static bool IsInvalidEntryName(string name)
	{
		if (IsStructurallyInvalidEntryName(name)) return true;

		if (name is "." or "..") return true;

		if (OperatingSystem.IsWindows())
		{
			if (name.Contains(':', StringComparison.Ordinal)) return true;

			// A trailing space or dot makes trimming change the length, so "a. " is invalid.
			if (name.TrimEnd(' ', '.').Length != name.Length) return true;

			if (IsReservedWindowsName(name)) return true;
		}

		return false;
	}

	internal static string SanitizeEntryName(string name)
	{
		char[] chars = name.ToCharArray();

		for (int i = 0; i < chars.Length; ++i)
		{
			if (IsInvalidEntryChar(chars[i])) chars[i] = '_';
		}

		if (OperatingSystem.IsWindows())
		{
			// A reserved name loses its first character, e.g. "CON.txt" becomes "_ON.txt"; the
			// test reads the original name, not the partly replaced chars.
			if (chars.Length > 0 && IsReservedWindowsName(name)) chars[0] = '_';

			// Trailing spaces and dots are overwritten with '_': "save. " becomes "save__", and a
			// name made only of them, such as "...", becomes "___".
			int end = chars.Length;

			while (end > 0 && chars[end - 1] is ' ' or '.') --end;

			bool replaceAll = end == 0 ||
				new string(chars, 0, end) is "." or "..";

			for (int i = (replaceAll ? 0 : end); i < chars.Length; ++i)
			{
				chars[i] = '_';
			}
		}

		return new string(chars);
	}

	internal static bool TryResolveExtractionName(
		string name,
		ExtractNamePolicy policy,
		HashSet<string> usedNames,
		out string? resolvedName,
		out bool renamed)
	{
		ArgumentNullException.ThrowIfNull(usedNames);

		renamed = false;

		switch (policy)
		{
			case ExtractNamePolicy.Sanitize:
				resolvedName = SanitizeEntryName(name);

				// On non-Windows hosts "." and ".." survive sanitizing, so they and an empty name
				// are turned into "_" here.
				if (resolvedName.Length == 0 ||
					resolvedName is "." or "..")
				{
					resolvedName = "_";
				}

				renamed = !string.Equals(
					resolvedName,
					name,
					StringComparison.Ordinal);
				break;

			case ExtractNamePolicy.Skip:
				// Skips any name that is invalid or that sanitizing would change; a skipped name
				// is not added to usedNames.
				if (IsInvalidEntryName(name) ||
					!string.Equals(
						SanitizeEntryName(name),
						name,
						StringComparison.Ordinal))
				{
					resolvedName = name;
					return false;
				}

				resolvedName = name;
				break;

			case ExtractNamePolicy.Reject:
				if (IsInvalidEntryName(name))
				{
					throw new InvalidDataException(
						$"Filename '{name}' contains invalid character(s)."
					);
				}

				resolvedName = name;
				break;

			default:
				throw new ArgumentOutOfRangeException(nameof(policy), policy,
					"Unknown extract name policy.");
		}

		// Every accepted name passes through uniqueness resolution whatever the policy, and a
		// suffix added there also sets renamed.
		string uniqueName = MakeUniqueExtractionName(
			resolvedName,
			usedNames);
		if (!string.Equals(uniqueName, resolvedName, StringComparison.Ordinal))
			renamed = true;

		resolvedName = uniqueName;
		return true;
	}

	private static string MakeUniqueExtractionName(
		string name,
		HashSet<string> usedNames)
	{
		if (usedNames.Add(name)) return name;

		// The extension starts at the last dot only if that dot is neither first nor last:
		// "save.dat" gives "save~1.dat", then "save~2.dat", while ".cfg" and "a." get the tag at
		// the end.
		int extensionIndex = name.LastIndexOf('.');
		bool hasExtension = extensionIndex > 0 &&
			extensionIndex < name.Length - 1;
		string baseName = hasExtension ?
			name[..extensionIndex] :
			name;
		string extension = hasExtension ?
			name[extensionIndex..] :
			string.Empty;

		for (int suffix = 1; ; ++suffix)
		{
			string tag = "~" + suffix.ToString(CultureInfo.InvariantCulture);
			// The base is cut so the candidate fits in 255 chars: with ".dat" and "~1" it keeps at
			// most 249 chars, and never fewer than 1.
			int maxBaseLength = Math.Max(
				1,
				MaxHostFileNameLength - tag.Length - extension.Length);
			string candidate = (baseName.Length > maxBaseLength ?
				baseName[..maxBaseLength] :
				baseName) + tag + extension;

			if (usedNames.Add(candidate)) return candidate;
		}
	}

	internal static bool IsReservedWindowsName(string name)
	{
		if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(name))
		{
			return false;
		}

		int dot = name.IndexOf('.', StringComparison.Ordinal);
		// Takes the part before the first dot and drops trailing spaces, so "con .txt" and
		// "Nul.tar.gz" both count as reserved.
		string baseName = (dot >= 0 ? name[..dot] : name).TrimEnd(' ');
		if (baseName.Length == 0) return false;

		if (baseName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
			baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
			baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
			baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
			baseName.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
			baseName.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (baseName.Length == 4)
		{
			if (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
				baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
			{
				char suffix = baseName[3];

				// Only ASCII digits 1 to 9 qualify, so "COM0" and "LPT10" are not reserved.
				if (suffix is >= '1' and <= '9') return true;
			}
		}

		return false;
	}

	private static bool IsInvalidEntryChar(char c)
	{
		// On Windows, control characters below U+0020 are invalid as well.
		return c is '/' or '\\' ||
			(OperatingSystem.IsWindows() &&
			 (c is ':' or '*' or '?' or '<' or '>' or '|' or '"' ||
			  c < ' '));
	}
}
