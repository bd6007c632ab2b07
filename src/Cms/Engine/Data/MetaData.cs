using System;

using Nolics.ORMapper.Base;

namespace Telerik.Cms.Engine.Data
{
    /// <summary>
    /// One meta key's value of a content item in one language; its table is created by MetaData.sql.
    /// </summary>
    public class MetaData
    {
        [FieldValue(Key = true)]
        public string Application { get; set; }

        [FieldValue(Key = true)]
        public Guid ContentID { get; set; }

        [FieldValue(Key = true)]
        public int LangID { get; set; }

        [FieldValue("KeyValue", Key = true)]
        public string Key { get; set; }

        [FieldValue]
        public Guid CntPrntID { get; set; }

        [FieldValue]
        public string ShortText { get; set; }

        [FieldValue]
        public string LongText { get; set; }

        [FieldValue]
        public int IntegerValue { get; set; }

        [FieldValue]
        public double FloatValue { get; set; }

        [FieldValue]
        public DateTime DateTimeValue { get; set; }
    }
}
