using System;
using System.Collections.Generic;

namespace DortaTor.Models;

/// <summary>
/// The merged servers of one load, with how many entries each source gave.
/// </summary>
public sealed class LiveServerLoadResult
{
    public IReadOnlyList<LiveServer> Servers { get; init; } = Array.Empty<LiveServer>();
    public int W3dServerCount { get; init; }
    public int WolApiServerCount { get; init; }
    public int XwisListingCount { get; init; }
    public int MergedServerCount { get; init; }
    public int W3dOnlyCount { get; init; }
    public int WolOnlyCount { get; init; }
    public int WolListingCount { get; init; }
    public int WolAuthCount { get; init; }
    public int WolAuthAddressCount { get; init; }
}
