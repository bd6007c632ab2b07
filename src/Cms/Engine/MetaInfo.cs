namespace Telerik.Cms.Engine
{
    /// <summary>
    /// The kinds of value a meta key holds; each has its own column in the meta-data table.
    /// </summary>
    public enum MetaValueTypes
    {
        ShortText,
        LongText,
        DateTime,
        Integer,
        Float
    }

    /// <summary>
    /// Describes a meta key.
    /// </summary>
    public interface IMetaInfo
    {
        /// <summary>
        /// The kind of value the key holds.
        /// </summary>
        MetaValueTypes ValueType { get; }
    }

    /// <summary>
    /// A meta key registered in <see cref="ContentManager.MetaKeys"/>.
    /// </summary>
    public class MetaInfo : IMetaInfo
    {
        public MetaInfo(MetaValueTypes valueType)
        {
            ValueType = valueType;
        }

        /// <seealso cref="IMetaInfo" />
        public MetaValueTypes ValueType { get; private set; }
    }
}
