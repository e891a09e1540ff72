namespace CCISharp;

/// <summary>
/// Extension helpers for converting code to message.
/// </summary>
public static class CciErrorExtensions
{
	/// <summary>
	/// Converts code to message.
	/// </summary>
	public static string ToMessage(
		this CciError error)
	{
		// The discard arm maps any undefined value, such as an int cast to CciError, to a fixed
		// text instead of throwing.
		return error switch {
			CciError.None => "success",
			CciError.InvalidArgument => "invalid argument",
			CciError.NotFound => "file or part not found",
			CciError.AccessDenied => "access denied",
			CciError.Io => "I/O error",
			CciError.InvalidHeader => "invalid CCI header magic",
			CciError.UnsupportedHeaderSize => "unsupported CCI header size",
			CciError.UnsupportedBlockSize => "unsupported CCI block size",
			CciError.UnsupportedVersion => "unsupported CCI version",
			CciError.UnsupportedIndexAlignment => "unsupported CCI index alignment",
			CciError.InvalidSize => "invalid CCI uncompressed size",
			CciError.InvalidIndex => "invalid CCI index",
			CciError.CorruptSector => "corrupt CCI sector",
			CciError.Truncated => "truncated CCI file",
			CciError.Range => "offset or sector outside the image",
			CciError.Lz4 => "LZ4 compression/decompression failed",
			CciError.AlreadyExists => "output file already exists",
			CciError.TooManyParts => "split would produce more than nine parts",
			CciError.Cancelled => "operation cancelled",
			_ => "unknown CCI error"
		};
	}
}

/// <summary>
/// Represents an exception raised by public <see cref="CciException"/> APIs.
/// Low-level parser/codec members still publish <see cref="CciError"/> return values.
/// </summary>
public sealed class CciException : Exception
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CciException"/> class.
	/// </summary>
	public CciException()
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CciException"/> class.
	/// </summary>
	public CciException(
		string message)
		: base(message)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CciException"/> class.
	/// </summary>
	public CciException(
		string message,
		Exception innerException)
		: base(message, innerException)
	{
	}

	/// <summary>
	/// Build a value with an explicit underlying error.
	/// </summary>
	public CciException(
		CciError error,
		string? message = null)
		: base(message ?? error.ToMessage())
	{
		// Only the two error-taking constructors set Error. The other constructors leave it at the
		// enum's default value.
		Error = error;
	}

	/// <summary>
	/// Build a value with an explicit underlying error.
	/// </summary>
	public CciException(
		CciError error,
		Exception innerException,
		string? message = null)
		: base(message ?? error.ToMessage(), innerException)
	{
		// When no message is given, the base message falls back to the text from ToMessage, just
		// as in the constructor above.
		Error = error;
	}

	/// <summary>
	/// Gets error.
	/// </summary>
	public CciError Error
	{
		get;
	}
}
