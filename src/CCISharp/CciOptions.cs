/*
 * Two immutable option records, one for writing and one for extracting, each carrying progress
 * reporting and a cancellation token; init-only properties are set through object initializers or
 * with-expressions, and unset ones keep the defaults shown.
 */
using System.Runtime.CompilerServices;

namespace CCISharp;

public sealed record CciWriteOptions
{
    public const int MaxJobs = 64;
    public int Level
    {
        get;
        init;
    } = 9;
    public int Jobs
    {
        get;
        init;
    } = 1;
    public long SplitBytes
    {
        get;
        init;
    } = CciFormat.DefaultSplitBytes;
    /// <summary>
    /// 1,048,576 bytes (1 MiB) unless set.
    /// </summary>
    public int BufferSize
    {
        get;
        init;
    } = 1024 * 1024;
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Overwrite
    {
        get;
        init;
    }
    public IProgress<CciProgress>? Progress
    {
        get;
        init;
    }
    public CancellationToken CancellationToken
    {
        get;
        init;
    }
}

public sealed record CciExtractOptions
{
    public bool Overwrite
    {
        get;
        init;
    }
    /// <summary>
    /// Unlike Overwrite, this defaults to true, so callers must opt out explicitly.
    /// </summary>
    public bool Preallocate
    {
        get;
        init;
    } = true;
    public IProgress<CciProgress>? Progress
    {
        get;
        init;
    }
    public CancellationToken CancellationToken
    {
        get;
        init;
    }
}
