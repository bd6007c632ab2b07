using System;
using System.Data;
using System.Data.Common;

using Telerik;
using Telerik.DBMetaData;
using Telerik.DataAccess;
using Telerik.DataAccess.Providers;
using Telerik.Cms.Engine.Data;

using Nolics;
using Nolics.ORMapper;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.DataProviders;

using MySql.Data.MySqlClient;

namespace Telerik.DataAccess
{
	/// <summary>
    /// Provider for the MySQL database
	/// </summary>
    public class MySQLProvider : NNMySQLProvider.MySQLProvider, IExtendedSQLDataProvider
    {
        /// <summary>
        /// Creates an new instancce of the <seealso cref="MySQLProvider"/> class.
        /// </summary>
        /// <param name="name">The name of the provider</param>
        public MySQLProvider(string name) : base(name) 
        {
            //
            //Do nothing
            //
        }
        
        /// <seealso cref="SQLDataProvider" />
        public override void OnAfterExecuteCommand(SQLCommandEventArgs args)
        {
            // Adds nothing to the base behaviour.
            base.OnAfterExecuteCommand(args);
            
            //
            //Do nothing
            //
        }

        /// <seealso cref="SQLDataProvider" />
        public override void ExecSchemaChange(string change)
        {
            // ALTER TABLE statements that MySQL rejects are retried once in MySQL syntax. DROP
            // CONSTRAINT `PRIMARY` becomes DROP PRIMARY KEY, and otherwise ALTER COLUMN becomes
            // MODIFY COLUMN. Any other failure rethrows the original exception.
            try
            {
                base.ExecSchemaChange(change);
            }
            catch(MySqlException)
            {
               string newChange = string.Empty;
               
               //
               // Some MySql versions will throe exceptions like "Can't DROP '' Check that column/key exists". 
               // Try to execute drop the pk key or to alter the column in a different way.
               //
               
               if(change.StartsWith("ALTER TABLE", StringComparison.OrdinalIgnoreCase))
               {
                   if(change.Contains("DROP CONSTRAINT `PRIMARY`"))
                   {
                       newChange = change.Replace("DROP CONSTRAINT `PRIMARY`", "DROP PRIMARY KEY");
                   }
                   else if(change.Contains("ALTER COLUMN"))
                   {
                       newChange = change.Replace("ALTER COLUMN", "MODIFY COLUMN");
                   }
                   
                   
                   if(!string.IsNullOrEmpty(newChange) )
                   {
                        try
                        {
                            base.ExecSchemaChange(newChange);
                        }
                        catch(MySqlException)
                        {
                            //
                            // If no PK where found, we should go on; a column that can't be modified is an error.
                            //
                            if(!change.Contains("DROP CONSTRAINT `PRIMARY`"))
                                throw;
                         }      
                   }
               }  

               // No rewrite applied, so the original exception is rethrown with its stack intact.
               if(string.IsNullOrEmpty(newChange))
                   throw;
            }
        }
        
        /// <seealso cref="SQLDataProvider" />
        public override Nolics.ORMapper.DataProviders.SQLBlockBuilder GetSQLBuilder()
        {
            return new ExtendedMySQLBuilder(this, GetConnection());
        }        
        
        /// <seealso cref="IExtendedSQLDataProvider" />
        public virtual System.Data.DataSet ExecQuery(System.Data.DataSet queries, out int totalCount)
        {
            // One builder runs every query row. Its command is released in finally so the next row
            // can reuse it even after a failure.
            using(Nolics.ORMapper.DataProviders.SQLBlockBuilder builder = GetSQLBuilder())
            {
                totalCount = 0;
                
                System.Data.DataSet ds = new System.Data.DataSet();
                OdbClassManager.OdbQueryInfo firstInfo = null;
                string group = null;

                foreach (System.Data.DataTable queriesTable in queries.Tables)
                {
                    OdbClassManager.OdbQueryInfo queryInfo = OdbClassManager.GetQueryInfo(queriesTable.TableName, true);

                    // firstInfo stays non-null only when every table uses the same query info.
                    // Only then are the results processed as a group query.
                    if (queriesTable == queries.Tables[0])
                        firstInfo = queryInfo;
                    else if (firstInfo != queryInfo)
                        firstInfo = null;

                    foreach (System.Data.DataRow queryRow in queriesTable.Rows)
                    {
                        // Calculate the maximum elements based on what is returned in the query
                        int maxElements = (int)queryRow["$maxElements"];
                        int fromElement = (int)queryRow["$fromElement"];

                        // $group is kept from earlier rows when a later table has no such column,
                        // and the last value seen is passed to ProcessGroupQuery.
                        if(queriesTable.Columns.Contains("$group"))
                            group = (string)queryRow["$group"];

                        try
                        {
                            // totalCount is overwritten by each query, so the count of the last
                            // query is returned.
                            ParseResult(fromElement, maxElements, ds, ((ExtendedMySQLBuilder)builder).ExecuteQuery(new Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext(queryInfo), queryRow, maxElements, group, out totalCount));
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
    }
}
