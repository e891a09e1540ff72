/*
 * Compress checks the paths, options, source size and any existing output names, then opens the
 * source and passes it to WriteParts, which writes either one complete file or numbered parts.
 * Errors come back as CciError values: file-system exceptions map to NotFound, AccessDenied,
 * InvalidArgument or Io, and cancellation inside the write maps to Cancelled. The remaining
 * helpers build part names, turn a level into an acceleration value, read a stream until a count
 * is met, and delete a file while ignoring I/O and access errors.
 */
using System.Globalization;

namespace CCISharp;

/// <summary>
/// Writes CCI images.
/// </summary>
public static partial class CciWriter
{
	/// <summary>
	/// Compresses a 2048-byte cooked data image to CCI. Output paths without
	/// a <c>.cci</c> extension receive it.
	/// </summary>
	public static CciError Compress(
		string sourcePath,
		string outputPath,
		CciWriteOptions? options = null)
	{
		if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(outputPath)) {
			return CciError.InvalidArgument;
		}
		options ??= new CciWriteOptions();
		var optionsError = ValidateOptions(options);
		if (optionsError != CciError.None) {
			return optionsError;
		}
		long length;
		try {
			var info = new FileInfo(sourcePath);
			if (!info.Exists) {
				return CciError.NotFound;
			}
			length = info.Length;
		}
		catch (UnauthorizedAccessException) {
			return CciError.AccessDenied;
		}
		catch (ArgumentException) {
			return CciError.InvalidArgument;
		}
		catch (IOException) {
			return CciError.Io;
		}
		// An empty source is rejected, so the code below never handles a zero-length image.
		if (length <= 0) {
			return CciError.InvalidSize;
		}
		// This check sits outside the try block below, so a cancellation seen here escapes as
		// OperationCanceledException instead of being returned as Cancelled.
		options.CancellationToken.ThrowIfCancellationRequested();
		var split = options.SplitBytes > 0;
		string complete;
		string baseName;
		// For example, "out.cci" keeps its name and gives the base "out", while "out" gives the
		// complete name "out.cci" and the same base "out".
		if (outputPath.EndsWith(CciFormat.Extension, StringComparison.OrdinalIgnoreCase)) {
			complete = outputPath;
			baseName = outputPath[..^CciFormat.Extension.Length];
		}
		else {
			complete = outputPath + CciFormat.Extension;
			baseName = outputPath;
		}
		if (!options.Overwrite) {
			if (split) {
				// Only parts 1 to 9 are checked, which matches the nine-part limit stated by the
				// TooManyParts message.
				for (var part = 1; part <= 9; part++) {
					if (File.Exists(PartPath(baseName, part))) {
						return CciError.AlreadyExists;
					}
				}
			}
			else if (File.Exists(complete)) {
				return CciError.AlreadyExists;
			}
		}
		try {
			using var source = new FileStream(
				sourcePath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read,
				options.BufferSize,
				FileOptions.SequentialScan);
			return WriteParts(source, length, complete, baseName, split, options);
		}
		catch (OperationCanceledException) {
			return CciError.Cancelled;
		}
		catch (UnauthorizedAccessException) {
			return CciError.AccessDenied;
		}
		catch (ArgumentException) {
			return CciError.InvalidArgument;
		}
		catch (IOException) {
			return CciError.Io;
		}
	}

	/// <summary>
	/// Starts a background compression task. Progress is reported on unspecified
	/// threads when <see cref="CciWriteOptions.Progress"/> is set.
	/// </summary>
	public static Task<CciError> CompressAsync(
		string sourcePath,
		string outputPath,
		CciWriteOptions? options = null)
	{
		options ??= new CciWriteOptions();
		// The token given to Task.Run only stops the task from starting. Once the task is running,
		// Compress sees cancellation through the options.
		return Task.Run(() => Compress(sourcePath, outputPath, options), options.CancellationToken);
	}

	static string PartPath(
		string basePath,
		int partNumber)
	{
		// For base "out" and part 2, this gives "out.2" followed by the extension. Invariant
		// culture keeps the number in plain ASCII digits.
		return basePath + "." + partNumber.ToString(CultureInfo.InvariantCulture) + CciFormat.Extension;
	}

	internal static int Acceleration(
		int level)
	{
		// Level 0 maps to 0, levels 1 to 9 map to 9 down to 1, and levels 10 and above clamp to 1.
		// For example, level 3 gives 7.
		return level == 0 ? 0 : Math.Clamp(10 - level, 1, 10);
	}

	static CciError ValidateOptions(
		CciWriteOptions options)
	{
		if (options.Level is < 0 or > 12) {
			return CciError.InvalidArgument;
		}
		if (options.Jobs is < 1 or > CciWriteOptions.MaxJobs) {
			return CciError.InvalidArgument;
		}
		// When splitting is enabled, each part must hold at least one sector.
		if (options.SplitBytes > 0 && options.SplitBytes < CciFormat.SectorSize) {
			return CciError.InvalidArgument;
		}
		if (options.BufferSize < 4096) {
			return CciError.InvalidArgument;
		}
		return CciError.None;
	}

	internal static int ReadFull(
		Stream stream,
		byte[] buffer,
		int offset,
		int count)
	{
		var total = 0;
		while (total < count) {
			// Stream.Read may return fewer bytes than requested, so this loops. A return of 0
			// means end of stream, and in that case the total can be less than count.
			var read = stream.Read(buffer, offset + total, count - total);
			if (read == 0) {
				break;
			}
			total += read;
		}
		return total;
	}

	static void TryDelete(
		string path)
	{
		try {
			if (File.Exists(path)) {
				File.Delete(path);
			}
		}
		catch (IOException) {
		}
		catch (UnauthorizedAccessException) {
		}
	}
}
