/*
 * Runs a small end-to-end session against one MySQL database named "Backend". It creates two
 * providers under that name, builds the MetaData table from a script, reseeds eight meta rows for
 * four content items, registers the Author and Year keys, then runs a schema change and five query
 * batches and prints each result. Every batch is a DataSet built by Batch: one table named after a
 * [Query] class, with one row that holds the conditions in groups of four, then the order, page
 * size and page start. The table must exist before Seed runs, and Seed must run before the
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using MySql.Data.MySqlClient;
using Nolics.ORMapper.Base;
using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DataAccess;
using Telerik.DBMetaData;

namespace Example
{
    [Query(typeof(MetaData))]
    public class MetaDataQuery
    {
    }

    [Query(typeof(MetaData))]
    public class MetaKeyQuery : IDynamicINFields
    {
        public Dictionary<string, Type> Fields { get; set; }
    }

    [Query(typeof(MetaData))]
    public class ChildContentQuery : IDynamicFields
    {
    }

    [Query(typeof(MetaData))]
    public class ReverseMetaQuery : IReverseConditionPriority
    {
    }

    /// <summary>
    /// Does the host's part: creates the providers by name, registers the meta keys and runs each job once.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves as the provider name, the connection-string name in the application configuration
        /// and the ContentManager.Providers key.
        /// </summary>
        private const string Name = "Backend";
        /// <summary>
        /// Item 4 is seeded without a parent, so a parent condition can never match it.
        /// </summary>
        private static readonly Guid Parent1 = new Guid("00000000-0000-0000-0000-0000000000a1");
        private static readonly Guid Parent2 = new Guid("00000000-0000-0000-0000-0000000000a2");

        public static void Main()
        {
            MySQLProvider provider = new MySQLProvider(Name);
            GCMySqlProvider content = new GCMySqlProvider(Name);
            // The script is read from Cms/Engine/Data under the output directory, so it must be
            // copied there with the build.
            content.ExecSchemaChange(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Cms", "Engine", "Data", "MetaData.sql")));
            Seed();
            ContentManager manager = new ContentManager();
            manager.MetaKeys["Author"] = new MetaInfo(MetaValueTypes.ShortText);
            manager.MetaKeys["Year"] = new MetaInfo(MetaValueTypes.Integer);
            // The manager is keyed by the same name that both providers were created with.
            ContentManager.Providers[Name] = manager;
            content.Fields = new Dictionary<string, Type> { { "ShortText", typeof(string) } };

            provider.ExecSchemaChange("ALTER TABLE `MetaData` ALTER COLUMN `LongText` MEDIUMTEXT NULL");
            // This is fixed text; it is not read back from the provider.
            Console.WriteLine("Schema change: ALTER COLUMN applied as MODIFY COLUMN");

            int total;
            // Both conditions match all four seeded Author rows, so the page of at most 3 rows
            // starting at 1 is a subset of them.
            DataSet page = provider.ExecQuery(Batch("MetaDataQuery", "KeyValue", 3, 1, "Equal", false, "Key", "Author", "Equal", false, "Application", "example"), out total);
            Print("Query batch: authors 2 and 3 of " + total, page);
            page = content.ExecQuery(Batch("MetaDataQuery", "KeyValue", 3, 1, "Equal", false, "Key", "Author", "Equal", false, "Application", "example"), out total);
            Print("Query batch on the content provider: authors 2 and 3 of " + total, page);

            // The quoted ShortText list names Ann and O'Brien, and O'Brien keeps an inner quote.
            // Among the seeded items, Ann (2001) and O'Brien (2005) are the named authors with a
            // year above 2000; Bob has 2010 but is not named, and Cid has 1999.
            Print("Meta keys: authors Ann or O'Brien after 2000, by year", content.ExecQuery(Batch("MetaKeyQuery", "Year DESC", 0, 0,
                "Equal", false, "Key", "Author", "Equal", false, "ShortText", "'Ann','O'Brien'",
                "Equal", false, "Key", "Year", "Greater", false, "IntegerValue", 2000, "Equal", false, "Application", "example")));
            // The parents are joined by a comma in Guid "D" format. Items 1 and 2 (Ann, Bob) sit
            // under Parent1 and item 3 (O'Brien) under Parent2.
            Print("By parent: authors of two parents", content.ExecQuery(Batch("ChildContentQuery", "", 0, 0,
                "Equal", false, "CntPrntID", Parent1 + "," + Parent2, "Equal", false, "Key", "Author", "Equal", false, "Application", "example")));
            // Only the third condition has or set to true. Under reverse priority this reads Key =
            // Author AND (ShortText = Ann OR ShortText = Bob) AND Application = example.
            Print("Reverse priority: authors Ann or Bob", content.ExecQuery(Batch("ReverseMetaQuery", "", 0, 0,
                "Equal", false, "Key", "Author", "Equal", false, "ShortText", "Ann",
                "Equal", true, "ShortText", "Bob", "Equal", false, "Application", "example")));
        }

        private static void Seed()
        {
            // ConnectionStrings gives null for a missing "Backend" entry, so reading
            // ConnectionString then throws NullReferenceException.
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[Name].ConnectionString))
            {
                connection.Open();
                // Clearing the example rows first lets reruns start from the same eight rows
                // without duplicate keys.
                MySqlCommand delete = new MySqlCommand("DELETE FROM `MetaData` WHERE `Application` = @app", connection);
                delete.Parameters.AddWithValue("@app", "example");
                delete.ExecuteNonQuery();
                // Each row is item number, parent, key, text and number. Author rows carry text
                // and Year rows carry a number; the other field is null.
                object[][] rows =
                {
                    new object[] { 1, Parent1, "Author", "Ann", null }, new object[] { 1, Parent1, "Year", null, 2001 },
                    new object[] { 2, Parent1, "Author", "Bob", null }, new object[] { 2, Parent1, "Year", null, 2010 },
                    new object[] { 3, Parent2, "Author", "O'Brien", null }, new object[] { 3, Parent2, "Year", null, 2005 },
                    new object[] { 4, null, "Author", "Cid", null }, new object[] { 4, null, "Year", null, 1999 }
                };
                foreach (object[] row in rows)
                {
                    MySqlCommand insert = new MySqlCommand("INSERT INTO `MetaData` (`Application`, `ContentID`, `LangID`, `KeyValue`, `CntPrntID`, `ShortText`, `IntegerValue`) VALUES (@app, @item, 0, @key, @parent, @text, @number)", connection);
                    insert.Parameters.AddWithValue("@app", "example");
                    // This only works for single-digit items, which complete the 12-digit last
                    // group (1 gives ...000000000001). A number of 10 or more makes 13 digits, and
                    // the Guid constructor throws FormatException.
                    insert.Parameters.AddWithValue("@item", new Guid("00000000-0000-0000-0000-00000000000" + row[0]));
                    insert.Parameters.AddWithValue("@parent", row[1]);
                    insert.Parameters.AddWithValue("@key", row[2]);
                    insert.Parameters.AddWithValue("@text", row[3]);
                    insert.Parameters.AddWithValue("@number", row[4]);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A batch of one run of a query: its conditions as (type, or, property, value), then the order and the page.
        /// </summary>
        private static DataSet Batch(string queryClass, string orderBy, int maxElements, int fromElement, params object[] conditions)
        {
            DataTable query = new DataTable(queryClass);
            // Conditions must come in fours. Leftover elements get no columns, and Rows.Add then
            // throws because it is given more values than there are columns.
            for (int n = 1; n <= conditions.Length / 4; n++)
            {
                query.Columns.Add("$cond_type" + n, typeof(string));
                query.Columns.Add("$cond_or" + n, typeof(bool));
                query.Columns.Add("$cond_property" + n, typeof(string));
                // The value column is typed object, so strings, numbers and lists fit alike.
                query.Columns.Add("p" + n, typeof(object));
            }
            query.Columns.Add("$orderBy", typeof(string));
            query.Columns.Add("$maxElements", typeof(int));
            query.Columns.Add("$fromElement", typeof(int));
            // Values follow the column order, with every condition group before the three paging
            // entries. Two conditions give 8 + 3 = 11 values.
            object[] values = new object[conditions.Length + 3];
            conditions.CopyTo(values, 0);
            values[conditions.Length] = orderBy;
            values[conditions.Length + 1] = maxElements;
            values[conditions.Length + 2] = fromElement;
            // The single row is one run of the query.
            query.Rows.Add(values);
            DataSet batch = new DataSet();
            batch.Tables.Add(query);
            return batch;
        }

        private static void Print(string title, DataSet result)
        {
            Console.WriteLine(title);
            // Only the first result table is read. It must have the ContentID, KeyValue and
            // ShortText columns, or the indexer throws ArgumentException; a DBNull ShortText
            // prints as blank.
            foreach (DataRow row in result.Tables[0].Rows)
            {
                Console.WriteLine("    {0} {1} {2}", row["ContentID"], row["KeyValue"], row["ShortText"]);
            }
        }
    }
}
