// Stand-in for the parts of Telerik's data namespace that the program uses, which no package
// registry serves: the filter operator and the grid's filter collection.
using Telerik.Windows.Controls;

namespace Telerik.Windows.Data
{
    public enum FilterOperator
    {
        IsGreaterThanOrEqualTo,
    }

    /// <summary>
    /// While suspended, filter changes wait; resuming applies them all to the grid.
    /// </summary>
    public class FilterDescriptorCollection
    {
        private readonly RadGridView grid;

        internal FilterDescriptorCollection(RadGridView grid)
        {
            this.grid = grid;
        }

        internal bool IsSuspended { get; private set; }

        public void SuspendNotifications()
        {
            IsSuspended = true;
        }

        public void ResumeNotifications()
        {
            IsSuspended = false;
            grid.ApplyFilters();
        }
    }
}
