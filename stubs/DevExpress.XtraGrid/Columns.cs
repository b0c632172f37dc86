// Stand-in for DevExpress.XtraGrid.Columns (DevExpress WinForms, not served): GridColumn and the
// view's column collection.
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid.Columns
{
    public class GridColumn : Component
    {
        public string Caption { get; set; } = "";
        public RepositoryItem ColumnEdit { get; set; }
        public string FieldName { get; set; } = "";
        public string Name { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; } = -1;
        public int Width { get; set; } = 75;
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
    }

    /// <summary>
    /// Only AllowEdit is kept here, while DevExpress's OptionsColumn also has column options such
    /// as AllowSort and ReadOnly.
    /// </summary>
    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
    }

    /// <summary>The view's columns; a change lays the grid's columns out again.</summary>
    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly GridView view;

        internal GridColumnCollection(GridView view)
        {
            this.view = view;
        }

        public void AddRange(GridColumn[] columns)
        {
            foreach (GridColumn column in columns)
                base.InsertItem(Count, column);
            view.Apply();
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            base.InsertItem(index, item);
            view.Apply();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            view.Apply();
        }
    }
}
