// A small stand-in for the object-relational mapper, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Nolics.ORMapper.Base
{
    /// <summary>
    /// Marks a persistent property (a column) of a persistent class, or a parameter of a query.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldValueAttribute : Attribute
    {
        public FieldValueAttribute()
        {
        }

        public FieldValueAttribute(string name)
        {
            Name = name;
        }

        /// <summary>The column's name, when it differs from the property's.</summary>
        public string Name { get; set; }

        /// <summary>Marks a key column; declared on the root class of a hierarchy.</summary>
        public bool Key { get; set; }

        internal PropertyInfo Property { get; set; }

        /// <summary>The column's name.</summary>
        public string EffectiveFieldName
        {
            get { return Name ?? Property.Name; }
        }
    }

    /// <summary>
    /// Marks a property that links to another persistent class; its column holds the target's key.
    /// </summary>
    public class LinkToAttribute : FieldValueAttribute
    {
        /// <summary>Selects the linked object with the linking one.</summary>
        public bool NonLazy { get; set; }

        /// <summary>The groups of queries that select the linked object.</summary>
        public string[] Groups { get; set; }

        /// <summary>The linked persistent class.</summary>
        public Type PropertyType
        {
            get { return Property.PropertyType; }
        }

        public bool BelongToGroup(string group)
        {
            return Groups != null && Array.IndexOf(Groups, group) >= 0;
        }
    }

    /// <summary>
    /// Marks a class as a query that retrieves objects of a persistent class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class QueryAttribute : Attribute
    {
        public QueryAttribute(Type persistentClass)
        {
            PersistentClass = persistentClass;
        }

        public Type PersistentClass { get; private set; }

        public int MaxRows { get; set; }

        public string OrderBy { get; set; }

        public string Group { get; set; }

        public bool IsHistory { get; set; }

        /// <summary>The stored procedure that runs the query, if any.</summary>
        public string Procedure { get; set; }
    }

    /// <summary>
    /// The comparisons of a query condition, in the order of <see cref="QueryConditionAttribute.Operators"/>.
    /// </summary>
    public enum QueryCondition
    {
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Like
    }

    /// <summary>
    /// A condition of a query: a comparison of a property path of the persistent class with a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class QueryConditionAttribute : Attribute
    {
        internal static readonly string[] Operators = { "=", "<>", "<", "<=", ">", ">=", "LIKE" };

        public QueryConditionAttribute(QueryCondition condition)
        {
            Condition = condition;
        }

        public QueryCondition Condition { get; private set; }

        /// <summary>Conditions of one set are joined with AND, the sets with OR.</summary>
        public int ConditionSet { get; set; }

        /// <summary>The property path, such as <c>Name</c> or <c>Author.Name</c>.</summary>
        public string ConditionField { get; set; }

        /// <summary>The class at the end of the property path.</summary>
        public OdbClassManager.OdbClassInfo TargetClass(OdbClassManager.OdbClassInfo classInfo)
        {
            OdbClassManager.OdbClassInfo target;
            Walk(classInfo, null, out target);
            return target;
        }

        /// <summary>The field at the end of the property path.</summary>
        public FieldValueAttribute ConditionFieldInfo(OdbClassManager.OdbClassInfo classInfo)
        {
            OdbClassManager.OdbClassInfo target;
            return Walk(classInfo, null, out target);
        }

        /// <summary>The links along the property path.</summary>
        public List<LinkToAttribute> ConditionFieldLinks(OdbClassManager.OdbClassInfo classInfo)
        {
            List<LinkToAttribute> links = new List<LinkToAttribute>();
            OdbClassManager.OdbClassInfo target;
            Walk(classInfo, links, out target);
            return links;
        }

        private FieldValueAttribute Walk(OdbClassManager.OdbClassInfo classInfo, List<LinkToAttribute> links, out OdbClassManager.OdbClassInfo target)
        {
            string[] path = ConditionField.Split('.');
            for (int i = 0; i < path.Length - 1; i++)
            {
                LinkToAttribute link = (LinkToAttribute)classInfo.Field(path[i]);
                if (links != null)
                {
                    links.Add(link);
                }
                classInfo = OdbClassManager.GetClassInfo(link.PropertyType, true);
            }
            target = classInfo;
            return classInfo.Field(path[path.Length - 1]);
        }
    }
}
