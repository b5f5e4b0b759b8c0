/*
 * Runs work for one slave over a connection string and returns the replication result.
 */
using PosAggregator.Data;

namespace PosAggregator.BL
{
    public interface IStoredProcRunner
    {
        IReplicateResult Run(string slave, string connectionString);
    }
}
