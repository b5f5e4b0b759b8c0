using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Reflection;

namespace PosAggregator.Data.MsSql
{
    /// <summary>
    /// LINQ to SQL context of the aggregation database.
    /// </summary>
    [global::System.Data.Linq.Mapping.DatabaseAttribute(Name = "pos")]
    public partial class PosDataContext : System.Data.Linq.DataContext
    {
        /// <summary>
        /// Built once from the attributes and shared by every context.
        /// </summary>
        private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

        public PosDataContext(string connection) :
            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Replicates one slave's data source into the aggregation database; returns one row.
        /// </summary>
        [global::System.Data.Linq.Mapping.FunctionAttribute(Name = "dbo.sp_Replicate")]
        public ISingleResult<sp_ReplicateResult> sp_Replicate(
            [global::System.Data.Linq.Mapping.ParameterAttribute(DbType = "NVarChar(255)")] string server,
            [global::System.Data.Linq.Mapping.ParameterAttribute(DbType = "NVarChar(255)")] string datasrc,
            [global::System.Data.Linq.Mapping.ParameterAttribute(DbType = "NVarChar(255)")] string catalog,
            [global::System.Data.Linq.Mapping.ParameterAttribute(DbType = "NVarChar(255)")] string user,
            [global::System.Data.Linq.Mapping.ParameterAttribute(DbType = "NVarChar(255)")] string password)
        {
            // Arguments are matched to the procedure's parameters by this method's parameter names
            // and order, so renaming or reordering them changes the call.
            IExecuteResult result = this.ExecuteMethodCall(this, ((MethodInfo)(MethodInfo.GetCurrentMethod())), server, datasrc, catalog, user, password);
            // An ISingleResult can be enumerated only once.
            return ((ISingleResult<sp_ReplicateResult>)(result.ReturnValue));
        }
    }
}
