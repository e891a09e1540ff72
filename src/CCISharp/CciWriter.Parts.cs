using System.Buffers.Binary;

namespace CCISharp;

public static partial class CciWriter
{
	/// <summary>
	/// Writes the encoded sectors as CCI parts: a header, the records in sector order, then the
	/// index. With split set, a new part starts whenever the next record would take the current
	/// part's records past SplitBytes. On an error or an exception every part of this run is
	/// deleted.
	/// </summary>
	static CciError WriteParts(
		Stream source,
		long length,
		string complete,
		string baseName,
		bool split,
		CciWriteOptions options)
	{
		var totalSectors = (length + CciFormat.SectorSize - 1) / CciFormat.SectorSize;
		// Reports roughly every 1% of sectors, as extraction does.
		var interval = Math.Max(1, totalSectors / 100);
		var paths = new List<string>();
		var entries = new List<uint>();
		var header = new byte[CciFormat.HeaderSize];
		FileStream? output = null;
		long position = 0;
		long sectors = 0;
		long bytesOut = 0;
		var error = CciError.None;
		try {
			using var pipeline = new CciSectorPipeline(source, options.Level, options.Jobs, options.CancellationToken);
			while (pipeline.TryNext(out var block, out var compressed)) {
				if (output is null || (split && position - CciFormat.HeaderSize + block.Length > options.SplitBytes)) {
					if (output is not null) {
						error = EndPart();
						output.Dispose();
						output = null;
						if (error != CciError.None) {
							break;
						}
					}
					if (paths.Count == 9) {
						error = CciError.TooManyParts;
						break;
					}
					paths.Add(split ? PartPath(baseName, paths.Count + 1) : complete);
					output = new FileStream(paths[^1], FileMode.Create, FileAccess.Write, FileShare.None, options.BufferSize);
					// The header is written again once the part's size and index offset are known.
					output.Write(header);
					position = CciFormat.HeaderSize;
					bytesOut += CciFormat.HeaderSize;
					entries.Clear();
				}
				if (position > CciFormat.MaxRepresentablePosition) {
					error = CciError.InvalidSize;
					break;
				}
				entries.Add((uint)(position >> CciFormat.IndexAlignment) | (compressed ? 0x80000000u : 0u));
				output.Write(block);
				position += block.Length;
				bytesOut += block.Length;
				sectors++;
				if (sectors % interval == 0) {
					options.Progress?.Report(new CciProgress(sectors, totalSectors, pipeline.BytesRead, bytesOut, paths.Count - 1));
				}
			}
			if (error == CciError.None) {
				error = pipeline.Error;
			}
			if (error == CciError.None && output is not null) {
				error = EndPart();
			}
			if (error == CciError.None) {
				options.Progress?.Report(new CciProgress(sectors, totalSectors, pipeline.BytesRead, bytesOut, paths.Count - 1));
			}
		}
		catch {
			output?.Dispose();
			paths.ForEach(TryDelete);
			throw;
		}
		output?.Dispose();
		if (error != CciError.None) {
			paths.ForEach(TryDelete);
		}
		else if (split) {
			// Parts left by an earlier, longer run would otherwise be chained onto this image.
			for (var part = paths.Count + 1; part <= 9; part++) {
				TryDelete(PartPath(baseName, part));
			}
		}
		return error;

		CciError EndPart()
		{
			if (position > CciFormat.MaxRepresentablePosition) {
				return CciError.InvalidSize;
			}
			// The last entry marks where the index starts, which is where the last record ends.
			entries.Add((uint)(position >> CciFormat.IndexAlignment));
			var index = new byte[entries.Count * 4];
			for (var i = 0; i < entries.Count; i++) {
				BinaryPrimitives.WriteUInt32LittleEndian(index.AsSpan(i * 4), entries[i]);
			}
			output!.Write(index);
			bytesOut += index.Length;
			new CciHeader((ulong)(entries.Count - 1) * CciFormat.SectorSize, (ulong)position, CciFormat.SectorSize, CciFormat.Version, CciFormat.IndexAlignment).Write(header);
			output.Position = 0;
			output.Write(header);
			return CciError.None;
		}
	}
}
