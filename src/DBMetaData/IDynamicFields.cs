namespace Telerik.DBMetaData
{
    /// <summary>
    /// Marks a query class whose parent condition (<c>CntPrntID</c>) may be a comma list of parents.
    /// </summary>
    public interface IDynamicFields
    {
    }
}
