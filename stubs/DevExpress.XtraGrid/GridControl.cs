// Stand-in for DevExpress.XtraGrid.GridControl (DevExpress WinForms, not served): a DataGridView
// whose rows come from DataSource through a BindingSource; MainView (a GridView) lays out its
// columns and raises the view events.
using System.Collections.ObjectModel;
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid
{
    public class GridControl : DataGridView
    {
        public const int InvalidRowHandle = int.MinValue;

        private readonly BindingSource source = new BindingSource();
        private BaseView mainView;

        public new object DataSource
        {
            get => source.DataSource;
            set
            {
                source.DataSource = value;
                if (base.DataSource != source)
                    base.DataSource = source;
            }
        }

        public BaseView MainView
        {
            get => mainView;
            set
            {
                mainView = value;
                if (value != null)
                    value.GridControl = this;
            }
        }

        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();

        public ViewRepositoryCollection ViewCollection { get; } = new ViewRepositoryCollection();

        /// <summary>Shows the rows again after the source list changed (a plain list raises no change events).</summary>
        public void RefreshDataSource()
        {
            source.ResetBindings(false);
        }
    }

    public class ViewRepositoryCollection : Collection<BaseView>
    {
        public void AddRange(BaseView[] views)
        {
            foreach (BaseView view in views)
                Add(view);
        }
    }
}
