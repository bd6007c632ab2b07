using System;
using System.Collections.Generic;

namespace Telerik.DBMetaData
{
    /// <summary>
    /// Marks a meta-data query class; a quoted list given for one of the <see cref="Fields"/> becomes an IN list.
    /// </summary>
    public interface IDynamicINFields
    {
        /// <summary>
        /// The fields whose conditions may hold a list of values, with their types.
        /// </summary>
        Dictionary<string, Type> Fields { get; set; }
    }
}
