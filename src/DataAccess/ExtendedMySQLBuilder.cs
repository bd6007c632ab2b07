/*
 * Counts the rows a query would return, by building and running a separate SELECT count(*)
 * statement before the base builder's row query, and hands the count back through an out
 * parameter. ExecuteQuery sends procedure queries to the base procedure path, where the count
 * stays 0, and otherwise calls EmitQuery, which runs EmitQueryCount first and the base row query
 * second. EmitQueryCount takes its conditions from the query metadata or from "$cond_..." columns
 * of the query row, and joins them as OR-ed groups of AND-ed conditions. EmitSelectCount builds
 * the FROM list through FillTablesInSelect, FillRelatedTables and FillRelatedTablesForCondition,
 * which all append to one shared SelectTableList.
 */
namespace Telerik.DataAccess
{
    using NNMySQLProvider;
    using Nolics.ORMapper.Base;
    using Nolics.ORMapper.DataProviders;
    using Nolics.ORMapper.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class ExtendedMySQLBuilder : MySQLStmtBuilder
    {
        private MySQLProvider provider;

        public ExtendedMySQLBuilder(MySQLProvider provider, Nolics.ORMapper.DataProviders.Connection con) : base(provider, con)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Returns the row reader and sets totalCount. totalCount stays 0 when the query runs as a
        /// procedure, because that path never runs the count statement.
        /// </summary>
        public virtual IDataReader ExecuteQuery(Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string group, out int totalCount)
        {
            totalCount = 0;
            if (this.NeedProcedure(context) == Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.True)
            {
                return this.ExecQueryProcedure(context, queryData);
            }
            // The mode is reset before any SQL is emitted, so the count statement and the row
            // query that follows both start from Initialization.
            this.mode = Nolics.ORMapper.DataProviders.SQLBlockBuilder.SQLBlockModes.Initialization;
            return this.EmitQuery(context, queryData, maxRows, group, out totalCount);
        }

        protected virtual IDataReader EmitQuery(Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName, out int totalCount)
        {
            // The count statement runs and its reader is closed before the base row query is
            // built, so the two statements never run at the same time on this builder.
            totalCount = this.EmitQueryCount(context, queryData, maxRows, groupName);
            return base.EmitQuery(context, queryData, maxRows, groupName);
        }

        /// <summary>
        /// Builds, runs and reads a count(*) statement that uses the same tables and conditions as
        /// the row query. It returns 0 when the reader yields no row.
        /// </summary>
        protected virtual int EmitQueryCount(Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            int orLevel;
            this.NewStatement();
            Nolics.ORMapper.Base.OdbClassManager.OdbQueryInfo queryInfo = context.QueryInfo;
            List<Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo> conditions = new List<Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo>();
            // Procedure queries take their conditions and row limit from the query metadata; other
            // queries read them from the query row's columns.
            if (queryInfo.IsProcedureQuery)
            {
                // A maxRows of 0 means the caller set no limit, so the metadata's MaxRows is used.
                if (maxRows == 0)
                {
                    maxRows = queryInfo.MaxRows;
                }
                if (queryInfo.Conditions != null)
                {
                    conditions.AddRange(queryInfo.Conditions);
                }
            }
            else
            {
                orLevel = 0;
                // Conditions are numbered from 1 and read until the first missing "$cond_typeN"
                // column, so a gap in the numbering ends the list.
                for (int i = 1; queryData.Table.Columns.Contains($"$cond_type{i}"); i++)
                {
                    Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo item = new Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo();
                    conditions.Add(item);
                    // The condition type is parsed from text with ignoreCase set, so "equal" and
                    // "Equal" map to the same QueryCondition value.
                    item.Condition = new Nolics.ORMapper.Base.QueryConditionAttribute((Nolics.ORMapper.Base.QueryCondition) Enum.Parse(typeof(Nolics.ORMapper.Base.QueryCondition), (string) queryData[$"$cond_type{i}"], true));
                    // A true "$cond_orN" starts a new OR group. For example, flags false, true,
                    // false give ConditionSet values 0, 1, 1.
                    if ((i > 0) && ((bool) queryData[$"$cond_or{i}"]))
                    {
                        orLevel++;
                    }
                    item.Condition.ConditionSet = orLevel;
                    item.Condition.ConditionField = (string) queryData[$"$cond_property{i}"];
                }
            }
            this.EmitBeginQuery(context, queryData, maxRows, groupName);
            this.EmitSelectCount(context, conditions, maxRows, groupName);
            // hasWhere reports whether a WHERE was already written, which decides whether the
            // first condition opens with AND or WHERE.
            bool hasWhere = this.EmitWhereLimit(maxRows);
            // Reset to -1 as a marker that no condition has been written yet; the loop reuses orLevel
            // to track the current ConditionSet.
            orLevel = -1;
            int condNum = 0;
            // e stays null when queryData is null, and it is passed that way to EndStatement.
            SQLCommandEventArgs e = null;
            if (queryData != null)
            {
                e = new SQLCommandEventArgs(SQLCommandTypes.Command, base.CurrentCommand, queryInfo);
            }
            // With sets 0, 1, 1 this loop writes WHERE ( ( c1 ) OR ( c2 AND c3 ) ). A change of
            // ConditionSet closes one group and opens the next, so conditions of one set must be
            // next to each other in the list.
            foreach (Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo cond in conditions)
            {
                if (orLevel == -1)
                {
                    if (hasWhere)
                    {
                        this.EmitText(" AND ( (");
                    }
                    else
                    {
                        this.EmitText(" WHERE ( (");
                    }
                }
                else if (cond.Condition.ConditionSet != orLevel)
                {
                    this.EmitText(" ) OR ( ");
                }
                else
                {
                    this.EmitText(" AND ");
                }
                orLevel = cond.Condition.ConditionSet;
                condNum++;
                // condNum is 1-based and counts every emitted condition across all groups; it is
                // passed to EmitCondition.
                this.EmitCondition(cond.Condition, cond.Field, queryInfo, queryData, condNum);
            }
            // The two closing brackets are written only if at least one condition opened them.
            if (orLevel != -1)
            {
                this.EmitText(" ) ) ");
            }
            this.EmitCustomWhere(context, hasWhere, queryData);
            this.EmitEndQuery(context, queryData, maxRows, groupName);
            IDataReader reader = this.EndStatement(e, queryData);
            int count = 0;
            // Only the first column of the first row is read; Convert.ToInt32 turns the provider's
            // numeric type into an int.
            if (reader.Read())
            {
                count = Convert.ToInt32(reader[0]);
            }
            reader.Close();
            return count;
        }

        /// <summary>
        /// Writes "SELECT count(*) FROM" and then the table list, collected in this order: the
        /// queried class and its hierarchy, then linked tables for non-history retrieves, then
        /// tables reached by conditions on other classes.
        /// </summary>
        protected virtual void EmitSelectCount(Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, List<Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo> conditions, int maxRows, string group)
        {
            this.EmitText("SELECT ");
            this.EmitText("count(*) ");
            this.EmitText("\n    FROM ");
            Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableList tablesInSelect = new Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableList();
            this.FillTablesInSelect(context.QueryInfo, context.ClassInfo, context.ClassInfo, tablesInSelect, null, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Down);
            if ((context.Operation == Nolics.ORMapper.DataProviders.SQLBlockBuilder.SQLCrudOperations.Retrieve) && !context.QueryInfo.IsHistory)
            {
                this.FillRelatedTables(context.QueryInfo, context.ClassInfo, tablesInSelect, group);
            }
            if (conditions != null)
            {
                foreach (Nolics.ORMapper.Base.OdbClassManager.QueryConditionInfo info in conditions)
                {
                    // Only conditions whose target class differs from the queried class need extra
                    // joined tables.
                    if (info.Condition.TargetClass(context.ClassInfo) != context.ClassInfo)
                    {
                        this.FillRelatedTablesForCondition(context, tablesInSelect, info.Condition);
                    }
                }
            }
            this.EmitSelectFrom(context, tablesInSelect);
        }

        /// <summary>
        /// Adds to tablesInSelect the table of curInfo, its ancestors and its child classes. For
        /// class C deriving from B deriving from base A, a Down call with no link yields [C, A, B]:
        /// the Up recursion appends A then B, and C is then inserted at index 0.
        /// </summary>
        protected virtual void FillTablesInSelect(Nolics.ORMapper.Base.OdbClassManager.OdbQueryInfo dbqueryInfo, Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo from, Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo curInfo, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableList tablesInSelect, LinkToAttribute link, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection selDir)
        {
            // A child class reached in the Coll direction is skipped when it is its own base
            // class.
            if ((selDir != Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Coll) || (curInfo.ActualClass != curInfo.BaseClass))
            {
                // Ancestor tables are added before the current table; with a link, curInfo becomes
                // the from class of the parent entry.
                if (((selDir == Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Down) || (selDir == Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Up)) && 
                    (curInfo.ActualClass != curInfo.BaseClass))
                {
                    if (link != null)
                    {
                        this.FillTablesInSelect(dbqueryInfo, curInfo, curInfo.Parent, tablesInSelect, null, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Up);
                    }
                    else
                    {
                        this.FillTablesInSelect(dbqueryInfo, from, curInfo.Parent, tablesInSelect, null, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Up);
                    }
                }


                Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableInfo item = new Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableInfo(from, curInfo, link, selDir == Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Up);
                // Only the root Down call without a link goes to the front of the list; linked and
                // inherited tables are appended.
                if ((selDir == Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Down) && (link == null))
                {
                    tablesInSelect.Insert(0, item);
                }
                else
                {
                    tablesInSelect.Add(item);
                }
                // Up calls do not descend into child classes, so an ancestor reached upward does
                // not pull in the siblings of the starting class.
                if (selDir != Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Up)
                {
                    foreach (Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo childInfo in Nolics.ORMapper.Base.OdbClassManager.GetChildClassInfo(curInfo.ActualClass))
                    {
                        if (link != null)
                        {
                            this.FillTablesInSelect(dbqueryInfo, curInfo, childInfo, tablesInSelect, null, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Coll);
                        }
                        else
                        {
                            this.FillTablesInSelect(dbqueryInfo, from, childInfo, tablesInSelect, null, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Coll);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the link fields of from, adding the target hierarchy of each link that
        /// NeedSelectLink selects and then recursing into that target's own links.
        /// </summary>
        protected virtual void FillRelatedTables(Nolics.ORMapper.Base.OdbClassManager.OdbQueryInfo dbqueryInfo, Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo from, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableList tablesInSelect, string group)
        {
            foreach (Nolics.ORMapper.Base.FieldValueAttribute attribute in from.AllFields)
            {
                LinkToAttribute link = attribute as LinkToAttribute;
                if ((link != null) && (this.NeedSelectLink(link, new Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext(dbqueryInfo), group) == Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.True))
                {
                    Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo info = Nolics.ORMapper.Base.OdbClassManager.GetClassInfo(link.PropertyType, true);
                    // A link already in the list is skipped, which keeps the recursion from adding
                    // the same link a second time.
                    if (!tablesInSelect.Exists(from, info, link))
                    {
                        this.FillTablesInSelect(dbqueryInfo, from, info, tablesInSelect, link, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectDirection.Down);
                        this.FillRelatedTables(dbqueryInfo, info, tablesInSelect, group);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the chain of links in the condition field one hop at a time, with baseClassInfo
        /// moving to each target so that the next link is joined from it.
        /// </summary>
        private void FillRelatedTablesForCondition(Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableList tablesInSelect, QueryConditionAttribute queryConditionAttribute)
        {
            Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo baseClassInfo = context.ClassInfo;
            Nolics.ORMapper.Base.OdbClassManager.OdbQueryInfo dbqueryInfo = context.QueryInfo;
            foreach (LinkToAttribute attribute in queryConditionAttribute.ConditionFieldLinks(context.ClassInfo))
            {
                Nolics.ORMapper.Base.OdbClassManager.OdbClassInfo classInfo = Nolics.ORMapper.Base.OdbClassManager.GetClassInfo(attribute.PropertyType, true);
                if (!tablesInSelect.Exists(baseClassInfo, classInfo, attribute))
                {
                    // History queries reject a link only when the link would add a new table;
                    // links already in the list pass.
                    if ((dbqueryInfo != null) && dbqueryInfo.IsHistory)
                    {
                        throw new MetadataException("You can't user links in history query {0}", new object[] { dbqueryInfo.QueryClass.Name });
                    }
                    tablesInSelect.Add(new Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableInfo(baseClassInfo, classInfo, attribute, false));
                    baseClassInfo = classInfo;
                    // The ancestors of the linked class are added as Up entries without a from
                    // class or link, each one only once.
                    while (classInfo.ActualClass != classInfo.BaseClass)
                    {
                        classInfo = classInfo.Parent;
                        if (!tablesInSelect.Exists(null, classInfo, null))
                        {
                            tablesInSelect.Add(new Nolics.ORMapper.DataProviders.SQLBlockBuilder.SelectTableInfo(null, classInfo, null, true));
                        }
                    }
                }
                else
                {
                    baseClassInfo = classInfo;
                }
            }
        }

        /// <summary>
        /// Selects a link for joining when it is non-lazy, belongs to the query's own group, or
        /// belongs to the group passed in, checked in that order; otherwise it returns False.
        /// </summary>
        private Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem NeedSelectLink(LinkToAttribute lta, Nolics.ORMapper.DataProviders.SQLBlockBuilder.StmtContext context, string group)
        {
            if (lta.NonLazy)
            {
                return Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.True;
            }
            if (((context.QueryInfo != null) && (context.QueryInfo.QueryGroup != null)) && lta.BelongToGroup(context.QueryInfo.QueryGroup))
            {
                return Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.True;
            }
            if ((group != null) && lta.BelongToGroup(group))
            {
                return Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.True;
            }
            return Nolics.ORMapper.DataProviders.SQLBlockBuilder.NeedItem.False;
        }
    }
}
