// A small stand-in for the object-relational mapper, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Data;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.DataProviders;

namespace NNMySQLProvider
{
    /// <summary>
    /// The mapper's provider for MySQL.
    /// </summary>
    public class MySQLProvider : SQLDataProvider
    {
        public MySQLProvider(string name)
            : base(name)
        {
        }

        public override SQLBlockBuilder GetSQLBuilder()
        {
            return new MySQLStmtBuilder(this, GetConnection());
        }
    }

    /// <summary>
    /// The mapper's statement builder for MySQL.
    /// </summary>
    public class MySQLStmtBuilder : SQLBlockBuilder
    {
        public MySQLStmtBuilder(MySQLProvider provider, Connection connection)
            : base(provider, connection)
        {
        }

        /// <summary>
        /// The standard query: conditions of one set joined with AND, the sets with OR, then the
        /// ordering and the row limit.
        /// </summary>
        protected override IDataReader EmitQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            NewStatement();
            OdbClassManager.OdbQueryInfo queryInfo = context.QueryInfo;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            if (queryInfo.IsProcedureQuery)
            {
                if (maxRows == 0)
                {
                    maxRows = queryInfo.MaxRows;
                }
                conditions.AddRange(queryInfo.Conditions);
            }
            else
            {
                int set = 0;
                for (int i = 1; queryData.Table.Columns.Contains("$cond_type" + i); i++)
                {
                    QueryConditionAttribute condition = new QueryConditionAttribute((QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData["$cond_type" + i], true));
                    if (i > 1 && (bool)queryData["$cond_or" + i])
                    {
                        set++;
                    }
                    condition.ConditionSet = set;
                    condition.ConditionField = (string)queryData["$cond_property" + i];
                    conditions.Add(new OdbClassManager.QueryConditionInfo { Condition = condition });
                }
            }
            EmitBeginQuery(context, queryData, maxRows, groupName);
            EmitSelect(context, conditions, maxRows, groupName);
            bool whereEmitted = EmitWhereLimit(maxRows);
            for (int i = 0; i < conditions.Count; i++)
            {
                if (i == 0)
                {
                    EmitText(whereEmitted ? " AND ( (" : " WHERE ( (");
                }
                else
                {
                    EmitText(conditions[i].Condition.ConditionSet != conditions[i - 1].Condition.ConditionSet ? " ) OR ( " : " AND ");
                }
                EmitCondition(conditions[i].Condition, conditions[i].Field, queryInfo, queryData, i + 1);
            }
            if (conditions.Count > 0)
            {
                EmitText(" ) ) ");
            }
            EmitCustomWhere(context, whereEmitted, queryData);
            string orderBy = queryInfo.IsProcedureQuery ? queryInfo.OrderBy : (string)queryData["$orderBy"];
            if (!string.IsNullOrEmpty(orderBy))
            {
                EmitText(" ORDER BY " + orderBy);
            }
            EmitEndQuery(context, queryData, maxRows, groupName);
            return EndStatement(new SQLCommandEventArgs(SQLCommandTypes.ExecuteQuery, CurrentCommand, queryInfo), queryData);
        }
    }
}
