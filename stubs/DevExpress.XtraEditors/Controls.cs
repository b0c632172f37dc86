// Stand-in for DevExpress.XtraEditors.Controls (DevExpress WinForms, not served): editor buttons,
// the combo box item list and the style enums the forms set.
using System;
using System.Collections;
using System.Collections.ObjectModel;

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines { Combo }

    public enum TextEditStyles { Standard, DisableTextEditor }

    public enum BorderStyles { Default, Simple }

    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind)
        {
            Kind = kind;
        }

        public ButtonPredefines Kind { get; }
    }

    /// <summary>
    /// The buttons are only stored and no editor in this stub draws or reads them, while DevExpress
    /// button editors show each one.
    /// </summary>
    public class EditorButtonCollection : Collection<EditorButton>
    {
        public void AddRange(EditorButton[] buttons)
        {
            foreach (EditorButton button in buttons)
                Add(button);
        }
    }

    /// <summary>The items of a combo box; Changed tells the owning editor to show the new list.</summary>
    public class ComboBoxItemCollection : Collection<object>
    {
        private bool adding;

        internal event EventHandler Changed;

        public void AddRange(ICollection items)
        {
            adding = true;
            try
            {
                foreach (object item in items)
                    Add(item);
            }
            finally
            {
                adding = false;
            }
            OnChanged();
        }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            OnChanged();
        }

        protected override void SetItem(int index, object item)
        {
            base.SetItem(index, item);
            OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnChanged();
        }

        private void OnChanged()
        {
            if (!adding)
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
