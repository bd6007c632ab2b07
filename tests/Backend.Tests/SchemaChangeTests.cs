/*
 * Checks that the MySQL provider applies schema statements to the test database, including some
 * that MySQL would reject as written, while real errors still surface as MySqlException.
 */
using MySql.Data.MySqlClient;
using Telerik.DataAccess;
using Xunit;

namespace Backend.Tests
{
    public class SchemaChangeTests
    {
        private readonly MySQLProvider provider = new MySQLProvider(Database.Name);

        [Fact]
        public void AppliesChangesAndRetriesTheOnesMySqlRefuses()
        {
            // Dropping the table first lets the test rerun against a database left over from an
            // earlier run.
            provider.ExecSchemaChange("DROP TABLE IF EXISTS `Change`");
            provider.ExecSchemaChange("CREATE TABLE `Change` (`c` VARCHAR(10))");
            Assert.Equal("varchar(10)", Database.ColumnType("Change", "c"));

            // The column type must then read varchar(40), so the statement has to take effect and
            // not merely avoid an error.
            provider.ExecSchemaChange("ALTER TABLE `Change` ALTER COLUMN `c` VARCHAR(40)");
            Assert.Equal("varchar(40)", Database.ColumnType("Change", "c"));

            // The table has no primary key, so the test passes as long as this call returns
            // without throwing.
            provider.ExecSchemaChange("ALTER TABLE `Change` DROP CONSTRAINT `PRIMARY`");

            Assert.Throws<MySqlException>(() => provider.ExecSchemaChange("ALTER TABLE `Change` ALTER COLUMN `missing` VARCHAR(40)"));
            Assert.Throws<MySqlException>(() => provider.ExecSchemaChange("CREATE TABLE `Change` (`c` INT)"));
        }
    }
}
