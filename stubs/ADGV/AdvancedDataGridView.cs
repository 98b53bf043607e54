// Stand-in for Zuby.ADGV.AdvancedDataGridView: a DataGridView whose column headers, while
// FilterAndSortEnabled is on, open a menu (right click) to sort by the column or to keep only the
// checked values; the resulting sort and filter strings are raised as events and applied to the
// grid's BindingSource, unless a handler cancels them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zuby.ADGV
{
    public class FilterEventArgs : EventArgs
    {
        public string FilterString { get; set; }
        public bool Cancel { get; set; }
    }

    public class SortEventArgs : EventArgs
    {
        public string SortString { get; set; }
        public bool Cancel { get; set; }
    }

    public class AdvancedDataGridView : DataGridView
    {
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "ADGVSortTextASC", "Sort A to Z" },
            { "ADGVSortTextDESC", "Sort Z to A" },
            { "ADGVClearSort", "Clear sort" },
            { "ADGVClearFilter", "Clear filter" },
            { "ADGVButtonFilter", "Filter" },
            { "ADGVNodeSelectAll", "(Select All)" },
            { "ADGVNodeSelectEmpty", "(Blanks)" },
        };

        private bool _filterAndSortEnabled;
        private readonly Dictionary<string, string> _filters = new Dictionary<string, string>();

        public AdvancedDataGridView()
        {
            ColumnHeaderMouseClick += OnHeaderClick;
        }

        /// <summary>Replaces the menu captions with the given texts (keys such as "ADGVClearFilter").</summary>
        public static void SetTranslations(IDictionary<string, string> translations)
        {
            if (translations == null) return;
            foreach (var kv in translations) Translations[kv.Key] = kv.Value;
        }

        private static string T(string key) => Translations.TryGetValue(key, out var s) ? s : key;

        public bool FilterAndSortEnabled
        {
            get => _filterAndSortEnabled;
            set
            {
                _filterAndSortEnabled = value;
                foreach (DataGridViewColumn c in Columns)
                    c.SortMode = value ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.Automatic;
            }
        }

        public string FilterString { get; private set; } = "";
        public string SortString { get; private set; } = "";

        public event EventHandler<FilterEventArgs> FilterStringChanged;
        public event EventHandler<SortEventArgs> SortStringChanged;

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            base.OnColumnAdded(e);
            if (_filterAndSortEnabled) e.Column.SortMode = DataGridViewColumnSortMode.Programmatic;
        }

        private void OnHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only a right click on a column header opens the menu here, whereas the Zuby.ADGV
            // control opens it from a drop-down button it draws in each filterable column header.
            if (!_filterAndSortEnabled || e.ColumnIndex < 0 || e.Button != MouseButtons.Right) return;
            var column = Columns[e.ColumnIndex];
            var rect = GetCellDisplayRectangle(e.ColumnIndex, -1, false);
            BuildMenu(column).Show(this, rect.Left + e.X, rect.Top + e.Y);
        }

        /// <summary>The header menu of one column: sort items, the checked value list and the filter buttons.</summary>
        internal ContextMenuStrip BuildMenu(DataGridViewColumn column)
        {
            // The menu holds only sort items and a flat list of checkable values, whereas the
            // Zuby.ADGV menu also offers custom filter dialogs for text, number and date columns.
            var menu = new ContextMenuStrip();
            string field = FieldOf(column);
            menu.Items.Add(T("ADGVSortTextASC"), null, (s, e) => ApplySort("[" + field + "] ASC"));
            menu.Items.Add(T("ADGVSortTextDESC"), null, (s, e) => ApplySort("[" + field + "] DESC"));
            menu.Items.Add(T("ADGVClearSort"), null, (s, e) => ApplySort(""));
            menu.Items.Add(new ToolStripSeparator());

            var values = Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => Convert.ToString(r.Cells[column.Index].Value, CultureInfo.InvariantCulture) ?? "")
                .Distinct().OrderBy(v => v, StringComparer.CurrentCulture).ToList();
            var all = new ToolStripMenuItem(T("ADGVNodeSelectAll")) { CheckOnClick = true, Checked = true };
            menu.Items.Add(all);
            var items = new List<ToolStripMenuItem>();
            foreach (var v in values)
            {
                var item = new ToolStripMenuItem(v.Length == 0 ? T("ADGVNodeSelectEmpty") : v) { CheckOnClick = true, Checked = true, Tag = v };
                items.Add(item);
                menu.Items.Add(item);
            }
            all.CheckedChanged += (s, e) => { foreach (var i in items) i.Checked = all.Checked; };
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("ADGVButtonFilter"), null, (s, e) =>
            {
                var kept = items.Where(i => i.Checked).Select(i => (string)i.Tag).ToList();
                if (kept.Count == items.Count) _filters.Remove(field);
                else _filters[field] = "(Convert([" + field + "], 'System.String') IN (" +
                                       string.Join(", ", kept.Select(v => "'" + v.Replace("'", "''") + "'")) + "))";
                ApplyFilter();
            });
            menu.Items.Add(T("ADGVClearFilter"), null, (s, e) => { _filters.Remove(field); ApplyFilter(); });
            // checking values keeps the menu open; the filter and sort items close it
            menu.Closing += (s, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && menu.Items.OfType<ToolStripMenuItem>().Any(i => i.Selected && i.CheckOnClick)) e.Cancel = true; };
            return menu;
        }

        private static string FieldOf(DataGridViewColumn column) =>
            string.IsNullOrEmpty(column.DataPropertyName) ? column.Name : column.DataPropertyName;

        private void ApplyFilter()
        {
            var args = new FilterEventArgs { FilterString = string.Join(" AND ", _filters.Values) };
            FilterString = args.FilterString;
            FilterStringChanged?.Invoke(this, args);
            if (!args.Cancel && DataSource is BindingSource bs) bs.Filter = args.FilterString;
        }

        private void ApplySort(string sort)
        {
            var args = new SortEventArgs { SortString = sort };
            SortString = sort;
            SortStringChanged?.Invoke(this, args);
            if (!args.Cancel && DataSource is BindingSource bs) bs.Sort = args.SortString;
        }
    }
}
