using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// The tests' database (App.config's connection string "Backend") and the query rows they hand in.
    /// </summary>
    internal static class Database
    {
        public const string Name = "Backend";

        public static object Scalar(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[Name].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@v" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        public static string ColumnType(string table, string column)
        {
            return (string)Scalar("SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @v0 AND COLUMN_NAME = @v1", table, column);
        }

        /// <summary>
        /// Inserts a row, its values as parameters.
        /// </summary>
        public static void Insert(string table, params object[] values)
        {
            string[] names = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                names[i] = "@v" + i;
            }
            Scalar("INSERT INTO `" + table + "` VALUES (" + string.Join(", ", names) + ")", values);
        }

        /// <summary>
        /// A query table named after the query class, with the columns of a run with the given number of conditions.
        /// </summary>
        public static DataTable Query(string queryClass, int conditions)
        {
            DataTable table = new DataTable(queryClass);
            for (int n = 1; n <= conditions; n++)
            {
                table.Columns.Add("$cond_type" + n, typeof(string));
                table.Columns.Add("$cond_or" + n, typeof(bool));
                table.Columns.Add("$cond_property" + n, typeof(string));
                table.Columns.Add("p" + n, typeof(object));
            }
            table.Columns.Add("$orderBy", typeof(string));
            table.Columns.Add("$maxElements", typeof(int));
            table.Columns.Add("$fromElement", typeof(int));
            return table;
        }

        /// <summary>
        /// Adds a run: its conditions as (type, or, property, value) in a row, then the order, the end and the start of the page.
        /// </summary>
        public static DataTable Run(this DataTable query, string orderBy, int maxElements, int fromElement, params object[] conditions)
        {
            object[] values = new object[conditions.Length + 3];
            conditions.CopyTo(values, 0);
            values[conditions.Length] = orderBy;
            values[conditions.Length + 1] = maxElements;
            values[conditions.Length + 2] = fromElement;
            query.Rows.Add(values);
            return query;
        }

        public static DataSet Batch(params DataTable[] queries)
        {
            DataSet ds = new DataSet();
            foreach (DataTable query in queries)
            {
                ds.Tables.Add(query);
            }
            return ds;
        }
    }
}
