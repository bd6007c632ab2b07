// A small stand-in for the object-relational mapper, written from this project's calls.
using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using Nolics.ORMapper.Base;

namespace Nolics.ORMapper.DataProviders
{
    /// <summary>
    /// The kinds of commands that a builder runs.
    /// </summary>
    public enum SQLCommandTypes
    {
        ExecuteQuery,
        Command
    }

    /// <summary>
    /// Tells a provider of a command that its builder ran.
    /// </summary>
    public class SQLCommandEventArgs : EventArgs
    {
        public SQLCommandEventArgs(SQLCommandTypes commandType, MySqlCommand command, OdbClassManager.OdbQueryInfo queryInfo)
        {
            CommandType = commandType;
            Command = command;
            QueryInfo = queryInfo;
        }

        public SQLCommandTypes CommandType { get; private set; }

        public MySqlCommand Command { get; private set; }

        public OdbClassManager.OdbQueryInfo QueryInfo { get; private set; }
    }

    /// <summary>
    /// The open database connection of one builder.
    /// </summary>
    public class Connection
    {
        public Connection(MySqlConnection dbConnection)
        {
            DbConnection = dbConnection;
        }

        public MySqlConnection DbConnection { get; private set; }
    }

    /// <summary>
    /// A data provider: runs the mapper's queries and schema changes on the database of the
    /// connection string that has the provider's name.
    /// </summary>
    public abstract class SQLDataProvider
    {
        protected SQLDataProvider(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Called by a builder after each command it runs.</summary>
        public virtual void OnAfterExecuteCommand(SQLCommandEventArgs args)
        {
        }

        /// <summary>Runs a schema change; a refused change throws a <see cref="MySqlException"/>.</summary>
        public virtual void ExecSchemaChange(string change)
        {
            using (MySqlConnection connection = GetConnection().DbConnection)
            using (MySqlCommand command = new MySqlCommand(change, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public abstract SQLBlockBuilder GetSQLBuilder();

        /// <summary>Opens a connection to the provider's database.</summary>
        public Connection GetConnection()
        {
            MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[Name].ConnectionString);
            connection.Open();
            return new Connection(connection);
        }

        /// <summary>
        /// Runs each row of each query table (named after its query class) and returns the rows
        /// found, one table per run, or one table for all runs of a single query.
        /// </summary>
        public virtual DataSet ExecQuery(DataSet queries)
        {
            using (SQLBlockBuilder builder = GetSQLBuilder())
            {
                DataSet ds = new DataSet();
                OdbClassManager.OdbQueryInfo firstInfo = null;
                string group = null;
                foreach (DataTable queriesTable in queries.Tables)
                {
                    OdbClassManager.OdbQueryInfo queryInfo = OdbClassManager.GetQueryInfo(queriesTable.TableName, true);
                    firstInfo = queriesTable == queries.Tables[0] || firstInfo == queryInfo ? queryInfo : null;
                    foreach (DataRow queryRow in queriesTable.Rows)
                    {
                        int maxElements = (int)queryRow["$maxElements"];
                        if (queriesTable.Columns.Contains("$group"))
                        {
                            group = (string)queryRow["$group"];
                        }
                        try
                        {
                            ParseResult((int)queryRow["$fromElement"], maxElements, ds, builder.ExecuteQuery(new SQLBlockBuilder.StmtContext(queryInfo), queryRow, maxElements, group));
                        }
                        finally
                        {
                            builder.RelaseCommand();
                        }
                    }
                }
                return firstInfo == null ? ds : ProcessGroupQuery(ds, firstInfo, group);
            }
        }

        /// <summary>
        /// Adds a table with the reader's rows from index <paramref name="from"/> up to
        /// <paramref name="max"/> (all when it is 0), and closes the reader.
        /// </summary>
        protected void ParseResult(int from, int max, DataSet ds, IDataReader reader)
        {
            DataTable table = ds.Tables.Add();
            table.Load(reader);
            reader.Close();
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                if (i < from || (max > 0 && i >= max))
                {
                    table.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Joins the rows of all runs of one query in a table named after its persistent class.
        /// </summary>
        protected DataSet ProcessGroupQuery(DataSet ds, OdbClassManager.OdbQueryInfo queryInfo, string group)
        {
            DataSet result = new DataSet();
            DataTable table = result.Tables.Add(queryInfo.ClassInfo.ActualClass.Name);
            foreach (DataTable part in ds.Tables)
            {
                table.Merge(part, false, MissingSchemaAction.Add);
            }
            return result;
        }
    }
}
