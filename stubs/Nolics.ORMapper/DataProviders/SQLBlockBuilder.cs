// A small stand-in for the object-relational mapper, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.Exceptions;

namespace Nolics.ORMapper.DataProviders
{
    /// <summary>
    /// Builds the SQL statements of a provider's queries and runs them on one open connection.
    /// </summary>
    public abstract class SQLBlockBuilder : IDisposable
    {
        /// <summary>What a statement works on.</summary>
        public class StmtContext
        {
            public StmtContext(OdbClassManager.OdbQueryInfo queryInfo)
            {
                QueryInfo = queryInfo;
                ClassInfo = queryInfo == null ? null : queryInfo.ClassInfo;
                Operation = SQLCrudOperations.Retrieve;
            }

            public OdbClassManager.OdbQueryInfo QueryInfo { get; private set; }

            public OdbClassManager.OdbClassInfo ClassInfo { get; private set; }

            public SQLCrudOperations Operation { get; private set; }
        }

        public enum NeedItem
        {
            False,
            True
        }

        public enum SQLBlockModes
        {
            Initialization,
            Statement
        }

        /// <summary>How a table joins the select: as the class or an ancestor of it (Down, Up), or as a subclass (Coll).</summary>
        public enum SelectDirection
        {
            None,
            Down,
            Up,
            Coll
        }

        public enum SQLCrudOperations
        {
            Retrieve
        }

        /// <summary>A table of a select, with the class it joins from and the link it joins through, if any.</summary>
        public class SelectTableInfo
        {
            public SelectTableInfo(OdbClassManager.OdbClassInfo from, OdbClassManager.OdbClassInfo classInfo, LinkToAttribute link, bool up)
            {
                From = from;
                ClassInfo = classInfo;
                Link = link;
                Up = up;
            }

            public OdbClassManager.OdbClassInfo From { get; private set; }

            public OdbClassManager.OdbClassInfo ClassInfo { get; private set; }

            public LinkToAttribute Link { get; private set; }

            public bool Up { get; private set; }
        }

        /// <summary>The tables of a select.</summary>
        public class SelectTableList : List<SelectTableInfo>
        {
            /// <summary>True when a table matches; a null argument matches any.</summary>
            public bool Exists(OdbClassManager.OdbClassInfo from, OdbClassManager.OdbClassInfo classInfo, LinkToAttribute link)
            {
                return this.Any(t => (from == null || t.From == from) && (classInfo == null || t.ClassInfo == classInfo) && (link == null || t.Link == link));
            }
        }

        protected SQLBlockModes mode;
        private readonly SQLDataProvider provider;
        private readonly Connection connection;
        private IDataReader reader;
        private int columnCount;

        protected SQLBlockBuilder(SQLDataProvider provider, Connection connection)
        {
            this.provider = provider;
            this.connection = connection;
        }

        protected MySqlCommand CurrentCommand { get; private set; }

        public void Dispose()
        {
            RelaseCommand();
            connection.DbConnection.Close();
        }

        protected void NewStatement()
        {
            RelaseCommand();
            CurrentCommand = new MySqlCommand(string.Empty, connection.DbConnection);
            mode = SQLBlockModes.Statement;
            columnCount = 0;
        }

        protected void EmitText(string text)
        {
            CurrentCommand.CommandText += text;
        }

        /// <summary>Runs the statement and returns its reader.</summary>
        protected IDataReader EndStatement(SQLCommandEventArgs args, DataRow queryData)
        {
            reader = CurrentCommand.ExecuteReader();
            if (args != null)
            {
                provider.OnAfterExecuteCommand(args);
            }
            return reader;
        }

