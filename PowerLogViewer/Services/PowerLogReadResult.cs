/*
 * Carries one event-log read outcome: the records, an optional warning, a scanned count, and the
 * time the read took.
 */
using System.Diagnostics.Eventing.Reader;
using PowerLogViewer.Models;

namespace PowerLogViewer.Services;

public sealed class PowerLogReadResult
{
    public IReadOnlyList<PowerEventRecord> Records { get; init; } = Array.Empty<PowerEventRecord>();
    public string Warning { get; init; }
    public int Scanned { get; init; }
    public TimeSpan Elapsed { get; init; }
}
