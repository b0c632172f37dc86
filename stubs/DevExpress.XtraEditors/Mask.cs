// Stand-in for DevExpress.XtraEditors.Mask (DevExpress WinForms, not served): the edit mask of a
// text editor.
using System;

namespace DevExpress.XtraEditors.Mask
{
    public class MaskProperties
    {
        private string editMask = "";

        internal event EventHandler Changed;

        /// <summary>Format of the shown value (for a time span a DateTime pattern such as "HH:mm:ss").</summary>
        public string EditMask
        {
            get => editMask;
            set
            {
                editMask = value ?? "";
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
