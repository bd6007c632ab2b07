using System.Collections.Generic;

namespace Telerik.Cms.Engine
{
    /// <summary>
    /// The content engine's manager of one content provider, with the meta keys it knows.
    /// </summary>
    public class ContentManager
    {
        /// <summary>
        /// The managers by the name of their provider.
        /// </summary>
        public static Dictionary<string, ContentManager> Providers = new Dictionary<string, ContentManager>();

        /// <summary>
        /// The meta keys of the provider's content, by name.
        /// </summary>
        public Dictionary<string, IMetaInfo> MetaKeys = new Dictionary<string, IMetaInfo>();
    }
}
