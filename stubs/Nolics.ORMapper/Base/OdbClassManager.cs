// A small stand-in for the object-relational mapper, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nolics.ORMapper.Exceptions;

namespace Nolics.ORMapper.Base
{
    /// <summary>
    /// Reads the mapping of persistent classes and queries from their attributes.
    /// </summary>
    public static class OdbClassManager
    {
        private static readonly Dictionary<Type, OdbClassInfo> classes = new Dictionary<Type, OdbClassInfo>();
        private static readonly Dictionary<string, OdbQueryInfo> queries = new Dictionary<string, OdbQueryInfo>();

        /// <summary>
        /// The query whose class has the given name, from the loaded assemblies.
        /// </summary>
        public static OdbQueryInfo GetQueryInfo(string name, bool mustExist)
        {
            lock (queries)
            {
                OdbQueryInfo info;
                if (!queries.TryGetValue(name, out info))
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetTypes())
                        .FirstOrDefault(t => t.Name == name && t.IsDefined(typeof(QueryAttribute), true));
                    if (type == null)
                    {
                        if (mustExist)
                        {
                            throw new MetadataException("Unknown query {0}", new object[] { name });
                        }
                        return null;
                    }
                    info = new OdbQueryInfo(type);
                    queries[name] = info;
                }
                return info;
            }
        }

        /// <summary>
        /// The mapping of a persistent class.
        /// </summary>
        public static OdbClassInfo GetClassInfo(Type type, bool mustExist)
        {
            lock (classes)
            {
                OdbClassInfo info;
                if (!classes.TryGetValue(type, out info))
                {
                    if (!IsPersistent(type))
                    {
                        if (mustExist)
                        {
                            throw new MetadataException("{0} is no persistent class", new object[] { type.Name });
                        }
                        return null;
                    }
                    info = new OdbClassInfo(type);
                    classes[type] = info;
                }
                return info;
            }
        }

        /// <summary>
        /// The persistent classes directly derived from a persistent class.
        /// </summary>
        public static List<OdbClassInfo> GetChildClassInfo(Type type)
        {
            return type.Assembly.GetTypes().Where(t => t.BaseType == type && IsPersistent(t)).Select(t => GetClassInfo(t, true)).ToList();
        }

        private static bool IsPersistent(Type type)
        {
            return type != null && !type.IsDefined(typeof(QueryAttribute), true)
                && type.GetProperties().Any(p => p.IsDefined(typeof(FieldValueAttribute), true));
        }

        private static List<FieldValueAttribute> DeclaredFields(Type type)
        {
            List<FieldValueAttribute> fields = new List<FieldValueAttribute>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                FieldValueAttribute field = property.GetCustomAttribute<FieldValueAttribute>(true);
                if (field != null)
                {
                    field.Property = property;
                    fields.Add(field);
                }
            }
            return fields;
        }

        /// <summary>
        /// The mapping of a persistent class: a table with the columns that the class declares.
        /// </summary>
        public class OdbClassInfo
        {
            internal OdbClassInfo(Type type)
            {
                ActualClass = type;
                DeclaredFields = OdbClassManager.DeclaredFields(type);
                Parent = IsPersistent(type.BaseType) ? GetClassInfo(type.BaseType, true) : null;
                BaseClass = Parent == null ? type : Parent.BaseClass;
                AllFields = (Parent == null ? new List<FieldValueAttribute>() : Parent.AllFields).Concat(DeclaredFields).ToList();
            }

            public Type ActualClass { get; private set; }

            /// <summary>The root class of the hierarchy.</summary>
            public Type BaseClass { get; private set; }

            public OdbClassInfo Parent { get; private set; }

            /// <summary>The fields that the class declares, each a column of its table.</summary>
            public List<FieldValueAttribute> DeclaredFields { get; private set; }

            /// <summary>The fields that the class declares and inherits.</summary>
            public List<FieldValueAttribute> AllFields { get; private set; }

            /// <summary>The key fields, declared on the root class.</summary>
            public IEnumerable<FieldValueAttribute> KeyFields
            {
                get { return AllFields.Where(f => f.Key); }
            }

            /// <summary>The class of the hierarchy whose table holds the field.</summary>
            public OdbClassInfo DeclaringClass(FieldValueAttribute field)
            {
                OdbClassInfo info = this;
                while (!info.DeclaredFields.Contains(field))
                {
                    info = info.Parent;
                }
                return info;
            }

            internal FieldValueAttribute Field(string propertyName)
            {
                FieldValueAttribute field = AllFields.FirstOrDefault(f => f.Property.Name == propertyName);
                if (field == null)
                {
                    throw new MetadataException("{0} has no field {1}", new object[] { ActualClass.Name, propertyName });
                }
                return field;
            }
        }

        /// <summary>
        /// The mapping of a query class.
        /// </summary>
        public class OdbQueryInfo
        {
            internal OdbQueryInfo(Type type)
            {
                QueryAttribute query = type.GetCustomAttribute<QueryAttribute>(true);
                QueryClass = type;
                ClassInfo = GetClassInfo(query.PersistentClass, true);
                MaxRows = query.MaxRows;
                OrderBy = query.OrderBy;
                QueryGroup = query.Group;
                IsHistory = query.IsHistory;
                Procedure = query.Procedure;
                Parameters = OdbClassManager.DeclaredFields(type);
                Conditions = new List<QueryConditionInfo>();
                foreach (FieldValueAttribute parameter in Parameters)
                {
                    QueryConditionAttribute condition = parameter.Property.GetCustomAttribute<QueryConditionAttribute>(true);
                    if (condition != null)
                    {
                        Conditions.Add(new QueryConditionInfo { Condition = condition, Field = parameter });
                    }
                }
            }

            public Type QueryClass { get; private set; }

            /// <summary>The persistent class that the query retrieves.</summary>
            public OdbClassInfo ClassInfo { get; private set; }

            /// <summary>True when the query class declares its own conditions.</summary>
            public bool IsProcedureQuery
            {
                get { return Conditions.Count > 0; }
            }

            public int MaxRows { get; private set; }

            public List<QueryConditionInfo> Conditions { get; private set; }

            public string OrderBy { get; private set; }

            public string QueryGroup { get; private set; }

            public bool IsHistory { get; private set; }

            /// <summary>The stored procedure that runs the query, or null.</summary>
            public string Procedure { get; private set; }

            /// <summary>The query's parameters, in the order the query class declares them.</summary>
            public List<FieldValueAttribute> Parameters { get; private set; }
        }

        /// <summary>
        /// A condition of a query, with the query parameter that holds its value, if any.
        /// </summary>
        public class QueryConditionInfo
        {
            public QueryConditionAttribute Condition { get; set; }

            public FieldValueAttribute Field { get; set; }
        }
    }
}
