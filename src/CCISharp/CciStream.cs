/*
 * Exposes a CCI file as a read-only, seekable stream of its uncompressed bytes. A read maps the
 * position to a sector index and an offset, decodes that sector through the file into one
 * sector-sized buffer, and copies from it. Consecutive reads within the same sector therefore
 * decode it only once. Seeking just moves the position, and the next read does the decoding.
 */
namespace CCISharp;

/// <summary>
/// A random-access read-only stream over a validated CCI image. Sector data is
/// decompressed on demand, with a small one-sector cache for sequential reads.
/// </summary>
public sealed class CciStream : Stream
{
	private const int CacheBytes = CciFormat.SectorSize;
	private readonly CciFile _file;
	private readonly byte[] _sector = new byte[CacheBytes];
	private long _position;
	/// <summary>
	/// -1 means no sector is cached yet, since real sector indices start at 0.
	/// </summary>
	private long _cachedSector = -1;
	private bool _disposed;

	internal CciStream(
		CciFile file)
	{
		_file = file;
	}

	/// <inheritdoc/>
	public override bool CanRead => !_disposed;

	/// <inheritdoc/>
	public override bool CanSeek => !_disposed;

	/// <inheritdoc/>
	public override bool CanWrite => false;

	/// <inheritdoc/>
	public override long Length
	{
		get {
			ThrowIfDisposed();
			return _file.Length;
		}
	}

	/// <inheritdoc/>
	public override long Position
	{
		get => _position;
		set => Seek(value, SeekOrigin.Begin);
	}

	/// <inheritdoc/>
	public override int Read(
		Span<byte> buffer)
	{
		ThrowIfDisposed();
		// A position at or past the end returns 0. This can happen because Seek allows moving
		// beyond Length.
		if (buffer.Length == 0 || _position >= _file.Length) {
			return 0;
		}
		var copied = 0;
		while (copied < buffer.Length && _position < _file.Length) {
			// If the sector size is 2048, position 5000 falls in sector 2 at offset 904.
			var sector = _position / CacheBytes;
			var offset = (int)(_position % CacheBytes);
			if (_cachedSector != sector) {
				// A failed decode leaves the old cache tag in place and is raised as IOException,
				// instead of being returned as a short count.
				var error = _file.ReadSector((ulong)sector, _sector);
				if (error != CciError.None) {
					throw new IOException($"CCI read failed at sector {sector}: {error.ToMessage()}");
				}
				_cachedSector = sector;
			}
			var uncompressedRemaining = _file.Length - _position;
			// Each copy is limited by the smallest of three things: what is left in the cached
			// sector, the space left in the caller's buffer, and the bytes left in the file. This
			// keeps the last sector from copying past Length, even though the cache holds a whole
			// sector.
			var count = (int)Math.Min(
				CacheBytes - offset,
				Math.Min(buffer.Length - copied, uncompressedRemaining));
			_sector.AsSpan(offset, count).CopyTo(buffer[copied..]);
			_position += count;
			copied += count;
		}
		return copied;
	}

	/// <inheritdoc/>
	public override int Read(
		byte[] buffer,
		int offset,
		int count)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		if (offset < 0 || count < 0 || offset > buffer.Length - count) {
			throw new ArgumentOutOfRangeException(nameof(offset));
		}
		return Read(buffer.AsSpan(offset, count));
	}

	/// <inheritdoc/>
	public override long Seek(
		long offset,
		SeekOrigin origin)
	{
		ThrowIfDisposed();
		var target = origin switch {
			SeekOrigin.Begin => offset,
			SeekOrigin.Current => _position + offset,
			SeekOrigin.End => _file.Length + offset,
			_ => throw new ArgumentOutOfRangeException(nameof(origin))
		};
		// Only negative targets are rejected. A target past the end is accepted and simply makes
		// later reads return 0.
		if (target < 0) {
			throw new IOException("Cannot seek before the beginning of the stream.");
		}
		_position = target;
		return _position;
	}

	/// <inheritdoc/>
	public override void Flush()
	{
	}

	/// <inheritdoc/>
	public override void SetLength(
		long value)
	{
		throw new NotSupportedException("CCI streams are read-only.");
	}

	/// <inheritdoc/>
	public override void Write(
		byte[] buffer,
		int offset,
		int count)
	{
		throw new NotSupportedException("CCI streams are read-only.");
	}

	/// <inheritdoc/>
	public override void Write(
		ReadOnlySpan<byte> buffer)
	{
		throw new NotSupportedException("CCI streams are read-only.");
	}

	/// <inheritdoc/>
	protected override void Dispose(
		bool disposing)
	{
		_disposed = true;
		base.Dispose(disposing);
	}

	private void ThrowIfDisposed()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
	}
}
