// Stand-in for the Silverlight SDK's DataGrid (System.Windows.Controls.Data): rows from ItemsSource, one
// selected index, text columns bound by property path, and a cell edit that commits into the bound item.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Data
{
    public class Binding
    {
        public Binding(string path) { Path = path; }
        public string Path { get; set; }
        /// <summary>
        /// Path is read as one public property name, so a dotted path gives null here, unlike
        /// Silverlight's Binding, which follows nested paths.
        /// </summary>
        internal object Get(object item) { var p = item.GetType().GetProperty(Path); return p == null ? null : p.GetValue(item); }
    }
}

namespace System.Windows.Controls
{
    public enum DataGridEditAction { Cancel, Commit }
    public class DataGridCellEditEndedEventArgs : EventArgs
    {
        public DataGridCellEditEndedEventArgs(DataGridColumn column, DataGridEditAction editAction) { Column = column; EditAction = editAction; }
        public DataGridColumn Column { get; private set; }
        public DataGridEditAction EditAction { get; private set; }
    }

    public class DataGridColumn
    {
        public object Header { get; set; }
        public bool IsReadOnly { get; set; }
    }
    public class DataGridTextColumn : DataGridColumn { public System.Windows.Data.Binding Binding { get; set; } }

    public class DataGrid : Control
    {
        IEnumerable items;
        int selected = -1;
        public DataGrid() { Columns = new List<DataGridColumn>(); }
        public List<DataGridColumn> Columns { get; private set; }
        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<DataGridCellEditEndedEventArgs> CellEditEnded;

        public IEnumerable ItemsSource
        {
            get { return items; }
            set
            {
                if (items is INotifyCollectionChanged) ((INotifyCollectionChanged)items).CollectionChanged -= Items_CollectionChanged;
                items = value;
                if (items is INotifyCollectionChanged) ((INotifyCollectionChanged)items).CollectionChanged += Items_CollectionChanged;
                SelectedIndex = -1;
            }
        }

        internal List<object> Rows { get { return items == null ? new List<object>() : items.Cast<object>().ToList(); } }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                if (value < -1 || value >= Rows.Count) value = -1;
                if (value == selected) return;
                selected = value;
                var h = SelectionChanged;
                if (h != null) h(this, new SelectionChangedEventArgs());
            }
        }

        // The selected row keeps its selection when rows move around it; removing it clears the selection.
        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selected < 0) return;
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex == selected) SelectedIndex = -1;
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex < selected) selected--;
            else if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex <= selected) selected++;
            else if (e.Action == NotifyCollectionChangedAction.Reset) SelectedIndex = -1;
        }

        internal IEnumerable<string> Cells(object row)
        {
            return Columns.OfType<DataGridTextColumn>().Select(c => Convert.ToString(c.Binding.Get(row)));
        }

        /// <summary>What a user's edit of one cell does: the text goes into the bound property, then the edit is committed.</summary>
        internal bool EditCell(int row, int column, string text)
        {
            var col = column >= 0 && column < Columns.Count ? Columns[column] as DataGridTextColumn : null;
            if (col == null || col.IsReadOnly || row < 0 || row >= Rows.Count) return false;
            SelectedIndex = row;
            // The text is stored as a string with no type conversion, so a bound property of
            // another type makes SetValue throw, unlike Silverlight's binding, which converts the
            // text.
            Rows[row].GetType().GetProperty(col.Binding.Path).SetValue(Rows[row], text);
            var h = CellEditEnded;
            if (h != null) h(this, new DataGridCellEditEndedEventArgs(col, DataGridEditAction.Commit));
            return true;
        }
    }
}
