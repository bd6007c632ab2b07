namespace Telerik.DBMetaData
{
    /// <summary>
    /// Marks a query class whose conditions are joined with OR binding tighter than AND.
    /// </summary>
    public interface IReverseConditionPriority
    {
    }
}
