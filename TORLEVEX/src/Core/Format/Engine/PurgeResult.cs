namespace TORLEVEX.Core.Format.Engine;

/// <summary>
/// Result of a sample dependency analysis and purge operation.
/// </summary>
public sealed record PurgeResult(
    int TotalMultisamplesBefore,
    int TotalMultisamplesAfter,
    int TotalPrimarySamplesBefore,
    int TotalPrimarySamplesAfter,
    int TotalDrumSamplesBefore,
    int TotalDrumSamplesAfter,
    int TotalZonesBefore,
    int TotalZonesAfter,
    long EstimatedBytesFreed,
    IReadOnlyList<string> PurgedSampleNames
);
