// Stand-in for DevExpress.XtraEditors.Repository (DevExpress WinForms, not served): the editors'
// Properties objects and the grid's repository items, with the settings the forms use.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// Settings of an editor. Between BeginInit and EndInit changes are collected; PropertiesChanged
    /// then tells the owning editor to apply them.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        private int initCount;

        public string Name { get; set; }

        /// <summary>
        /// AutoHeight is only stored and no editor in this stub reads it, whereas DevExpress
        /// editors size their height by it.
        /// </summary>
        public bool AutoHeight { get; set; } = true;

        public event EventHandler PropertiesChanged;

        public void BeginInit()
        {
            initCount++;
        }

        public void EndInit()
        {
            if (initCount > 0 && --initCount == 0)
                OnPropertiesChanged();
        }

        protected void OnPropertiesChanged()
        {
            if (initCount == 0)
                PropertiesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class RepositoryItemCollection : Collection<RepositoryItem>
    {
        public void AddRange(RepositoryItem[] items)
        {
            foreach (RepositoryItem item in items)
                Add(item);
        }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private string caption = "";
        private bool autoWidth;

        public string Caption
        {
            get => caption;
            set { caption = value; OnPropertiesChanged(); }
        }

        public bool AutoWidth
        {
            get => autoWidth;
            set { autoWidth = value; OnPropertiesChanged(); }
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        public RepositoryItemTextEdit()
        {
            Mask.Changed += (s, e) => OnPropertiesChanged();
        }

        public MaskProperties Mask { get; } = new MaskProperties();
    }

    public class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        private TextEditStyles textEditStyle;

        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();

        public TextEditStyles TextEditStyle
        {
            get => textEditStyle;
            set { textEditStyle = value; OnPropertiesChanged(); }
        }
    }

    public class RepositoryItemComboBox : RepositoryItemButtonEdit
    {
        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();

        public bool HotTrackItems { get; set; } = true;

        public event EventHandler SelectedIndexChanged;

        internal void RaiseSelectedIndexChanged(object editor, EventArgs e)
        {
            SelectedIndexChanged?.Invoke(editor, e);
        }
    }

    public class RepositoryItemTimeSpanEdit : RepositoryItemButtonEdit
    {
        private bool allowEditDays = true;

        /// <summary>False shows and accepts only the time of day (days are dropped).</summary>
        public bool AllowEditDays
        {
            get => allowEditDays;
            set { allowEditDays = value; OnPropertiesChanged(); }
        }
    }
}
