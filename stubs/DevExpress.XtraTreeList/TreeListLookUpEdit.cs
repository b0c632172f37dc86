// Stand-in for DevExpress.XtraEditors.TreeListLookUpEdit (DevExpress WinForms, not served; it
// ships with XtraTreeList): a text editor that drops down Properties.TreeList (on a click, F4 or
// Alt+Down); the clicked node's record becomes EditValue and its text is shown.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraEditors
{
    public class TreeListLookUpEdit : TextEdit
    {
        private TreeList hooked;
        private ToolStripDropDown popup;

        public new RepositoryItemTreeListLookUpEdit Properties => (RepositoryItemTreeListLookUpEdit)base.Properties;

        protected override RepositoryItemTextEdit CreateProperties() => new RepositoryItemTreeListLookUpEdit();

        protected override void OnPropertiesChanged()
        {
            if (hooked != Properties.TreeList)
            {
                if (hooked != null)
                    hooked.NodeMouseClick -= TreeNodeClick;
                hooked = Properties.TreeList;
                if (hooked != null)
                    hooked.NodeMouseClick += TreeNodeClick;
            }
            base.OnPropertiesChanged();
        }

        protected override string FormatEditValue(object value)
        {
            TreeListNode node = FindNode(n => Equals(n.Record, value));
            return node != null ? node.Text : base.FormatEditValue(value);
        }

        protected override object ParseEditValue(string text)
        {
            return FindNode(n => n.Text == text)?.Record;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The popup opens on any mouse press in the box, whereas DevExpress by default opens
            // it from the drop-down button.
            ShowPopup();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down))
                ShowPopup();
        }

        private TreeListNode FindNode(System.Func<TreeListNode, bool> match)
        {
            return Properties.TreeList?.GetNodeList().FirstOrDefault(match);
        }

        private void ShowPopup()
        {
            TreeList tree = Properties.TreeList;
            if (tree == null || (popup != null && popup.Visible))
                return;
            if (popup == null)
            {
                popup = new ToolStripDropDown { Padding = Padding.Empty };
                popup.Items.Add(new ToolStripControlHost(tree) { AutoSize = false, Size = new Size(System.Math.Max(Width, tree.Width), tree.Height) });
            }
            popup.Show(this, new Point(0, Height));
        }

        private void TreeNodeClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node is TreeListNode node)
                EditValue = node.Record;
            popup?.Close();
        }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemTreeListLookUpEdit : RepositoryItemButtonEdit
    {
        private TreeList treeList;

        public TreeList TreeList
        {
            get => treeList;
            set { treeList = value; OnPropertiesChanged(); }
        }
    }
}
