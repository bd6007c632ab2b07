/*
 * Builds MySQL SELECT statements for content queries whose condition list arrives as columns of a
 * DataRow, giving each metadata key its own table alias. GCMySqlProvider hands out a
 * GCMySqlBuilder. The builder's EmitQuery picks one of three emitters by the interfaces the query
 * class implements, or defers to the base builder. The two key-aware emitters run in a fixed
 * order: parse the $cond_* columns into conditions, reset and compute sorting in SetSorting, keep
 * the row in _tempQueryData, then write SELECT/FROM with one INNER JOIN per distinct Key
 * condition. They then walk the conditions again to write the WHERE text against the same aliases.
 * Alias numbering lives in keyCount and the emitAsAlias/emitWithAlias flags, which EmitTableName
 * reads on each table reference, so the join pass and the condition pass must count keys the same
 * way.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Reflection;

using Nolics;
using Nolics.ORMapper;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.DataProviders;

using Telerik;
using Telerik.DBMetaData;
using Telerik.DataAccess;

using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data;

using NNMySQLProvider;

using MySql.Data;
using MySql.Data.MySqlClient;

namespace Telerik.Cms.Engine.Data.Providers
{
    /// <summary>
    /// Provider for the MySQL database
    /// </summary>
    public class GCMySqlProvider : Telerik.DataAccess.MySQLProvider, IDynamicINFields, IDynamicFields, IReverseConditionPriority
    {
        /// <summary>
        /// Creates an new instancce of the <seealso cref="GCMySqlProvider"/> class.
        /// </summary>
        /// <param name="connectionName">The name of the provider</param>        
        public GCMySqlProvider(string connectionName)
            : base(connectionName)
        {
        }
        
        /// <seealso cref="NNMySQLProvider" />        
        public override Nolics.ORMapper.DataProviders.SQLBlockBuilder GetSQLBuilder()
        {
            // A new builder is created on each call around the connection GetConnection returns,
            // so the alias and sort state below belongs to that one builder.
            return new GCMySqlBuilder(this, GetConnection());
        }
        
        /// <summary>
        /// Field names that the IN-list emitter may write as a column IN (...) test. Only
        /// ContainsKey is used on it; while it is null, every condition in that emitter goes
        /// through EmitCondition.
        /// </summary>
        private Dictionary<string, Type> fields;
        /// <seealso cref="IDynamicINFields" />
        public Dictionary<string, Type> Fields
        {
            get
            {
                return fields;
            }
            set
            {
                fields = value;
            }
        }
    }

    /// <summary>
    /// Wrapper for the <seealso cref="MySQLStmtBuilder" />
    /// </summary>
    public class GCMySqlBuilder : ExtendedMySQLBuilder
    {   
        #region Constructor & fields
               
        /// <summary>
        /// True when sortIndex already names an alias that holds the sort key: either a Key
        /// condition names it, or there are no Key conditions and T1 itself is sorted. False makes
        /// EmitGCSelect add one extra join for sorting.
        /// </summary>
        private bool isFilterSort = false;
        /// <summary>
        /// When set, EmitTableName writes the alias T&lt;keyCount&gt; instead of the real name of
        /// the MetaData table.
        /// </summary>
        private bool emitAsAlias = false;
        /// <summary>
        /// When set, the next MetaData table name written gets " AS T&lt;keyCount&gt;" appended,
        /// after which EmitTableName clears this flag and turns alias mode on.
        /// </summary>
        private bool emitWithAlias = false;
        /// <summary>
        /// Number of the current MetaData alias. T1 is the FROM table, and each EmitJoin moves it
        /// up by one. SetSorting resets it to 1, and so does the condition pass.
        /// </summary>
        private int keyCount = 1;
        /// <summary>
        /// Count of Key conditions SetSorting walked before finding the sort key, or all of them
        /// when none matched.
        /// </summary>
        private int keyFields = 0;
        /// <summary>
        /// Typed value column used in ORDER BY, such as IntegerValue. Null means the raw $orderBy
        /// text is used instead.
        /// </summary>
        private string sortCol = null;
        /// <summary>
        /// Metadata key name taken from $orderBy; empty when it is not a known meta key.
        /// </summary>
        private string sortField = null;
        /// <summary>
        /// Text after the first space of $orderBy, such as DESC.
        /// </summary>
        private string sortDir = null;
        /// <summary>
        /// Alias number the sort reads from. SetSorting does not reset it; it is assigned only when
        /// sorting applies.
        /// </summary>
        private int sortIndex = -1;
        
        /// <summary>
        /// Row of the query in progress. It is set before EmitGCSelect so the join loop reads key
        /// names at the same positions as the condition loop.
        /// </summary>
        private DataRow _tempQueryData = null;
        
        /// <summary>
        /// Interface types matched against the query class in EmitQuery.
        /// </summary>
        Type dynFldType = typeof(IDynamicFields);
        Type dynINFldType = typeof(IDynamicINFields);
        Type revPriorityType = typeof(IReverseConditionPriority);
        
        /// <summary>
        /// Kept as the derived type so Fields and Name can be read while emitting.
        /// </summary>
        private GCMySqlProvider provider;        
        
        public GCMySqlBuilder(GCMySqlProvider provider, Connection con)
            : base(provider, con)
        {
            this.provider = provider;
        }
        #endregion
        
        #region Emit Queries
        /// <seealso cref="NNSqlDataProvider" />
        protected override IDataReader EmitQuery(SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName)
        {   
            // The checks run in this order, so a query class implementing several of these
            // interfaces gets the IN-list emitter first, then the CntPrntID emitter, then the
            // reverse-priority one.
            if(dynINFldType.IsAssignableFrom(context.QueryInfo.QueryClass))
            {
                return EmitGCSqlINStatementQuery(context, queryData, maxRows, groupName);
            }
            
            if(dynFldType.IsAssignableFrom(context.QueryInfo.QueryClass))
            {
                return EmitGCQuery(context, queryData, maxRows, groupName);
            }
            
            if(revPriorityType.IsAssignableFrom(context.QueryInfo.QueryClass))
            {
                return EmitReversePriorityQuery(context, queryData, maxRows, groupName);
            }
            
            // Query classes with none of the three interfaces get the base MySQL statement.
            return base.EmitQuery(context, queryData, maxRows, groupName);
        }
        
        /// <summary>
        /// Emits a key-aware query in which a field listed in provider.Fields can be matched
        /// against a list of values. The steps match EmitGCQuery; only the per-condition branch
        /// differs.
        /// </summary>
        private IDataReader EmitGCSqlINStatementQuery(SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            ////
            ////Get and initialize parameters for the query
            ////
            int orLevel = -1;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            // Conditions are numbered from 1 and read until a $cond_type{i} column is missing. The
            // first condition always lands in set -1, and each later one flagged in $cond_or{i}
            // opens the next set. Example: flags true, false, true on conditions 2, 3 and 4 give
            // sets -1, 0, 0, 1.
            for (int i = 1; queryData.Table.Columns.Contains(string.Format("$cond_type{0}", i)); i++)
            {
                OdbClassManager.QueryConditionInfo condInfo = new OdbClassManager.QueryConditionInfo();
                conditions.Add(condInfo);
                // The type name is parsed case-insensitively; a name that is not a QueryCondition
                // member makes Enum.Parse throw.
                condInfo.Condition = new QueryConditionAttribute((QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[string.Format("$cond_type{0}", i)], true));
                if (i > 1 && (bool)queryData[string.Format("$cond_or{0}", i)])
                {
                    orLevel++;
                }

                condInfo.Condition.ConditionSet = orLevel;
                condInfo.Condition.ConditionField = (string)queryData[string.Format("$cond_property{0}", i)];
            }

            // Must run before EmitGCSelect, which reads sortField and isFilterSort to decide on
            // the extra sort join. It also resets keyCount to 1.
            SetSorting(conditions, queryData);

            NewStatement();

            // EmitGCSelect reads the row through this field.
            _tempQueryData = queryData;
            
            EmitGCSelect(context, conditions, maxRows, groupName);
            
            // EmitGCSelect left keyCount at the last joined alias. Restarting at 1 lets this loop
            // step through T1, T2 and so on in the same order the joins were written.
            keyCount = 1;
            bool begin = true;
            bool whereOpened = false;
            // MetaData table references inside conditions are written as the current alias.
            emitAsAlias = true;
            // Decides whether the closing needs two or three brackets. It turns false while an
            // extra " AND (" group is open.
            bool noSuffix = true;
            string lastKeyName = string.Empty;
            for (int i = 0; i < conditions.Count; i++)
            {
                OdbClassManager.QueryConditionInfo cond = conditions[i], next, prev;
                
                
                if (i > 0)
                    prev = conditions[i - 1];
                else
                    prev = null;

                if (i + 1 < conditions.Count)
                    next = conditions[i + 1];
                else
                    next = null;
                
                
                
                    if (cond.Condition.ConditionField == "Key")
                    {
                        // A Key condition naming the same key as the one before, with OR-set
                        // neighbours on both sides, emits nothing and got no join in EmitGCSelect,
                        // so the alias count stays aligned; it also leaves orLevel unchanged. The
                        // key name is read from column i * 4 + 3 of the row, for example column 11
                        // for the third condition.
                        if(lastKeyName == (string)queryData[i * 4 + 3] && prev != null && prev.Condition.ConditionSet >= 0 && next != null && next.Condition.ConditionSet >= 0)
                        {
                            continue;
                        }
                        
                        lastKeyName = (string)queryData[i * 4 + 3];
                        
                        // The first Key condition uses T1 from the FROM clause; each later one
                        // moves to the next joined alias, matching EmitJoin.
                        if (begin)
                            begin = false;
                        else
                            keyCount++;
                    }
                    // Set -1 conditions are ANDed. The first condition is always in set -1 and is
                    // never skipped, so it is the one that opens the WHERE with two brackets.
                    if (cond.Condition.ConditionSet == -1)
                    {
                        if (whereOpened)
                        {
                            // Closes the bracket opened by " AND (" before ANDing this condition,
                            // so only two brackets remain to close.
                            if (prev != null && prev.Condition.ConditionSet == 0 && next != null && next.Condition.ConditionSet == -1)
                            {
                                EmitText(") AND ");
                                noSuffix = true;
                            }
                            else
                                EmitText(" AND ");
                        }
                        else
                        {
                            // Both branches write the same text; they differ only in noSuffix,
                            // which is cleared when the next condition starts an OR set.
                            if (next != null && next.Condition.ConditionSet == 0)
                            {
                                EmitText(" WHERE ( ("); 
                                noSuffix = false;
                            }
                            else
                                EmitText(" WHERE ( (");
                            
                            whereOpened = true;
                        }
                    }
                    else if (cond.Condition.ConditionSet >= 0)
                    {
                        // orLevel here holds the set of the previously emitted condition, since it
                        // is reassigned at the end of each pass. The first OR-set condition after
                        // ANDed ones opens a third bracket, and later ones are joined with OR.
                        // Trace for sets -1, 0, 0: WHERE ( ( c1 AND ( c2 OR c3 ) ) ).
                        if (whereOpened && orLevel == -1)
                        {
                            EmitText(" AND (");
                            noSuffix = false;
                        }
                        else if (whereOpened)
                            EmitText(" OR ");
                        else
                            EmitText(" AND ");
                    }
                    
                    
                    
                    string conditionField = cond.Condition.ConditionField;
                    // Only fields named in provider.Fields may become an IN list. A dotted name
                    // such as a.b.Key keeps its last part, Key, as the column.
                    if (provider.Fields != null && provider.Fields.ContainsKey(conditionField))
                    {
                        if (conditionField.IndexOf('.') > -1)
                        {
                            string[] nestedFields = conditionField.Split('.');
                            conditionField = nestedFields[nestedFields.Length - 1];
                        }

                        object conditionValue;
                        // The value comes from the field's column when the condition has a Field,
                        // otherwise from column p<n>, where n is the one-based condition number.
                        if(cond.Field != null)
                        {
                         conditionValue = queryData[cond.Field.EffectiveFieldName];
                        }
                        else
                        {
                          conditionValue = queryData["p" + (i + 1)];
                        }
                        
                        if(conditionValue is Guid)
                        {
                            EmitCondition(cond.Condition, cond.Field, context.QueryInfo, queryData, i + 1);
                        }
                        else if(conditionValue is string && conditionValue.ToString().Trim('\'').IndexOf('\'') < 0)
                        {
                            EmitCondition(cond.Condition, cond.Field, context.QueryInfo, queryData, i + 1);
                        }
                        else
                        {
                            string condValue = ToInList(conditionValue.ToString(), "N"); //for saving and filtering greek strings
                            
                            OdbClassManager.OdbClassInfo classInfo = cond.Condition.TargetClass(context.QueryInfo.ClassInfo);
                            FieldValueAttribute fieldInfo = cond.Condition.ConditionFieldInfo(context.QueryInfo.ClassInfo);
                            
                            // With emitAsAlias on, a MetaData declaring class is written as
                            // T<keyCount>, so the IN test targets the alias of the current key.
                            EmitTableName(classInfo.DeclaringClass(fieldInfo));
                            EmitText(".`" + conditionField + "` IN (" + condValue + ") ");
                        }
                    }
                    else
                    {
                        EmitCondition(cond.Condition, cond.Field, context.QueryInfo, queryData, i + 1);
                    }
                // Records this condition's set so the next pass can tell whether it starts or
                // continues an OR group.
                orLevel = cond.Condition.ConditionSet;
            }
            if (!string.IsNullOrEmpty(sortField))
            {
                // The KeyValue filter is added in two cases. One is when EmitGCSelect made a
                // separate sort join. The other is sorting on T1 when there are no Key conditions
                // or when the first Key condition names the sort key. If a later key matched, its
                // own condition already restricts that alias.
                if (!isFilterSort || keyFields <= 1)
                {
                    EmitText(whereOpened ? " AND T" : " WHERE T");
                    EmitText(sortIndex.ToString());
                    EmitText(".`KeyValue` = '");
                    EmitText(sortField);
                    EmitText("'");
                }
            }
            if (whereOpened)
            {
                // noSuffix false means an " AND (" group is still open, so three brackets close
                // instead of two.
                if (noSuffix)
                    EmitText(" ) ) ");
                else
                    EmitText(" ) ) ) ");
            }

            //
            //Sorting
            //
            if (!string.IsNullOrEmpty(sortCol))
            {
                // Orders by the typed column of the sort alias. For example, Title DESC on a
                // short-text key sorted through T2 gives ORDER BY T2.`ShortText` DESC.
                EmitText("ORDER BY T");
                EmitText(sortIndex.ToString());
                EmitText(".`");
                EmitText(sortCol);
                EmitText("` ");
                if (!string.IsNullOrEmpty(sortDir))
                    EmitText(sortDir);
            }
            else
            {
                // Without a typed sort column, the raw $orderBy text is used, including when
                // SetSorting found no such meta key.
                string orderBy = (string)queryData["$orderBy"];
                if (!string.IsNullOrEmpty(orderBy))
                {
                    EmitText(" ORDER BY ");
                    EmitText(orderBy);
                }
            }
            
            //
            //Add limits
            //
            EmitEndQuery(context, queryData, maxRows, groupName);

            // The event arguments carry the built command into EndStatement, whose reader is
            // returned.
            SQLCommandEventArgs args = null;
            if(queryData != null)
                args = new SQLCommandEventArgs(SQLCommandTypes.ExecuteQuery, CurrentCommand, context.QueryInfo);

            return EndStatement(args, queryData);
        }
        
        /// <summary>
        /// Emits the same key-aware query as the IN-list emitter. Here only a condition on
        /// CntPrntID can become an IN test, and its items get no N prefix.
        /// </summary>
        private IDataReader EmitGCQuery(SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            ////
            ////Get and initialize parameters for the query
            ////
            int orLevel = -1;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            for (int i = 1; queryData.Table.Columns.Contains(string.Format("$cond_type{0}", i)); i++)
            {
                OdbClassManager.QueryConditionInfo condInfo = new OdbClassManager.QueryConditionInfo();
                conditions.Add(condInfo);
                condInfo.Condition = new QueryConditionAttribute((QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[string.Format("$cond_type{0}", i)], true));
                if (i > 1 && (bool)queryData[string.Format("$cond_or{0}", i)])
                {
                    orLevel++;
                }

                condInfo.Condition.ConditionSet = orLevel;
                condInfo.Condition.ConditionField = (string)queryData[string.Format("$cond_property{0}", i)];
            }

            SetSorting(conditions, queryData);

            NewStatement();

            _tempQueryData = queryData;
            
            EmitGCSelect(context, conditions, maxRows, groupName);
            
            keyCount = 1;
            bool begin = true;
            bool whereOpened = false;
            emitAsAlias = true;
            bool noSuffix = true;
            string lastKeyName = string.Empty;
            for (int i = 0; i < conditions.Count; i++)
            {
                OdbClassManager.QueryConditionInfo cond = conditions[i], next, prev;
                
                
                if (i > 0)
                    prev = conditions[i - 1];
                else
                    prev = null;

                if (i + 1 < conditions.Count)
                    next = conditions[i + 1];
                else
                    next = null;
                
                
                
                    // Same skip and alias stepping as in the IN-list emitter; EmitGCSelect relies
                    // on the identical rule when writing joins.
                    if (cond.Condition.ConditionField == "Key")
                    {
                        if(lastKeyName == (string)queryData[i * 4 + 3] && prev != null && prev.Condition.ConditionSet >= 0 && next != null && next.Condition.ConditionSet >= 0)
                        {
                            continue;
                        }
                        
                        lastKeyName = (string)queryData[i * 4 + 3];
                        
                        if (begin)
                            begin = false;
                        else
                            keyCount++;
                    }
                    if (cond.Condition.ConditionSet == -1)
                    {
                        if (whereOpened)
                        {
                            if (prev != null && prev.Condition.ConditionSet == 0 && next != null && next.Condition.ConditionSet == -1)
                            {
                                EmitText(") AND ");
                                noSuffix = true;
                            }
                            else
                                EmitText(" AND ");
                        }
                        else
                        {
                            if (next != null && next.Condition.ConditionSet == 0)
                            {
                                EmitText(" WHERE ( ("); 
                                noSuffix = false;
                            }
                            else
                                EmitText(" WHERE ( (");
                            
                            whereOpened = true;
                        }
                    }
                    else if (cond.Condition.ConditionSet >= 0)
                    {
                        if (whereOpened && orLevel == -1)
                        {
                            EmitText(" AND (");
                            noSuffix = false;
                        }
                        else if (whereOpened)
                            EmitText(" OR ");
                        else
                            EmitText(" AND ");
                    }

                    // CntPrntID is matched by name alone, whether or not provider.Fields lists it.
                    if (cond.Condition.ConditionField == "CntPrntID")
                    {
                        
                        object condValue;
                        if(cond.Field != null)
                        {
                         condValue = queryData[cond.Field.EffectiveFieldName];
                        }
                        else
                        {
                          condValue = queryData["p" + (i + 1)];
                        }

                        // A Guid value is one parent id and goes through EmitCondition. Anything
                        // else is split on commas into a quoted list; for example, a,b gives
                        // 'a','b' when the helper's quote regex leaves the items unchanged.
                        if(condValue is Guid)
                        {
                            EmitCondition(cond.Condition, cond.Field, context.QueryInfo, queryData, i + 1);
                        }
                        else
                        {
                            OdbClassManager.OdbClassInfo classInfo = cond.Condition.TargetClass(context.QueryInfo.ClassInfo);
                            FieldValueAttribute fieldInfo = cond.Condition.ConditionFieldInfo(context.QueryInfo.ClassInfo);
                            
                            EmitTableName(classInfo.DeclaringClass(fieldInfo));
                            EmitText(".`CntPrntID` IN (" + ToInList(condValue.ToString(), string.Empty) + ") ");
                        }
                    }
                    else
                        EmitCondition(cond.Condition, cond.Field, context.QueryInfo, queryData, i + 1);
                orLevel = cond.Condition.ConditionSet;
            }
            // Same sort-key filter and bracket closing as in the IN-list emitter.
            if (!string.IsNullOrEmpty(sortField))
            {
                if (!isFilterSort || keyFields <= 1)
                {
                    EmitText(whereOpened ? " AND T" : " WHERE T");
                    EmitText(sortIndex.ToString());
                    EmitText(".`KeyValue` = '");
                    EmitText(sortField);
                    EmitText("'");
                }
            }
            if (whereOpened)
            {
                if (noSuffix)
                    EmitText(" ) ) ");
                else
                    EmitText(" ) ) ) ");
            }

            //
            //Sorting
            //
            if (!string.IsNullOrEmpty(sortCol))
            {
                EmitText("ORDER BY T");
                EmitText(sortIndex.ToString());
                EmitText(".`");
                EmitText(sortCol);
                EmitText("` ");
                if (!string.IsNullOrEmpty(sortDir))
                    EmitText(sortDir);
            }
            else
            {
                string orderBy = (string)queryData["$orderBy"];
                if (!string.IsNullOrEmpty(orderBy))
                {
                    EmitText(" ORDER BY ");
                    EmitText(orderBy);
                }
            }
            
            //
            //Add limits
            //
            EmitEndQuery(context, queryData, maxRows, groupName);

            SQLCommandEventArgs args = null;
            if(queryData != null)
                args = new SQLCommandEventArgs(SQLCommandTypes.ExecuteQuery, CurrentCommand, context.QueryInfo);

            return EndStatement(args, queryData);
        }
        
        /// <summary>
        /// Builds a query on the base select with no key joins or aliases. Conditions in the same
        /// set become separate ANDed bracket groups, and a change of set inserts OR.
        /// </summary>
        private IDataReader EmitReversePriorityQuery(SQLBlockBuilder.StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            NewStatement();
            int i;
            int orLevel;
            OdbClassManager.OdbQueryInfo queryInfo = context.QueryInfo;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();

            //
            //Get parameters for query
            //
            if (queryInfo.IsProcedureQuery)
            {
                // For a procedure query, a zero row limit falls back to the query's own MaxRows,
                // and the conditions come from the query definition rather than the row.
                if (maxRows == 0)
                    maxRows = queryInfo.MaxRows;

                if (queryInfo.Conditions != null)
                    conditions.AddRange(queryInfo.Conditions);
            }
            else
            {
                // Sets start at 0 here, and $cond_or is read for every condition including the
                // first, because i starts at 1. A first condition flagged OR therefore lands in
                // set 1.
                orLevel = 0;
                for (i = 1; queryData.Table.Columns.Contains(string.Format("$cond_type{0}", i)); i++)
                {
                    OdbClassManager.QueryConditionInfo condInfo = new OdbClassManager.QueryConditionInfo();
                    conditions.Add(condInfo);
                    condInfo.Condition = new QueryConditionAttribute((QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[string.Format("$cond_type{0}", i)], true));
                    
                    if (i > 0 && (bool)queryData[string.Format("$cond_or{0}", i)])
                    {
                        orLevel++;
                    }

                    condInfo.Condition.ConditionSet = orLevel;
                    condInfo.Condition.ConditionField = (string)queryData[string.Format("$cond_property{0}", i)];
                }
            }

            //
            //Begin Statement
            //
            EmitBeginQuery(context, queryData, maxRows, groupName);

            //
            //Emit select
            //
            EmitSelect(context, conditions, maxRows, groupName);

            //
            //Emit where clause
            //
            bool limitEmited = EmitWhereLimit(maxRows);

            //
            //Emit conditions
            //
            orLevel = -1;
            // condNum numbers the conditions from 1 for EmitCondition's parameter lookup.
            int condNum = 0;
            foreach (OdbClassManager.QueryConditionInfo cond in conditions)
            {
                // orLevel is -1 only before the first condition, which opens two brackets after
                // WHERE, or after AND when EmitWhereLimit already wrote a WHERE. Trace for sets 0,
                // 0, 1: WHERE ( ( c1 ) AND ( c2 OR c3 ) ).
                if (orLevel == -1)
                {
                    if (limitEmited)
                    {
                        EmitText(" AND ( (");
                    }
                    else
                    {
                        EmitText(" WHERE ( (");
                    }
                }
                else if (cond.Condition.ConditionSet != orLevel)
                {
                    EmitText(" OR ");
                }
                else
                {
                    EmitText(" ) AND ( ");
                }

                orLevel = cond.Condition.ConditionSet;

                EmitCondition(cond.Condition, cond.Field, queryInfo, queryData, ++condNum);
            }
            // The two brackets are closed only if at least one condition was written.
            if (orLevel != -1)
            {
                EmitText(" ) ) ");
            }


            //
            //Add limit on non-MySql databases
            //
            EmitCustomWhere(context, limitEmited, queryData);

            //
            //Sorting
            //
            if (queryInfo.IsProcedureQuery)
            {
                // Procedure queries take ORDER BY from the query definition, others from $orderBy.
                if (queryInfo.OrderBy != null)
                {
                    EmitText(" ORDER BY ");
                    EmitText(queryInfo.OrderBy);
                }
            }
            else
            {
                string orderBy = (string)queryData["$orderBy"];
                if (!string.IsNullOrEmpty(orderBy))
                {
                    EmitText(" ORDER BY ");
                    EmitText(orderBy);
                }
            }

            //
            //Add limits
            //
            EmitEndQuery(context, queryData, maxRows, groupName);

            // As in the other emitters, the event arguments carry the built command into
            // EndStatement.
            return EndStatement(queryData != null ? new SQLCommandEventArgs(SQLCommandTypes.ExecuteQuery, CurrentCommand, queryInfo) : null, queryData);
        }
               
        #endregion

        #region Propery Emit Methods

        /// <summary>
        /// Writes SELECT and FROM with the main MetaData table aliased T1, one INNER JOIN per
        /// distinct Key condition, and one more join when sorting needs it. It switches the alias
        /// flags to steer EmitTableName, and needs _tempQueryData and the SetSorting results set
        /// beforehand.
        /// </summary>
        private void EmitGCSelect(SQLBlockBuilder.StmtContext context, List<OdbClassManager.QueryConditionInfo> conditions, int maxRows, string group)
        {   
            EmitText("SELECT ");
            if (maxRows > 0)
                EmitSelectMax(context, maxRows);
            // MetaData columns in the select list are written with the alias T<keyCount>, which is
            // T1 here.
            emitAsAlias = true;
            SelectTableList selectedTables = new SelectTableList();
            EmitSelectTable(context.QueryInfo, context.ClassInfo, context.ClassInfo, selectedTables, null, SelectDirection.None);
            // Related tables are written with their real names.
            emitAsAlias = false;
            EmitRelatedTables(context.QueryInfo, context.ClassInfo, selectedTables, group);
            EmitText("\n    FROM ");
            // The first MetaData table in FROM gets " AS T1"; EmitTableName then clears this flag
            // and turns alias mode on.
            emitWithAlias = true;

            EmitSelectFrom(context, selectedTables);
            // Alias mode is turned off again once FROM is written.
            emitAsAlias = false;
            
            bool begin = true;
            string lastKeyName = string.Empty;
            for (int i = 0; i < conditions.Count; i++)
            {
                OdbClassManager.QueryConditionInfo cond = conditions[i], next, prev;
                
                if (i > 0)
                    prev = conditions[i - 1];
                else
                    prev = null;

                if (i + 1 < conditions.Count)
                    next = conditions[i + 1];
                else
                    next = null;

                // Same skip rule as the condition loops: a repeated key between OR-set neighbours
                // gets no join, and the first key uses T1.
                if (cond.Condition.ConditionField == "Key")
                {
                    if(lastKeyName == (string)_tempQueryData[i * 4 + 3] && prev != null && prev.Condition.ConditionSet >= 0 && next != null && next.Condition.ConditionSet >= 0)
                    {
                        continue;
                    }
                    
                    lastKeyName = (string)_tempQueryData[i * 4 + 3];
                    
                    if (begin)
                    {
                        begin = false;
                    }
                    else
                    {
                        EmitJoin(context.ClassInfo);
                    }
                }
            }

            if (!string.IsNullOrEmpty(sortField))
            {
                // When the sort key is not among the Key conditions, an extra join is made and its
                // alias becomes sortIndex. For example, two distinct keys use T1 and T2, so the
                // sort join is T3.
                if (!isFilterSort)
                {
                    EmitJoin(context.ClassInfo);
                    sortIndex = keyCount;
                }
            }
        }
        
        /// <summary>
        /// Turns a comma-separated value string into a SQL list of items, each written as prefix
        /// plus the item in single quotes. Each item is trimmed, has its backslashes doubled,
        /// passes through the helper's single-quote regex, and then loses any outer quotes before
        /// being wrapped again.
        /// </summary>
        private static string ToInList(string values, string prefix)
        {
            string[] items = values.Split(',');
            for (int j = 0; j < items.Length; j++)
            {
                string item = items[j].Trim().Replace("\\", "\\\\");
                item = NolicsProvidersHelper.singleQuotesRegex.Replace(item, NolicsProvidersHelper.ReplaceSingleQuotes).Trim('\'');
                items[j] = prefix + "'" + item + "'";
            }
            return string.Join(",", items);
        }
        
        /// <summary>
        /// Adds the next MetaData alias. With keyCount becoming 3, it writes INNER JOIN with the
        /// table name, AS T3, and an ON clause matching T1 and T3 on Application, ContentID and
        /// LangID, so every alias holds rows of the same content item and language.
        /// </summary>
        private void EmitJoin(OdbClassManager.OdbClassInfo classInfo)
        {
            keyCount++;
            string tIndex = keyCount.ToString();

            EmitText(" INNER JOIN ");
            // Name-plus-alias mode makes EmitTableName write the real table name followed by " AS
            // T<keyCount>" when the class is MetaData.
            emitAsAlias = false;
            emitWithAlias = true;
            EmitTableName(classInfo);
            EmitText(" ON (T1.`Application` = T" + tIndex + ".`Application` AND T1.`ContentID` = T" + tIndex + ".`ContentID` AND T1.`LangID` = T" + tIndex + ".`LangID`)");
        }
        
        /// <summary>
        /// For the MetaData table, writes the alias T&lt;keyCount&gt; in alias mode, or the real
        /// name followed by " AS T&lt;keyCount&gt;" in with-alias mode. Writing the AS form
        /// switches to alias mode so later references use the alias. Other tables always get the
        /// base naming.
        /// </summary>
        protected override void EmitTableName(OdbClassManager.OdbClassInfo dbClassInfo)
        {
            if (emitAsAlias && dbClassInfo.ActualClass == typeof(MetaData))
            {
                EmitText("T");
                EmitText(keyCount.ToString());
            }
            else
            {
                base.EmitTableName(dbClassInfo);
                if (emitWithAlias && dbClassInfo.ActualClass == typeof(MetaData))
                {
                    EmitText(" AS T");
                    EmitText(keyCount.ToString());
                    emitWithAlias = false;
                    emitAsAlias = true;
                }
            }
        }
        
        /// <summary>
        /// Resets the per-query alias and sort state. Then, if $orderBy names a meta key of the
        /// provider's content manager, it decides which alias holds that key and which typed column
        /// to order by.
        /// </summary>
        private void SetSorting(List<OdbClassManager.QueryConditionInfo> conditions, DataRow queryData)
        {
            //
            //Each run of a batch starts without the aliases and the sorting of the run before
            //
            keyCount = 1;
            keyFields = 0;
            isFilterSort = false;
            sortCol = sortField = sortDir = null;

            //
            //Get sorting, if sorting not found, and paging query try using the keys to sort (managed from the editor're languages picker)
            //
            string orderBy = (string)queryData["$orderBy"];
             
            if (!string.IsNullOrEmpty(orderBy))
            {
                // Splits at the first space: Title DESC gives sortField Title and sortDir DESC.
                // With no space, sortDir stays null.
                sortField = orderBy.Trim();
                int iSpace = sortField.IndexOf(' ');
                if (iSpace > -1)
                {
                    sortDir = sortField.Substring(iSpace + 1);
                    sortField = sortField.Substring(0, iSpace);
                }

                var content = ContentManager.Providers[provider.Name];
                // An unknown key empties sortField and sortDir and leaves sortCol null, so the
                // query orders by the raw $orderBy text and adds no sort join or KeyValue filter.
                if (!content.MetaKeys.ContainsKey(sortField))
                {
                    sortField = string.Empty;
                    sortDir = string.Empty;
                    return;
                }

                IMetaInfo mi = null;
                keyFields = 0;
                // Key conditions are counted in order up to the one whose p<n> value equals the
                // sort key, and that count becomes sortIndex. Example: Key conditions naming A
                // then B, with sort key B, give keyFields 2 and sortIndex 2, meaning T2.
                for (int i = 0; i < conditions.Count; i++)
                {
                    OdbClassManager.QueryConditionInfo cond = conditions[i];
                    if (cond.Condition.ConditionField == "Key")
                    {
                        keyFields++;
                        string keyName = (string)queryData["p" + (i + 1)];
                        if (sortField == keyName)
                        {
                            isFilterSort = true;
                            sortIndex = keyFields;
                            mi = content.MetaKeys[sortField];

                            break;
                        }
                    }
                }

                // With no Key conditions at all, sorting reads T1 itself, which is later filtered
                // by KeyValue.
                if (keyFields == 0)
                {
                    isFilterSort = true;
                    sortIndex = 1;
                }

                if (mi == null)
                {
                    mi = content.MetaKeys[sortField];
                }

                // Value types other than these five leave sortCol null, so ORDER BY falls back to
                // the raw $orderBy text.
                switch (mi.ValueType)
                {
                    case MetaValueTypes.DateTime:
                        sortCol = "DateTimeValue";
                        break;
                    case MetaValueTypes.ShortText:
                        sortCol = "ShortText";
                        break;
                    case MetaValueTypes.LongText:
                        sortCol = "LongText";
                        break;
                    case MetaValueTypes.Integer:
                        sortCol = "IntegerValue";
                        break;
                    case MetaValueTypes.Float:
                        sortCol = "FloatValue";
                        break;
                }
            }
        }
        #endregion
    }
}