        /// <summary>Closes the reader and the command of the last statement.</summary>
        public void RelaseCommand()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }
            mode = SQLBlockModes.Initialization;
        }

        /// <summary>Runs a query and returns its reader.</summary>
        public IDataReader ExecuteQuery(StmtContext context, DataRow queryData, int maxRows, string group)
        {
            if (NeedProcedure(context) == NeedItem.True)
            {
                return ExecQueryProcedure(context, queryData);
            }
            mode = SQLBlockModes.Initialization;
            return EmitQuery(context, queryData, maxRows, group);
        }

        protected NeedItem NeedProcedure(StmtContext context)
        {
            return context.QueryInfo.Procedure != null ? NeedItem.True : NeedItem.False;
        }

        /// <summary>Calls the query's stored procedure with the query's parameters.</summary>
        protected IDataReader ExecQueryProcedure(StmtContext context, DataRow queryData)
        {
            NewStatement();
            List<string> names = new List<string>();
            foreach (FieldValueAttribute parameter in context.QueryInfo.Parameters)
            {
                names.Add("@" + parameter.EffectiveFieldName);
                CurrentCommand.Parameters.AddWithValue(names[names.Count - 1], queryData[parameter.EffectiveFieldName]);
            }
            EmitText("CALL `" + context.QueryInfo.Procedure + "`(" + string.Join(", ", names) + ")");
            return EndStatement(new SQLCommandEventArgs(SQLCommandTypes.ExecuteQuery, CurrentCommand, context.QueryInfo), queryData);
        }

        protected abstract IDataReader EmitQuery(StmtContext context, DataRow queryData, int maxRows, string groupName);

        protected virtual void EmitBeginQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
        }

        /// <summary>Emits the SELECT of a query: its columns and its FROM clause.</summary>
        protected virtual void EmitSelect(StmtContext context, List<OdbClassManager.QueryConditionInfo> conditions, int maxRows, string group)
        {
            EmitText("SELECT ");
            EmitSelectMax(context, maxRows);
            SelectTableList tables = new SelectTableList();
            EmitSelectTable(context.QueryInfo, context.ClassInfo, context.ClassInfo, tables, null, SelectDirection.Down);
            if (context.Operation == SQLCrudOperations.Retrieve && !context.QueryInfo.IsHistory)
            {
                EmitRelatedTables(context.QueryInfo, context.ClassInfo, tables, group);
            }
            foreach (OdbClassManager.QueryConditionInfo info in conditions)
            {
                OdbClassManager.OdbClassInfo from = context.ClassInfo;
                foreach (LinkToAttribute link in info.Condition.ConditionFieldLinks(context.ClassInfo))
                {
                    OdbClassManager.OdbClassInfo target = OdbClassManager.GetClassInfo(link.PropertyType, true);
                    if (!tables.Exists(from, target, link))
                    {
                        if (context.QueryInfo.IsHistory)
                        {
                            throw new MetadataException("You can't user links in history query {0}", new object[] { context.QueryInfo.QueryClass.Name });
                        }
                        tables.Add(new SelectTableInfo(from, target, link, false));
                        for (OdbClassManager.OdbClassInfo ancestor = target.Parent; ancestor != null; ancestor = ancestor.Parent)
                        {
                            if (!tables.Exists(null, ancestor, null))
                            {
                                tables.Add(new SelectTableInfo(null, ancestor, null, true));
                            }
                        }
                    }
                    from = target;
                }
            }
            EmitText("\n    FROM ");
            EmitSelectFrom(context, tables);
        }

        /// <summary>MySQL limits the rows at the end of the query.</summary>
        protected virtual void EmitSelectMax(StmtContext context, int maxRows)
        {
        }

        /// <summary>
        /// Adds the tables of a class to the select and emits their columns: its ancestors when
        /// walking Down or Up, the class, then its subclasses unless walking Up.
        /// </summary>
        protected virtual void EmitSelectTable(OdbClassManager.OdbQueryInfo queryInfo, OdbClassManager.OdbClassInfo from, OdbClassManager.OdbClassInfo curInfo, SelectTableList tables, LinkToAttribute link, SelectDirection direction)
        {
            if (direction == SelectDirection.Coll && curInfo.ActualClass == curInfo.BaseClass)
            {
                return;
            }
            if ((direction == SelectDirection.Down || direction == SelectDirection.Up) && curInfo.ActualClass != curInfo.BaseClass)
            {
                EmitSelectTable(queryInfo, link != null ? curInfo : from, curInfo.Parent, tables, null, SelectDirection.Up);
            }
            SelectTableInfo item = new SelectTableInfo(from, curInfo, link, direction == SelectDirection.Up);
            tables.Insert(direction == SelectDirection.Down && link == null ? 0 : tables.Count, item);
            foreach (FieldValueAttribute field in curInfo.DeclaredFields)
            {
                EmitText(columnCount++ > 0 ? ", " : string.Empty);
                EmitColumn(curInfo, field);
            }
            if (direction != SelectDirection.Up)
            {
                foreach (OdbClassManager.OdbClassInfo child in OdbClassManager.GetChildClassInfo(curInfo.ActualClass))
                {
                    EmitSelectTable(queryInfo, link != null ? curInfo : from, child, tables, null, SelectDirection.Coll);
                }
            }
        }

        /// <summary>Adds and emits the tables of the links that the query selects with its class.</summary>
        protected virtual void EmitRelatedTables(OdbClassManager.OdbQueryInfo queryInfo, OdbClassManager.OdbClassInfo from, SelectTableList tables, string group)
        {
            foreach (LinkToAttribute link in from.AllFields.OfType<LinkToAttribute>())
            {
                bool needed = link.NonLazy || (queryInfo.QueryGroup != null && link.BelongToGroup(queryInfo.QueryGroup)) || (group != null && link.BelongToGroup(group));
                OdbClassManager.OdbClassInfo target = OdbClassManager.GetClassInfo(link.PropertyType, true);
                if (needed && !tables.Exists(from, target, link))
                {
                    EmitSelectTable(queryInfo, from, target, tables, link, SelectDirection.Down);
                    EmitRelatedTables(queryInfo, target, tables, group);
                }
            }
        }

        /// <summary>
        /// Emits the first table, then each other table joined on the one it joins from: the
        /// queried class's ancestors with INNER JOIN on the key, all others with LEFT JOIN on the
        /// key or on the link's column.
        /// </summary>
        protected virtual void EmitSelectFrom(StmtContext context, SelectTableList tables)
        {
            List<OdbClassManager.OdbClassInfo> joined = new List<OdbClassManager.OdbClassInfo> { tables[0].ClassInfo };
            List<SelectTableInfo> left = tables.Skip(1).ToList();
            EmitTableName(tables[0].ClassInfo);
            while (left.Count > 0)
            {
                SelectTableInfo table = left.First(t => JoinedFrom(t, joined) != null);
                OdbClassManager.OdbClassInfo partner = JoinedFrom(table, joined);
                left.Remove(table);
                EmitText(table.Up && table.From == context.ClassInfo ? " INNER JOIN " : " LEFT JOIN ");
                EmitTableName(table.ClassInfo);
                EmitText(" ON (");
                if (table.Link != null)
                {
                    EmitColumn(partner, table.Link);
                    EmitText(" = ");
                    EmitColumn(table.ClassInfo, table.ClassInfo.KeyFields.First());
                }
                else
                {
                    int keys = 0;
                    foreach (FieldValueAttribute key in table.ClassInfo.KeyFields)
                    {
                        EmitText(keys++ > 0 ? " AND " : string.Empty);
                        EmitColumn(partner, key);
                        EmitText(" = ");
                        EmitColumn(table.ClassInfo, key);
                    }
                }
                EmitText(")");
                joined.Add(table.ClassInfo);
            }
        }

        private static OdbClassManager.OdbClassInfo JoinedFrom(SelectTableInfo table, List<OdbClassManager.OdbClassInfo> joined)
        {
            if (table.From == null)
            {
                return joined.LastOrDefault(c => c.BaseClass == table.ClassInfo.BaseClass);
            }
            OdbClassManager.OdbClassInfo partner = table.Link != null ? table.From.DeclaringClass(table.Link) : table.From;
            return joined.Contains(partner) ? partner : null;
        }

        private void EmitColumn(OdbClassManager.OdbClassInfo classInfo, FieldValueAttribute field)
        {
            EmitTableName(classInfo);
            EmitText(".`" + field.EffectiveFieldName + "`");
        }

        /// <summary>True when the row limit is written in the WHERE clause; MySQL writes it at the end.</summary>
        protected virtual bool EmitWhereLimit(int maxRows)
        {
            return false;
        }

        /// <summary>
        /// Emits <c>table.`column` operator @pn</c>, the value from the query parameter when there
        /// is one, else from the row's column <c>pn</c>.
        /// </summary>
        protected virtual void EmitCondition(QueryConditionAttribute condition, FieldValueAttribute field, OdbClassManager.OdbQueryInfo queryInfo, DataRow queryData, int conditionNumber)
        {
            FieldValueAttribute fieldInfo = condition.ConditionFieldInfo(queryInfo.ClassInfo);
            string parameter = "@p" + conditionNumber;
            EmitColumn(condition.TargetClass(queryInfo.ClassInfo).DeclaringClass(fieldInfo), fieldInfo);
            EmitText(" " + QueryConditionAttribute.Operators[(int)condition.Condition] + " " + parameter);
            CurrentCommand.Parameters.AddWithValue(parameter, field != null ? queryData[field.EffectiveFieldName] : queryData["p" + conditionNumber]);
        }

        protected virtual void EmitCustomWhere(StmtContext context, bool whereEmitted, DataRow queryData)
        {
        }

        protected virtual void EmitEndQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            if (maxRows > 0)
            {
                EmitText(" LIMIT " + maxRows);
            }
        }

        protected virtual void EmitTableName(OdbClassManager.OdbClassInfo classInfo)
        {
            EmitText("`" + classInfo.ActualClass.Name + "`");
        }
    }
}
