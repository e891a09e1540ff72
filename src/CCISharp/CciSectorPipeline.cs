/*
 * Reads a source stream in sectors, fills a batch of them, encodes the whole batch, and then hands
 * the encoded sectors back one at a time through TryNext, in the order they were read. Input and
 * output use the same slot layout. Sector i of a batch sits at i * SectorSize in both rented
 * buffers, and its encoded length and compressed flag sit at index i of the two parallel arrays.
 * With one job, encoding runs inline on a single encoder. Otherwise it runs through Parallel.For,
 * with encoders borrowed from a concurrent pool and returned to it. An encoder failure is stored
 * as an error code, which skips the sectors not yet encoded and makes TryNext return false.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace CCISharp;

/// <summary>
/// Compresses CCI sectors in bounded batches while preserving the original source order.
/// Each worker owns its codec instance, so no mutable codec state is shared between threads.
/// </summary>
internal sealed class CciSectorPipeline : IDisposable
{
	private const int SectorSize = CciFormat.SectorSize;

	private readonly Stream _source;
	private readonly int _level;
	private readonly int _jobs;
	private readonly CancellationToken _ct;
	private readonly int _batchSectors;
	private readonly byte[] _input;
	private readonly byte[] _output;
	private readonly int[] _lengths;
	private readonly bool[] _compressed;
	private readonly ConcurrentBag<CciSectorEncoder> _encoderPool = new();
	private CciSectorEncoder? _sequentialEncoder;
	private int _batchCount;
	private int _batchIndex;
	private int _errorCode;
	private bool _endOfInput;
	private bool _disposed;

	public CciSectorPipeline(
		Stream source,
		int level,
		int jobs,
		CancellationToken ct)
	{
		_source = source;
		_level = level;
		_jobs = jobs;
		_ct = ct;
		// Batch size grows with the job count but stays between 64 and 1024 sectors. For example,
		// 2 jobs gives 32, raised to 64; 8 jobs gives 128; and 100 jobs gives 1600, lowered to
		// 1024.
		_batchSectors = Math.Clamp(jobs * 16, 64, 1024);
		_input = ArrayPool<byte>.Shared.Rent(_batchSectors * SectorSize);
		_output = ArrayPool<byte>.Shared.Rent(_batchSectors * SectorSize);
		_lengths = new int[_batchSectors];
		_compressed = new bool[_batchSectors];
	}

	/// <summary>
	/// Read with Volatile so that a code written by a worker thread through Interlocked is seen by
	/// the calling thread.
	/// </summary>
	public CciError Error => (CciError)Volatile.Read(ref _errorCode);

	public long BytesRead
	{
		get; private set;
	}

	/// <summary>
	/// The returned span points into the shared output buffer, so it stays valid only until the
	/// next call refills the batch or the pipeline is disposed.
	/// </summary>
	public bool TryNext(
		out ReadOnlySpan<byte> block,
		out bool compressed)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		block = default;
		compressed = false;
		if (Error != CciError.None) {
			return false;
		}
		if (_batchIndex >= _batchCount) {
			if (_endOfInput) {
				return false;
			}
			FillBatch();
			if (Error != CciError.None || _batchCount == 0) {
				return false;
			}
		}
		var index = _batchIndex++;
		block = _output.AsSpan(index * SectorSize, _lengths[index]);
		compressed = _compressed[index];
		return true;
	}

	private void FillBatch()
	{
		_batchIndex = 0;
		_batchCount = 0;
		var inputLength = 0;
		while (_batchCount < _batchSectors) {
			_ct.ThrowIfCancellationRequested();
			var read = CciWriter.ReadFull(_source, _input, inputLength, SectorSize);
			if (read == 0) {
				_endOfInput = true;
				break;
			}
			if (read < SectorSize) {
				// A short final read is padded with zeros so the encoder always gets a full
				// sector, while BytesRead counts only the bytes actually read.
				Array.Clear(_input, inputLength + read, SectorSize - read);
			}
			inputLength += read;
			BytesRead += read;
			_batchCount++;
		}
		if (_batchCount == 0) {
			return;
		}
		if (_jobs <= 1) {
			_sequentialEncoder ??= new CciSectorEncoder(_level);
			for (var i = 0; i < _batchCount; i++) {
				EncodeOne(_sequentialEncoder, i);
			}
			return;
		}
		Parallel.For(
			0,
			_batchCount,
			new ParallelOptions {
				MaxDegreeOfParallelism = _jobs,
				CancellationToken = _ct
			},
			index => {
				// Each iteration holds its encoder alone and returns it in finally, so no two
				// threads use one encoder at the same time.
				if (!_encoderPool.TryTake(out var encoder)) {
					encoder = new CciSectorEncoder(_level);
				}
				try {
					EncodeOne(encoder, index);
				}
				finally {
					_encoderPool.Add(encoder);
				}
			});
	}

	private void EncodeOne(
		CciSectorEncoder encoder,
		int index)
	{
		if (Error != CciError.None) {
			return;
		}
		var error = encoder.Encode(
			_input.AsSpan(index * SectorSize, SectorSize),
			_output.AsSpan(index * SectorSize, SectorSize),
			out var length,
			out var compressed);
		if (error != CciError.None) {
			// Exchange overwrites any earlier code, so if several sectors fail, the stored error
			// is whichever worker wrote last.
			Interlocked.Exchange(ref _errorCode, (int)error);
			return;
		}
		_lengths[index] = length;
		_compressed[index] = compressed;
	}

	public void Dispose()
	{
		if (_disposed) {
			return;
		}
		_disposed = true;
		ArrayPool<byte>.Shared.Return(_input);
		ArrayPool<byte>.Shared.Return(_output);
		_sequentialEncoder?.Dispose();
		while (_encoderPool.TryTake(out var encoder)) {
			encoder.Dispose();
		}
	}
}
