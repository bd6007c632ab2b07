/*
 * Checks how a MySQL provider turns query tables into SQL against small Person, Book and Novel
 * tables: paging with a count of all matches, OR-joined condition sets, a fixed condition, limit
 * and order taken from a query attribute, stored procedures, and joins through inheritance and
 * links. The entity classes describe the mapping: a Novel shares its ID with a Book row, and
 * Book.Author holds a Person ID. The query classes name the class each query runs on. Each test
 * gets freshly built tables from the constructor, calls ExecQuery with an out total and reads
 * titles from the result table named Book.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.DataProviders;
using Nolics.ORMapper.Exceptions;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DataAccess;
using Xunit;

namespace Backend.Tests
{
    public class Person
    {
        [FieldValue(Key = true)]
        public int ID { get; set; }

        [FieldValue]
        public string Name { get; set; }
    }

    public class Book
    {
        [FieldValue(Key = true)]
        public int ID { get; set; }

        [FieldValue]
        public string Title { get; set; }

        [FieldValue]
        public int Year { get; set; }

        /// <summary>
        /// The Author column of the Book table stores the linked Person's ID, which conditions such
        /// as "Author.Name" follow.
        /// </summary>
        [LinkTo]
        public Person Author { get; set; }
    }

    /// <summary>
    /// The Novel table holds only ID and Genre; Title and Year come from the Book row with the same
    /// ID.
    /// </summary>
    public class Novel : Book
    {
        [FieldValue]
        public string Genre { get; set; }
    }

    [Query(typeof(Book))]
    public class BookQuery
    {
    }

    [Query(typeof(Novel))]
    public class NovelQuery
    {
    }

    [Query(typeof(Book), IsHistory = true)]
    public class BookHistoryQuery
    {
    }

    /// <summary>
    /// MaxRows and OrderBy apply when a run gives no limit (0) and an empty order, as in
    /// TakesFixedConditionsLimitAndOrderFromTheQuery.
    /// </summary>
    [Query(typeof(Book), MaxRows = 2, OrderBy = "`Year` DESC")]
    public class BooksSinceQuery
    {
        [FieldValue, QueryCondition(QueryCondition.GreaterOrEqual, ConditionField = "Year")]
        public int Since { get; set; }
    }

    /// <summary>
    /// The run's Before value is passed as the procedure's argument; the procedure is created by
    /// the test that uses it.
    /// </summary>
    [Query(typeof(Book), Procedure = "BooksBefore")]
    public class BooksBeforeQuery
    {
        [FieldValue]
        public int Before { get; set; }
    }

    /// <summary>
    /// A provider that keeps the SQL of each command its builder runs.
    /// </summary>
    public class RecordingProvider : MySQLProvider
    {
        /// <summary>
        /// The texts are kept in the order the builder ran the commands, so Commands[0] is the
        /// first statement of a batch.
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        public RecordingProvider() : base(Database.Name)
        {
        }

        public override void OnAfterExecuteCommand(SQLCommandEventArgs args)
        {
            Commands.Add(args.Command.CommandText);
        }
    }

    public class QueryBatchTests
    {
        private readonly RecordingProvider provider = new RecordingProvider();

        /// <summary>
        /// The three tables are dropped in one statement and rebuilt before each test, since xUnit
        /// creates a new instance per test.
        /// </summary>
        public QueryBatchTests()
        {
            provider.ExecSchemaChange("DROP TABLE IF EXISTS `Person`, `Book`, `Novel`");
            provider.ExecSchemaChange("CREATE TABLE `Person` (`ID` INT PRIMARY KEY, `Name` VARCHAR(50))");
            provider.ExecSchemaChange("CREATE TABLE `Book` (`ID` INT PRIMARY KEY, `Title` VARCHAR(50), `Year` INT, `Author` INT)");
            provider.ExecSchemaChange("CREATE TABLE `Novel` (`ID` INT PRIMARY KEY, `Genre` VARCHAR(50))");
            Database.Insert("Person", 1, "Ann");
            Database.Insert("Person", 2, "Bob");
            // Years rise from 1990 to 2015; every title but Epsilon contains an "a"; Ann wrote
            // books 1, 2 and 5 and Bob wrote books 3 and 4.
            Database.Insert("Book", 1, "Alpha", 1990, 1);
            Database.Insert("Book", 2, "Beta", 2000, 1);
            Database.Insert("Book", 3, "Gamma", 2005, 2);
            Database.Insert("Book", 4, "Delta", 2010, 2);
            Database.Insert("Book", 5, "Epsilon", 2015, 1);
            // These Novel rows extend Delta (2010) and Epsilon (2015).
            Database.Insert("Novel", 4, "Crime");
            Database.Insert("Novel", 5, "Drama");
        }

        private static string[] Titles(DataSet result)
        {
            return result.Tables["Book"].Rows.Cast<DataRow>().Select(r => (string)r["Title"]).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReturnsThePageAndTheCountOfAllMatches(bool contentProvider)
        {
            // The same assertions must hold for the content provider and for the plain recording
            // provider.
            MySQLProvider queried = contentProvider ? new GCMySqlProvider(Database.Name) : provider;
            // Trace: Alpha, Beta, Gamma and Delta match, so total is 4. Sorted by Year, the page
            // keeps indexes from 1 up to but not including 3, which gives Beta and Gamma.
            DataTable query = Database.Query("BookQuery", 2).Run("`Year`", 3, 1,
                "GreaterOrEqual", false, "Year", 1990,
                "Like", false, "Title", "%a%");

            int total;
            DataSet result = queried.ExecQuery(Database.Batch(query), out total);

            Assert.Equal(new[] { "Beta", "Gamma" }, Titles(result));
            Assert.Equal(4, total);
        }

        [Fact]
        public void GroupsTheRowsOfABatchOfOneQueryOnly()
        {
            DataTable again = Database.Query("BookQuery", 0).Run("", 0, 0);
            // A DataSet refuses two tables with the same name and namespace, so this second
            // BookQuery table needs its own namespace.
            again.Namespace = "again";

            int total;
            DataSet result = provider.ExecQuery(Database.Batch(Database.Query("BookQuery", 0).Run("", 0, 0), Database.Query("NovelQuery", 0).Run("", 0, 0), again), out total);
            // The batch switches query class, so its rows are expected as one table per run rather
            // than merged into one.
            Assert.Equal(3, result.Tables.Count);
        }

        [Fact]
        public void CountsConditionSetsJoinedWithOr()
        {
            // Trace: set one (Year 1990) gives Alpha. Set two needs Year from 2010 and an "a" in
            // the title, which keeps Delta and drops Epsilon, so total is 2.
            DataTable query = Database.Query("BookQuery", 3).Run("", 0, 0,
                "Equal", false, "Year", 1990,
                "GreaterOrEqual", true, "Year", 2010,
                "Like", false, "Title", "%a%");

            int total;
            DataSet result = provider.ExecQuery(Database.Batch(query), out total);

            Assert.Equal(2, total);
            Assert.Equal(new[] { "Alpha", "Delta" }, Titles(result));
            Assert.Contains("( (`Book`.`Year` = @p1 ) OR ( `Book`.`Year` >= @p2 AND `Book`.`Title` LIKE @p3 ) )", provider.Commands[0]);
        }

        [Fact]
        public void TakesFixedConditionsLimitAndOrderFromTheQuery()
        {
            // This table has no $cond columns; its Since column carries the value of the condition
            // declared on the query class.
            DataTable query = new DataTable("BooksSinceQuery");
            query.Columns.Add("Since", typeof(int));
            query.Columns.Add("$orderBy", typeof(string));
            query.Columns.Add("$maxElements", typeof(int));
            query.Columns.Add("$fromElement", typeof(int));
            // Trace: Year from 2000 matches Beta through Epsilon, so total is 4, and the query's
            // own Year DESC with MaxRows 2 keeps Epsilon and Delta.
            query.Rows.Add(2000, "", 0, 0);

            int total;
            DataSet result = provider.ExecQuery(Database.Batch(query), out total);

            Assert.Equal(4, total);
            Assert.Equal(new[] { "Epsilon", "Delta" }, Titles(result));
        }

        [Fact]
        public void RunsAStoredProcedureWithoutCount()
        {
            provider.ExecSchemaChange("DROP PROCEDURE IF EXISTS `BooksBefore`");
            provider.ExecSchemaChange("CREATE PROCEDURE `BooksBefore`(IN lastYear INT) SELECT `ID`, `Title` FROM `Book` WHERE `Year` < lastYear ORDER BY `Year`");
            DataTable query = new DataTable("BooksBeforeQuery");
            query.Columns.Add("Before", typeof(int));
            query.Columns.Add("$maxElements", typeof(int));
            query.Columns.Add("$fromElement", typeof(int));
            // Books before 2005 are Alpha and Beta, and no count is expected for a procedure, so
            // total stays 0.
            query.Rows.Add(2005, 0, 0);

            int total;
            DataSet result = provider.ExecQuery(Database.Batch(query), out total);

            Assert.Equal(0, total);
            Assert.Equal(new[] { "Alpha", "Beta" }, Titles(result));
        }

        [Fact]
        public void JoinsTheTablesThatConditionsName()
        {
            int total;
            // Year lives in Book, so this needs the Book row behind each Novel; only ID 5 (2015)
            // passes, and its Genre is Drama.
            DataTable novels = Database.Query("NovelQuery", 1).Run("", 0, 0, "GreaterOrEqual", false, "Year", 2015);
            DataSet result = provider.ExecQuery(Database.Batch(novels), out total);
            Assert.Equal(1, total);
            Assert.Equal("Drama", result.Tables["Novel"].Rows[0]["Genre"]);

            // Ann is Person 1, so books 1, 2 and 5 match, in Year order.
            DataTable byAuthor = Database.Query("BookQuery", 1).Run("`Year`", 0, 0, "Equal", false, "Author.Name", "Ann");
            result = provider.ExecQuery(Database.Batch(byAuthor), out total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { "Alpha", "Beta", "Epsilon" }, Titles(result));

            // The same link condition on a history query is expected to fail with a
            // MetadataException.
            DataTable history = Database.Query("BookHistoryQuery", 1).Run("", 0, 0, "Equal", false, "Author.Name", "Ann");
            Assert.Throws<MetadataException>(() => provider.ExecQuery(Database.Batch(history), out total));
        }
    }
}
