/*
 * Runs the sp_Replicate stored procedure through a LINQ to SQL data context and returns its first
 * result row as IReplicateResult. The constructor turns an OLE DB style connection string into a
 * SqlClient one. Each Replicate call opens a fresh context with object tracking off and the
 * command timeout from settings, and disposes it when done.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using PosAggregator.Data.MsSql;
using PosAggregator.Properties;

namespace PosAggregator.Data
{
    class PosStorage
    {
        private readonly string _connectionString;

        public PosStorage(string connectionString)
        {
            // The source string is in OLE DB form; removing Provider lets
            // SqlConnectionStringBuilder accept it, since SqlClient rejects the Provider keyword.
            var oleDbConnectionStringBuilder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            oleDbConnectionStringBuilder.Remove("Provider");
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(oleDbConnectionStringBuilder.ConnectionString);
            _connectionString = sqlConnectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Read once, when the class is first used; later changes to the setting are not picked up.
        /// </summary>
        private static readonly int _defaultCommandTimeoutValue = Settings.Default.DefaultCommandTimeoutValue;
        
        private PosDataContext createContext()
        {
            return new PosDataContext(_connectionString)
                       {
                           ObjectTrackingEnabled = _defaultObjectTrackingEnabledValue,
                           CommandTimeout = _defaultCommandTimeoutValue
                       };
        }

        private static readonly bool _defaultObjectTrackingEnabledValue = false;

        public IReplicateResult Replicate(string server, string datasrc, string catalog, string user, string password)
        {
            using (var context = createContext())
            {
                // ToList runs the procedure and reads all rows before the context is disposed;
                // First throws InvalidOperationException when no row comes back.
                return context.sp_Replicate(server, datasrc, catalog, user, password).ToList().Cast<IReplicateResult>().First();
            }
        }

       
    }

    
}
