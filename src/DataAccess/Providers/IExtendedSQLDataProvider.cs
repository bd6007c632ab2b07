using System.Data;

namespace Telerik.DataAccess.Providers
{
    /// <summary>
    /// A data provider that runs paged query batches and tells the total count of matching rows.
    /// </summary>
    public interface IExtendedSQLDataProvider
    {
        /// <summary>
        /// Runs each row of each query table and returns the rows found; totalCount is the number
        /// of rows that match the conditions, not only those of the requested page.
        /// </summary>
        DataSet ExecQuery(DataSet queries, out int totalCount);
    }
}
