/*
 * Runs meta-data queries through the content provider against a real MetaData table and checks
 * which ShortText or IntegerValue values come back. Each test instance recreates the table from
 * MetaData.sql and inserts meta rows for four items: items 1 and 2 under one parent, item 3 under
 * another, and item 4 with none. It also registers the Author and Year keys with a content manager
 * under the provider's name. Queries are built as rows of a table named after the query class with
 * Database.Query and Run, wrapped with Database.Batch and passed to ExecQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Nolics.ORMapper.Base;
using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DBMetaData;
using Xunit;

namespace Backend.Tests
{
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

    public class ContentQueryTests
    {
        /// <summary>
        /// The parent ids end in 11 and 12, so they never equal an item id from Item(1) to Item(4).
        /// </summary>
        private static readonly Guid Parent1 = new Guid("00000000-0000-0000-0000-000000000011");
        private static readonly Guid Parent2 = new Guid("00000000-0000-0000-0000-000000000012");
        private readonly GCMySqlProvider provider = new GCMySqlProvider(Database.Name);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the same freshly
        /// loaded rows.
        /// </summary>
        public ContentQueryTests()
        {
            provider.ExecSchemaChange("DROP TABLE IF EXISTS `MetaData`");
            // The create script is read from the Cms/Engine/Data folder under the test's output
            // directory, so it must be copied there at build time.
            provider.ExecSchemaChange(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Cms", "Engine", "Data", "MetaData.sql")));
            Meta(1, Parent1, "Author", "Ann", null);
            Meta(1, Parent1, "Year", null, 2001);
            Meta(2, Parent1, "Author", "Bob", null);
            Meta(2, Parent1, "Year", null, 2010);
            Meta(3, Parent2, "Author", "O'Brien", null);
            Meta(3, Parent2, "Year", null, 2005);
            // Item 3 also has Bob as Editor, so filters on the Author key must leave this row out.
            Meta(3, Parent2, "Editor", "Bob", null);
            // Item 4 has no parent, so parent conditions skip it, but a sort on Year still
            // includes its 1999.
            Meta(4, null, "Author", "Cid", null);
            Meta(4, null, "Year", null, 1999);
            provider.Fields = new Dictionary<string, Type> { { "ShortText", typeof(string) } };
            ContentManager manager = new ContentManager();
            // The keys are registered under the same name the provider was built with, and they
            // give Author a text type and Year an integer type.
            manager.MetaKeys["Author"] = new MetaInfo(MetaValueTypes.ShortText);
            manager.MetaKeys["Year"] = new MetaInfo(MetaValueTypes.Integer);
            ContentManager.Providers[Database.Name] = manager;
        }

        private static Guid Item(int number)
        {
            // Only numbers 0 to 9 give a 32-digit GUID: Item(3) is "...000000000003", and a
            // two-digit number makes the string too long, so the Guid constructor throws.
            return new Guid("00000000-0000-0000-0000-00000000000" + number);
        }

        private static void Meta(int item, Guid? parent, string key, string text, int? number)
        {
            // The positional values must follow the column order of MetaData.sql; the "app" and
            // the 0 stored here are what the Application and LangID conditions later match.
            Database.Insert("MetaData", "app", Item(item), 0, key, parent, text, null, number, null, null);
        }

        private static string[] Texts(DataSet result)
        {
            // Null texts come out as empty strings, since DBNull.ToString returns "".
            return result.Tables["MetaData"].Rows.Cast<DataRow>().Select(r => r["ShortText"].ToString()).ToArray();
        }

        /// <summary>
        /// A run for the authors Ann or O'Brien of the items after 2000, the latest first.
        /// </summary>
        private static DataTable AuthorsAfter2000()
        {
            // Trace: Author in Ann or O'Brien selects items 1 and 3, whose years 2001 and 2005
            // both pass the Greater 2000 test, and Year DESC puts O'Brien first; the in-list is
            // one string whose second name itself holds an apostrophe.
            return Database.Query("MetaKeyQuery", 4).Run("Year DESC", 0, 0,
                "Equal", false, "Key", "Author",
                "Equal", false, "ShortText", "'Ann','O'Brien'",
                "Equal", false, "Key", "Year",
                "Greater", false, "IntegerValue", 2000);
        }

        [Fact]
        public void FiltersMetaKeysWithInListsAndSortsByAKeysValue()
        {
            Assert.Equal(new[] { "O'Brien", "Ann" }, Texts(provider.ExecQuery(Database.Batch(AuthorsAfter2000()))));
        }

        [Fact]
        public void SortsEachRunOfABatchByItsOwnKey()
        {
            // The second run keeps Ann (2001) and Bob (2010), sorted Bob then Ann, and the
            // unsorted third run gives Ann, Bob. All three runs share one query class, so their
            // rows come back in one table, in run order.
            DataTable query = AuthorsAfter2000().Run("Year DESC", 0, 0,
                "Equal", false, "Key", "Author",
                "Equal", false, "ShortText", "'Ann','Bob'",
                "Equal", false, "LangID", 0,
                "Equal", false, "Application", "app").Run("", 0, 0,
                "Equal", false, "Key", "Author",
                "Equal", false, "ShortText", "'Ann','Bob'",
                "Equal", false, "LangID", 0,
                "Equal", false, "Application", "app");

            Assert.Equal(new[] { "O'Brien", "Ann", "Bob", "Ann", "Ann", "Bob" }, Texts(provider.ExecQuery(Database.Batch(query))));
        }

        [Fact]
        public void ReturnsTheContentOfEachParentInAList()
        {
            // The comma list names both parents, giving items 1, 2 and 3. Their order isn't fixed,
            // so the assertion sorts them.
            DataTable query = Database.Query("ChildContentQuery", 2).Run("", 0, 0,
                "Equal", false, "CntPrntID", Parent1 + "," + Parent2,
                "Equal", false, "Key", "Author");
            Assert.Equal(new[] { "Ann", "Bob", "O'Brien" }, Texts(provider.ExecQuery(Database.Batch(query))).OrderBy(t => t));

            query = Database.Query("ChildContentQuery", 2).Run("", 0, 0,
                "Equal", false, "CntPrntID", Parent2,
                "Equal", false, "Key", "Author");
            Assert.Equal(new[] { "O'Brien" }, Texts(provider.ExecQuery(Database.Batch(query))));
        }

        [Fact]
        public void WritesOneWhereClauseForOrGroupsOrAKeySortAlone()
        {
            foreach (string queryClass in new[] { "MetaKeyQuery", "ChildContentQuery" })
            {
                // With no conditions, the sort on the Year key alone is expected to return only
                // the four Year rows, from 2010 down to item 4's 1999.
                DataTable byYear = Database.Query(queryClass, 0).Run("Year DESC", 0, 0);
                Assert.Equal(new object[] { 2010, 2005, 2001, 1999 }, provider.ExecQuery(Database.Batch(byYear)).Tables["MetaData"].Rows.Cast<DataRow>().Select(r => r["IntegerValue"]));

                // The OR flag on the first condition has nothing before it to join, so this reads
                // as Parent1 and Ann.
                DataTable firstOr = Database.Query(queryClass, 2).Run("", 0, 0,
                    "Equal", true, "CntPrntID", Parent1,
                    "Equal", false, "ShortText", "Ann");
                Assert.Equal(new[] { "Ann" }, Texts(provider.ExecQuery(Database.Batch(firstOr))));

                // Only Ann and Bob are expected, which holds when the two ShortText conditions
                // form one OR group joined to the Parent1 condition with AND.
                DataTable orGroup = Database.Query(queryClass, 3).Run("", 0, 0,
                    "Equal", false, "CntPrntID", Parent1,
                    "Equal", true, "ShortText", "Ann",
                    "Equal", true, "ShortText", "Bob");
                Assert.Equal(new[] { "Ann", "Bob" }, Texts(provider.ExecQuery(Database.Batch(orGroup))).OrderBy(t => t));
            }
        }

        [Fact]
        public void BindsOrTighterThanAnd()
        {
            // With OR binding first, this is Author and (Ann or Bob) and app, giving items 1 and
            // 2. With AND binding first, (Author and Ann) or (Bob and app) would add item 3's
            // Editor row for Bob.
            DataTable query = Database.Query("ReverseMetaQuery", 4).Run("", 0, 0,
                "Equal", false, "Key", "Author",
                "Equal", false, "ShortText", "Ann",
                "Equal", true, "ShortText", "Bob",
                "Equal", false, "Application", "app");

            Assert.Equal(new[] { "Ann", "Bob" }, Texts(provider.ExecQuery(Database.Batch(query))).OrderBy(t => t));
        }
    }
}
