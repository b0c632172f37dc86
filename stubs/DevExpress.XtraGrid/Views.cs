// Stand-in for DevExpress.XtraGrid.Views (DevExpress WinForms, not served): BaseView and GridView
// with their options and events. The view lays its visible columns out on the GridControl's
// DataGridView (a check-box column for a RepositoryItemCheckEdit) and turns the grid's
// current-row and cell-value changes into FocusedRowChanged and CellValueChanged.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowButtonModeEnum { Default, ShowOnlyInEditor }

    public abstract class BaseView : Component, ISupportInitialize
    {
        private GridControl gridControl;
        private int initCount;

        public string Name { get; set; }

        public GridControl GridControl
        {
            get => gridControl;
            set
            {
                if (gridControl == value)
                    return;
                if (gridControl != null)
                    Detach(gridControl);
                gridControl = value;
                if (value != null)
                    Attach(value);
                Apply();
            }
        }

        protected bool IsInitializing => initCount > 0;

        public void BeginInit()
        {
            initCount++;
        }

        public void EndInit()
        {
            if (initCount > 0 && --initCount == 0)
                Apply();
        }

        protected internal abstract void Apply();

        protected abstract void Attach(GridControl grid);

        protected abstract void Detach(GridControl grid);
    }

    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }

        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value)
        {
            RowHandle = rowHandle;
            Column = column;
            Value = value;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>
    /// Only two editing modes exist here, and Apply never reads EditingMode; DevExpress also has
    /// edit-form modes such as EditForm, which open a separate form for the row.
    /// </summary>
    public enum GridEditingMode { Default, Inplace }

    public class GridOptionsBehavior
    {
        public DefaultBoolean AllowAddRows { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean AllowDeleteRows { get; set; } = DefaultBoolean.Default;
        public bool AutoPopulateColumns { get; set; } = true;
        public GridEditingMode EditingMode { get; set; }
        public EditorShowMode EditorShowMode { get; set; }
    }

    public class GridOptionsView
    {
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        /// <summary>
        /// ShowButtonMode and ShowGroupPanel are stored but nothing in this stub reads them, so no
        /// group panel is ever shown, unlike DevExpress, where ShowGroupPanel controls the panel
        /// above the grid.
        /// </summary>
        public bool ShowGroupPanel { get; set; } = true;
    }

    /// <summary>Row handles are the grid's row indexes.</summary>
    public class GridView : BaseView
    {
        private int focusedRowHandle = GridControl.InvalidRowHandle;
        private DataGridViewCell editedCell;
        private object editStartValue;

        public GridView()
        {
            Columns = new GridColumnCollection(this);
        }

        public GridColumnCollection Columns { get; }

        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();

        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public event FocusedRowChangedEventHandler FocusedRowChanged;

        public event CellValueChangedEventHandler CellValueChanged;

        public object GetFocusedRow() => GridControl?.CurrentRow?.DataBoundItem;

        public object GetRow(int rowHandle)
        {
            if (GridControl == null || rowHandle < 0 || rowHandle >= GridControl.Rows.Count)
                return null;
            return GridControl.Rows[rowHandle].DataBoundItem;
        }

        protected internal override void Apply()
        {
            GridControl grid = GridControl;
            if (grid == null || IsInitializing)
                return;
            grid.AutoGenerateColumns = OptionsBehavior.AutoPopulateColumns;
            grid.AllowUserToAddRows = OptionsBehavior.AllowAddRows == DefaultBoolean.True;
            grid.AllowUserToDeleteRows = OptionsBehavior.AllowDeleteRows != DefaultBoolean.False;
            // Every EditorShowMode other than Click falls back to editing on a keystroke or F2,
            // whereas DevExpress opens the editor on a mouse press for modes such as MouseDown.
            grid.EditMode = OptionsBehavior.EditorShowMode == EditorShowMode.Click ? DataGridViewEditMode.EditOnEnter : DataGridViewEditMode.EditOnKeystrokeOrF2;
            grid.Columns.Clear();
            foreach (GridColumn column in Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
            {
                DataGridViewColumn gridColumn = column.ColumnEdit is RepositoryItemCheckEdit ? new DataGridViewCheckBoxColumn() : (DataGridViewColumn)new DataGridViewTextBoxColumn();
                gridColumn.Name = column.Name;
                gridColumn.DataPropertyName = column.FieldName;
                gridColumn.HeaderText = column.Caption;
                gridColumn.Width = column.Width;
                gridColumn.ReadOnly = !column.OptionsColumn.AllowEdit;
                gridColumn.DefaultCellStyle.Format = column.DisplayFormat.GetFormatString();
                gridColumn.Tag = column;
                grid.Columns.Add(gridColumn);
            }
        }

        protected override void Attach(GridControl grid)
        {
            grid.CurrentCellChanged += GridCurrentCellChanged;
            grid.CellBeginEdit += GridCellBeginEdit;
            grid.CellEndEdit += GridCellEndEdit;
            grid.CellValueChanged += GridCellValueChanged;
        }

        protected override void Detach(GridControl grid)
        {
            grid.CurrentCellChanged -= GridCurrentCellChanged;
            grid.CellBeginEdit -= GridCellBeginEdit;
            grid.CellEndEdit -= GridCellEndEdit;
            grid.CellValueChanged -= GridCellValueChanged;
        }

        private void GridCurrentCellChanged(object sender, EventArgs e)
        {
            int row = GridControl.CurrentCell?.RowIndex ?? GridControl.InvalidRowHandle;
            if (row == focusedRowHandle)
                return;
            int previous = focusedRowHandle;
            focusedRowHandle = row;
            FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(previous, row));
        }

        private void GridCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            editedCell = GridControl[e.ColumnIndex, e.RowIndex];
            editStartValue = editedCell.Value;
        }

        private void GridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            editedCell = null;
        }

        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            DataGridViewCell cell = GridControl[e.ColumnIndex, e.RowIndex];
            // An editor closed without a change (Mono commits every edit it ends) is no change.
            if (cell == editedCell && Equals(cell.Value, editStartValue))
                return;
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(e.RowIndex, cell.OwningColumn.Tag as GridColumn, cell.Value));
        }
    }
}
