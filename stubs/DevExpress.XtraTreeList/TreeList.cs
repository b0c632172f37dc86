// Stand-in for DevExpress.XtraTreeList (DevExpress WinForms, not served): TreeList on a WinForms
// TreeView. DataSource gives one node per record; a node shows its visible columns' values
// (FieldName may be a dotted path), and check boxes are the TreeView's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
    public class TreeList : TreeView, ISupportInitialize
    {
        private object dataSource;
        private int initCount;

        public TreeList()
        {
            Columns = new TreeListColumnCollection(this);
            OptionsView = new TreeListOptionsView(this);
            HideSelection = false;
        }

        public TreeListColumnCollection Columns { get; }

        public TreeListOptionsBehavior OptionsBehavior { get; } = new TreeListOptionsBehavior();

        public TreeListOptionsView OptionsView { get; }

        public object DataSource
        {
            get => dataSource;
            set
            {
                dataSource = value;
                PopulateNodes();
            }
        }

        public void BeginInit()
        {
            initCount++;
        }

        public void EndInit()
        {
            if (initCount > 0 && --initCount == 0)
                PopulateNodes();
        }

        public object GetDataRecordByNode(TreeListNode node) => node?.Record;

        /// <summary>All nodes, each parent before its children.</summary>
        public List<TreeListNode> GetNodeList()
        {
            var list = new List<TreeListNode>();
            CollectNodes(Nodes, list);
            return list;
        }

        public void CheckAll()
        {
            GetNodeList().ForEach(n => n.Checked = true);
        }

        public void UncheckAll()
        {
            GetNodeList().ForEach(n => n.Checked = false);
        }

        public void SetNodeCheckState(TreeListNode node, CheckState checkState)
        {
            // Indeterminate is stored as unchecked because a TreeView node is only checked or not,
            // unlike DevExpress's TreeList, which keeps all three check states.
            node.Checked = checkState == CheckState.Checked;
        }

        internal void PopulateNodes()
        {
            if (initCount > 0)
                return;
            BeginUpdate();
            try
            {
                Nodes.Clear();
                if (dataSource == null)
                    return;
                if (OptionsBehavior.AutoPopulateColumns && Columns.Count == 0)
                {
                    foreach (PropertyDescriptor property in ListBindingHelper.GetListItemProperties(dataSource))
                        Columns.AddColumn(new TreeListColumn { FieldName = property.Name, Caption = property.DisplayName, Visible = true, VisibleIndex = Columns.Count });
                }
                var visible = Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
                // Every record becomes a root node with no children, and the visible columns share
                // the node's single text joined by " | ". DevExpress nests bound records by key
                // and parent fields and shows each column in its own cell.
                foreach (object record in (IEnumerable)ListBindingHelper.GetList(dataSource))
                    Nodes.Add(new TreeListNode(record, string.Join(" | ", visible.Select(c => Convert.ToString(GetFieldValue(record, c.FieldName))))));
            }
            finally
            {
                EndUpdate();
            }
        }

        private static object GetFieldValue(object record, string fieldName)
        {
            foreach (string name in fieldName.Split('.'))
            {
                if (record == null)
                    return null;
                record = TypeDescriptor.GetProperties(record)[name]?.GetValue(record);
            }
            return record;
        }

        private static void CollectNodes(TreeNodeCollection nodes, List<TreeListNode> list)
        {
            foreach (TreeNode node in nodes)
            {
                if (node is TreeListNode listNode)
                    list.Add(listNode);
                CollectNodes(node.Nodes, list);
            }
        }
    }

    public class TreeListOptionsBehavior
    {
        public bool EnableFiltering { get; set; }
        public bool AutoPopulateColumns { get; set; } = true;
        public bool PopulateServiceColumns { get; set; }
        /// <summary>
        /// EnableFiltering, PopulateServiceColumns and SmartMouseHover, like ShowIndentAsRowStyle
        /// and the column options, are stored but never read in this stub, so setting them changes
        /// nothing here, unlike in DevExpress.
        /// </summary>
        public bool SmartMouseHover { get; set; } = true;
    }

    public class TreeListOptionsView
    {
        private readonly TreeList owner;

        internal TreeListOptionsView(TreeList owner)
        {
            this.owner = owner;
        }

        public bool ShowIndentAsRowStyle { get; set; }

        public bool ShowCheckBoxes
        {
            get => owner.CheckBoxes;
            set => owner.CheckBoxes = value;
        }
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    /// <summary>A tree node that keeps the data record it shows.</summary>
    public class TreeListNode : TreeNode
    {
        internal TreeListNode(object record, string text) : base(text)
        {
            Record = record;
        }

        internal object Record { get; }
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    public class TreeListColumn : Component
    {
        public string Caption { get; set; } = "";
        public string FieldName { get; set; } = "";
        public int MinWidth { get; set; } = 20;
        public string Name { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; } = -1;
        public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();
    }

    public class TreeListOptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool ReadOnly { get; set; }
    }

    /// <summary>The tree's columns; a change redraws the nodes' text.</summary>
    public class TreeListColumnCollection : Collection<TreeListColumn>
    {
        private readonly TreeList owner;

        internal TreeListColumnCollection(TreeList owner)
        {
            this.owner = owner;
        }

        public void AddRange(TreeListColumn[] columns)
        {
            foreach (TreeListColumn column in columns)
                base.InsertItem(Count, column);
            owner.PopulateNodes();
        }

        internal void AddColumn(TreeListColumn column)
        {
            base.InsertItem(Count, column);
        }

        protected override void InsertItem(int index, TreeListColumn item)
        {
            base.InsertItem(index, item);
            owner.PopulateNodes();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            owner.PopulateNodes();
        }
    }
}
