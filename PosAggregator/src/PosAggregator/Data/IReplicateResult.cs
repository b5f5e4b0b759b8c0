/*
 * Read-only outcome of one replication run: the server, source and user, a start time, and a
 * finish time, counts and error code, any of which may be null.
 */
using System;

namespace PosAggregator.Data
{
    public interface IReplicateResult
    {
        string Server { get; }
        string Source { get; }
        string User { get; }
        DateTime StartTime { get; }
        DateTime? FinishTime { get; }
        DateTime? LastTime { get; }
        int? EventCount { get; }
        int? MasterCount { get; }
        int? StatusLogCount { get; }
        int? DetailCount { get; }
        string Message { get; }
        int? Error { get; }
    }
}
