// Stand-in for DevExpress.Utils (DevExpress WinForms, not served): the shared enums and the
// appearance and display-format settings that the scheduler forms use.
using System.Drawing;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }

    public enum EditorShowMode { Default, Click }

    public enum FormatType { None, DateTime }

    /// <summary>Display format of a column: a DateTime type shows date and short time.</summary>
    public class FormatInfo
    {
        public FormatType FormatType { get; set; }

        /// <summary>The .NET format string the type stands for ("" when the value's own text is shown).</summary>
        public string GetFormatString() => FormatType == FormatType.DateTime ? "g" : "";
    }

    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
    }

    /// <summary>Colours of one visual state; BackColor applies only when Options.UseBackColor is set.</summary>
    public class AppearanceObject
    {
        public Color BackColor { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
    }
}
