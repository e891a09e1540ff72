using System;

namespace CCISharp;

/// <summary>Reports read progress.</summary>
public readonly record struct CciProgress(long SectorsDone, long TotalSectors, long BytesIn, long BytesOut, int PartIndex = 0)
{
    /// <summary>Gets completion as a value between 0 and 1.</summary>
    public double Fraction => TotalSectors > 0 ? Math.Clamp((double)SectorsDone / TotalSectors, 0, 1) : 1;
}
