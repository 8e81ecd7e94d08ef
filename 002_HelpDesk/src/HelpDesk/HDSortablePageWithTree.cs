namespace HelpDesk
{
    /// <summary>
    /// Base class for sortable pages that show the category and section tree beside the table
    /// </summary>
    public class HDSortablePageWithTree : HDSortablePage
    {
    }
}
