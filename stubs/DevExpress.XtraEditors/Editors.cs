// Stand-in for DevExpress.XtraEditors (DevExpress WinForms, not served): the forms' editors, each
// on the matching WinForms control. EditValue is the bindable value; every change to it raises
// EditValueChanged, so a Binding("EditValue", ...) reads and writes the bound property.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form
    {
    }

    public class SimpleButton : Button
    {
    }

    public class LabelControl : Label
    {
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit()
        {
            SuspendLayout();
        }

        public void EndInit()
        {
            ResumeLayout();
        }
    }

    /// <summary>A text box whose EditValue is shown as text and read back from the typed text.</summary>
    public class TextEdit : TextBox
    {
        private object editValue;
        private bool showing;

        public TextEdit()
        {
            Properties = CreateProperties();
            Properties.PropertiesChanged += (s, e) => OnPropertiesChanged();
        }

        public RepositoryItemTextEdit Properties { get; }

        public event EventHandler EditValueChanged;

        public object EditValue
        {
            get => editValue;
            set
            {
                if (value is DBNull)
                    value = null;
                if (Equals(editValue, value))
                    return;
                editValue = value;
                ShowValue();
                OnEditValueChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// A plain TextEdit only redisplays its text when Mask.EditMask changes and does not
        /// restrict input, unlike the DevExpress TextEdit, which enforces the mask as text is
        /// typed.
        /// </summary>
        protected virtual RepositoryItemTextEdit CreateProperties() => new RepositoryItemTextEdit();

        protected virtual string FormatEditValue(object value) => value?.ToString() ?? "";

        protected virtual object ParseEditValue(string text) => text;

        protected virtual void OnPropertiesChanged()
        {
            ShowValue();
        }

        protected virtual void OnEditValueChanged(EventArgs e)
        {
            EditValueChanged?.Invoke(this, e);
        }

        protected void ShowValue()
        {
            string text = FormatEditValue(editValue);
            if (Text == text)
                return;
            showing = true;
            try
            {
                Text = text;
            }
            finally
            {
                showing = false;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (!showing)
            {
                object value = ParseEditValue(Text);
                if (!Equals(editValue, value))
                {
                    editValue = value;
                    OnEditValueChanged(e);
                }
            }
            base.OnTextChanged(e);
        }

        protected override void OnValidated(EventArgs e)
        {
            // Text typed that does not parse is replaced by the value it left in place.
            ShowValue();
            base.OnValidated(e);
        }
    }

    /// <summary>Time span editor: the value is a TimeSpan (or null), shown with Properties.Mask.EditMask.</summary>
    public class TimeSpanEdit : TextEdit
    {
        public new RepositoryItemTimeSpanEdit Properties => (RepositoryItemTimeSpanEdit)base.Properties;

        public TimeSpan TimeSpan
        {
            get => EditValue is TimeSpan value ? value : TimeSpan.Zero;
            set => EditValue = value;
        }

        protected override RepositoryItemTextEdit CreateProperties() => new RepositoryItemTimeSpanEdit();

        protected override string FormatEditValue(object value)
        {
            if (!(value is TimeSpan span))
                return "";
            string mask = Properties.Mask.EditMask.Length > 0 ? Properties.Mask.EditMask : "HH:mm:ss";
            string time = new DateTime(span.Ticks % TimeSpan.TicksPerDay).ToString(mask);
            return Properties.AllowEditDays && span.Days > 0 ? span.Days + "." + time : time;
        }

        protected override object ParseEditValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // Unfinished input keeps the last value.
            if (!TimeSpan.TryParse(text.Trim(), out TimeSpan span))
                return EditValue;
            return Properties.AllowEditDays ? span : new TimeSpan(span.Ticks % TimeSpan.TicksPerDay);
        }
    }

    public class CheckEdit : CheckBox
    {
        public CheckEdit()
        {
            Properties.PropertiesChanged += (s, e) =>
            {
                Text = Properties.Caption;
                AutoSize = Properties.AutoWidth;
            };
        }

        public RepositoryItemCheckEdit Properties { get; } = new RepositoryItemCheckEdit();

        public event EventHandler EditValueChanged;

        /// <summary>The check state as a bool; null or DBNull clear the box.</summary>
        public object EditValue
        {
            get => Checked;
            set => Checked = value is bool check && check;
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            EditValueChanged?.Invoke(this, e);
        }
    }

    /// <summary>Combo box whose EditValue is the chosen item of Properties.Items.</summary>
    public class ComboBoxEdit : ComboBox
    {
        private object editValue;
        private bool showing;

        /// <summary>
        /// Of the Properties settings, only TextEditStyle and Items take effect here; Buttons,
        /// HotTrackItems, Mask and AutoHeight are stored but ignored, whereas DevExpress applies
        /// them.
        /// </summary>
        public ComboBoxEdit()
        {
            Properties.PropertiesChanged += (s, e) =>
                DropDownStyle = Properties.TextEditStyle == TextEditStyles.DisableTextEditor ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            Properties.Items.Changed += (s, e) =>
            {
                Items.Clear();
                foreach (object item in Properties.Items)
                    Items.Add(item);
                ShowValue();
            };
        }

        public RepositoryItemComboBox Properties { get; } = new RepositoryItemComboBox();

        public event EventHandler EditValueChanged;

        public object EditValue
        {
            get => editValue;
            set
            {
                if (value is DBNull)
                    value = null;
                if (Equals(editValue, value))
                    return;
                editValue = value;
                ShowValue();
                EditValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ShowValue()
        {
            showing = true;
            try
            {
                int index = editValue == null ? -1 : Items.IndexOf(editValue);
                SelectedIndex = index;
                if (index < 0 && DropDownStyle == ComboBoxStyle.DropDown)
                    Text = editValue?.ToString() ?? "";
            }
            finally
            {
                showing = false;
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            if (!showing && SelectedIndex >= 0 && !Equals(editValue, SelectedItem))
            {
                editValue = SelectedItem;
                EditValueChanged?.Invoke(this, e);
            }
            base.OnSelectedIndexChanged(e);
            Properties.RaiseSelectedIndexChanged(this, e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Typed text (Standard style) is the value itself when it names no item.
            if (!showing && DropDownStyle == ComboBoxStyle.DropDown && SelectedIndex < 0 && !Equals(editValue, Text))
            {
                editValue = Text;
                EditValueChanged?.Invoke(this, e);
            }
            base.OnTextChanged(e);
        }
    }
}
