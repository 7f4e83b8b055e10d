// Stand-in for Telerik's RadGridView and its columns, which no package registry serves. It is a
// WPF DataGrid with the members the program calls: columns found by position or UniqueName,
// column filters, rows inserted through AddingNewDataItem (Insert key), the edit, delete and
// export events, and an ExcelML export of the rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    public class RadGridView : DataGrid
    {
        private object insertedItem;

        public RadGridView()
        {
            // New rows come only through AddingNewDataItem, so Items holds nothing but data items.
            CanUserAddRows = false;
            Columns = new GridViewColumnCollection();
            Columns.CollectionChanged += Columns_CollectionChanged;
            FilterDescriptors = new FilterDescriptorCollection(this);
        }

        public new GridViewColumnCollection Columns { get; }

        public FilterDescriptorCollection FilterDescriptors { get; private set; }

        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<GridViewDeletingEventArgs> Deleting;
        public event EventHandler<GridViewDeletedEventArgs> Deleted;
        public event EventHandler<GridViewElementExportingEventArgs> ElementExporting;

        public GridViewRow GetRowForItem(object item)
        {
            return ItemContainerGenerator.ContainerFromItem(item) as GridViewRow;
        }

        /// <summary>
        /// Writes the rows as an ExcelML (SpreadsheetML) workbook: the column headers first when
        /// asked for, then one row per item. Columns whose ElementExporting is cancelled are left
        /// out.
        /// </summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            // This stub writes ExcelML whatever options.Format holds and ignores ShowColumnFooters
            // and ShowGroupFooters, whereas Telerik's Export also writes other formats and honours
            // the footer options.
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            List<GridViewColumn> exported = Columns.Where(column =>
            {
                // Here ElementExporting is raised once per column, before any row is written, with
                // the column as Context; Telerik raises it for each exported element, such as
                // every header and cell.
                GridViewElementExportingEventArgs args = new GridViewElementExportingEventArgs(column);
                if (ElementExporting != null) ElementExporting(this, args);
                return !args.Cancel;
            }).ToList();

            XElement table = new XElement(ss + "Table");
            if (options.ShowColumnHeaders)
                table.Add(ExportRow(ss, exported.Select(column => column.Header)));
            foreach (object item in Items)
                table.Add(ExportRow(ss, exported.Select(column => column.GetCellValue(item))));

            new XDocument(new XElement(ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ss),
                new XElement(ss + "Worksheet", new XAttribute(ss + "Name", "Sheet1"), table))).Save(stream);
        }

        private static XElement ExportRow(XNamespace ss, IEnumerable<object> values)
        {
            return new XElement(ss + "Row", values.Select(value =>
                new XElement(ss + "Cell", new XElement(ss + "Data",
                    new XAttribute(ss + "Type", IsNumber(value) ? "Number" : "String"),
                    value))));
        }

        private static bool IsNumber(object value)
        {
            TypeCode code = Convert.GetTypeCode(value);
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        /// <summary>
        /// Shows the items that pass every column filter, unless the filters are suspended.
        /// </summary>
        internal void ApplyFilters()
        {
            if (!FilterDescriptors.IsSuspended)
                Items.Filter = Columns.Any(column => column.IsFiltered) ? item => Columns.All(column => column.Passes(item)) : (Predicate<object>)null;
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.Columns.Clear();
            foreach (GridViewColumn column in Columns)
            {
                column.Owner = this;
                base.Columns.Add(column);
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            // A query result is copied into a list, so that its rows can be edited in place.
            if (newValue != null && !(newValue is IList))
            {
                // This stub replaces a sequence that is not a list with a copy, so rows inserted
                // or deleted change the copy and not the bound source; Telerik's RadGridView keeps
                // ItemsSource as it was set.
                SetCurrentValue(ItemsSourceProperty, newValue.Cast<object>().ToList());
                return;
            }
            base.OnItemsSourceChanged(oldValue, newValue);
            ApplyFilters();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            IList rows = ItemsSource as IList;
            if (e.Key == Key.Insert && AddingNewDataItem != null && rows != null)
            {
                GridViewAddingNewEventArgs args = new GridViewAddingNewEventArgs();
                AddingNewDataItem(this, args);
                if (args.NewObject != null)
                {
                    insertedItem = args.NewObject;
                    rows.Add(insertedItem);
                    CurrentCell = new DataGridCellInfo(insertedItem, CurrentColumn ?? Columns.FirstOrDefault());
                    BeginEdit();
                }
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            if (e.Cancel) return;
            bool cancelled = e.EditAction == DataGridEditAction.Cancel;
            if (RowEditEnded != null)
                RowEditEnded(this, new GridViewRowEditEndedEventArgs((GridViewRow)e.Row, cancelled ? GridViewEditAction.Cancel : GridViewEditAction.Commit));
            // A cancelled insert takes the new row out again.
            if (cancelled && e.Row.Item == insertedItem && ItemsSource is IList)
            {
                object item = insertedItem;
                Dispatcher.BeginInvoke(new Action(() => ((IList)ItemsSource).Remove(item)));
            }
            insertedItem = null;
        }

        protected override void OnExecutedDelete(ExecutedRoutedEventArgs e)
        {
            List<object> items = SelectedItems.Cast<object>().ToList();
            GridViewDeletingEventArgs deleting = new GridViewDeletingEventArgs();
            if (Deleting != null) Deleting(this, deleting);
            if (deleting.Cancel)
            {
                e.Handled = true;
                return;
            }
            base.OnExecutedDelete(e);
            if (Deleted != null) Deleted(this, new GridViewDeletedEventArgs(items));
        }
    }

    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        public GridViewColumn this[string uniqueName]
        {
            get { return this.FirstOrDefault(column => column.UniqueName == uniqueName); }
        }
    }

    /// <summary>
    /// A column shown through its CellTemplate.
    /// </summary>
    public class GridViewColumn : DataGridTemplateColumn
    {
        public GridViewColumn()
        {
            ColumnFilterDescriptor = new ColumnFilterDescriptor(this);
        }

        public string UniqueName { get; set; }

        public IColumnFilterDescriptor ColumnFilterDescriptor { get; private set; }

        internal RadGridView Owner { get; set; }

        /// <summary>
        /// The value this column holds for an item; a template column has none.
        /// </summary>
        internal virtual object GetCellValue(object item)
        {
            return null;
        }

        internal bool IsFiltered
        {
            get { return ColumnFilterDescriptor.FieldFilter.Filter1.Value != null; }
        }

        internal bool Passes(object item)
        {
            return ColumnFilterDescriptor.FieldFilter.Filter1.Matches(GetCellValue(item));
        }
    }

    /// <summary>
    /// A column showing the member that DataMemberBinding names, as text that can be edited.
    /// </summary>
    public class GridViewDataColumn : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }

        internal override object GetCellValue(object item)
        {
            object value = item;
            foreach (string member in DataMemberBinding.Path.Path.Split('.'))
            {
                value = value == null ? null : value.GetType().GetProperty(member).GetValue(value, null);
            }
            return value;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            TextBlock text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, DataMemberBinding);
            return text;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            TextBox box = new TextBox();
            box.SetBinding(TextBox.TextProperty, DataMemberBinding);
            return box;
        }
    }

    public enum ExportFormat
    {
        ExcelML,
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }
        public bool ShowColumnHeaders { get; set; }
        public bool ShowColumnFooters { get; set; }
        public bool ShowGroupFooters { get; set; }
    }
}
