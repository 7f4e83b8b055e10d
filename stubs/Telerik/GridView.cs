// Stand-in for the parts of Telerik's GridView namespace that the program uses, which no package
// registry serves: the row container, the grid's event arguments and the column filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : DataGridRow
    {
    }

    public enum GridViewEditAction
    {
        Commit,
        Cancel,
    }

    public class GridViewAddingNewEventArgs : EventArgs
    {
        /// <summary>
        /// The item that the handler supplies for the new row.
        /// </summary>
        public object NewObject { get; set; }
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewRowEditEndedEventArgs(GridViewRow row, GridViewEditAction editAction)
        {
            Row = row;
            EditAction = editAction;
        }

        public GridViewRow Row { get; private set; }
        public GridViewEditAction EditAction { get; private set; }
    }

    public class GridViewDeletingEventArgs : CancelEventArgs
    {
    }

    public class GridViewDeletedEventArgs : EventArgs
    {
        public GridViewDeletedEventArgs(IEnumerable<object> items)
        {
            Items = items;
        }

        public IEnumerable<object> Items { get; private set; }
    }

    public class GridViewElementExportingEventArgs : CancelEventArgs
    {
        public GridViewElementExportingEventArgs(object context)
        {
            Context = context;
        }

        /// <summary>
        /// The column being exported.
        /// </summary>
        public object Context { get; private set; }
    }

    public interface IColumnFilterDescriptor
    {
        FieldFilterDescriptor FieldFilter { get; }
        void SuspendNotifications();
        void ResumeNotifications();
    }

    /// <summary>
    /// Changes to the filter take effect when notifications resume.
    /// </summary>
    internal class ColumnFilterDescriptor : IColumnFilterDescriptor
    {
        private readonly GridViewColumn column;

        internal ColumnFilterDescriptor(GridViewColumn column)
        {
            this.column = column;
            FieldFilter = new FieldFilterDescriptor();
        }

        public FieldFilterDescriptor FieldFilter { get; private set; }

        public void SuspendNotifications()
        {
        }

        public void ResumeNotifications()
        {
            if (column.Owner != null) column.Owner.ApplyFilters();
        }
    }

    public class FieldFilterDescriptor
    {
        public FieldFilterDescriptor()
        {
            Filter1 = new OperatorValueFilterDescriptor();
        }

        public OperatorValueFilterDescriptor Filter1 { get; private set; }
    }

    /// <summary>
    /// Compares a cell's value with Value; with no Value every cell passes.
    /// </summary>
    public class OperatorValueFilterDescriptor
    {
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }

        internal bool Matches(object cellValue)
        {
            if (Value == null) return true;
            if (cellValue == null) return false;
            // IsGreaterThanOrEqualTo is the only operator.
            return Comparer.Default.Compare(Convert.ChangeType(cellValue, Value.GetType()), Value) >= 0;
        }
    }
}
