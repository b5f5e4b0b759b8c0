using System.Data.Common;
using PosAggregator.Data;
using PosAggregator.Properties;

namespace PosAggregator.BL
{
    /// <summary>
    /// Replicates a slave through sp_Replicate on the aggregation database (posConnectionString).
    /// </summary>
    public class ReplicationRunner : IStoredProcRunner
    {
        /// <param name="connectionString">The slave's connection string in OLE DB form, as the core sends it.</param>
        public IReplicateResult Run(string slave, string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return new PosStorage(Settings.Default.posConnectionString)
                .Replicate(slave, get(builder, "Data Source"), get(builder, "Initial Catalog"), get(builder, "User ID"), get(builder, "Password"));
        }

        private static string get(DbConnectionStringBuilder builder, string key)
        {
            object value;
            return builder.TryGetValue(key, out value) ? (string)value : null;
        }
    }
}
