/*
 * Adds a DataGridView column whose cells are edited with a NumericUpDown spinner. NumericColumn
 * holds the range and decimal places and uses NumericCell as its cell template. When editing
 * starts, the grid hosts a NumericEditingControl because of EditType, and InitializeEditingControl
 * copies the column limits and the cell's value into it. Each spin or keystroke marks the cell
 * dirty. On commit the control hands back a boxed decimal, which ParseFormattedValue unboxes.
 */
using System;
using System.Windows.Forms;
namespace PowerHttpServer
{
   public class NumericCell : DataGridViewTextBoxCell
      {
      public NumericCell()
         : base()
          {
          }

      /// <summary>
      /// The formatted value has to be a boxed decimal, because it is unboxed straight to decimal.
      /// EditingControlFormattedValue returns one.
      /// </summary>
      public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
                                                 System.ComponentModel.TypeConverter formattedValueTypeConverter,
                                                 System.ComponentModel.TypeConverter valueTypeConverter)
          {
          return (decimal) formattedValue;
          }

      public override void InitializeEditingControl(int rowIndex, object initialFormattedValue,
                                                    DataGridViewCellStyle dataGridViewCellStyle)
          {
          base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
          NumericEditingControl ctl = DataGridView.EditingControl as NumericEditingControl;
          // Minimum and Maximum are set before the value is loaded, so the value assigned below
          // has to fall inside the new range.
          ctl.Minimum = (Decimal) ((NumericColumn) OwningColumn).Minimum;
          ctl.Maximum = (Decimal) ((NumericColumn) OwningColumn).Maximum;
          ctl.DecimalPlaces = ((NumericColumn) OwningColumn).Decimal ;
          // A null cell starts at zero. Any type not listed here, such as long, leaves the
          // control's previous value in place.
          if (Value == null)
              ctl.Value = (decimal)DefaultNewRowValue;
          else if (Value is int)
              ctl.Value = (decimal)(int)Value;
          else if (Value is short )
              ctl.Value = (short)Value;
          else if (Value is byte )
              ctl.Value =(decimal) (byte)Value;
          else if (Value is double)
              ctl.Value = (decimal)(double)Value;
          else if( Value is float   )
              ctl.Value = (decimal)(float)Value;
          else if (Value is decimal)
              ctl.Value = (decimal)Value;
          
          }

      public override Type EditType
          {
          get { return typeof (NumericEditingControl); }
          }

      /// <summary>
      /// The cell keeps whatever type its column declares, which is why InitializeEditingControl
      /// accepts several numeric types.
      /// </summary>
      public override Type ValueType
          {
          get { return OwningColumn.ValueType; }
          }

      /// <summary>
      /// This zero is what an empty cell shows in the spinner.
      /// </summary>
      public override object DefaultNewRowValue
          {
          get { return decimal.Zero; }
          }
      }

   public class NumericColumn : DataGridViewColumn
      {
      public NumericColumn(string name, string header) : base(new NumericCell())
          {
          Name = name;
          HeaderText = header;
          }

      public NumericColumn() : base(new NumericCell())
          {
          }

      public override DataGridViewCell CellTemplate
          {
          // When no template has been set, a fresh NumericCell is returned each time instead of
          // null.
          get { return base.CellTemplate ?? new NumericCell(); }
          set
              {
              // A template passes this check only if a NumericCell can be assigned to its type,
              // that is, the type is NumericCell itself or one of its base classes. Null passes
              // through.
              if (value != null &&
                  !value.GetType().IsAssignableFrom(typeof (NumericCell)))
                  {
                  throw new InvalidCastException("Must be a CalendarCell");
                  }
              base.CellTemplate = value;
              }
          }

      /// <summary>
      /// InitializeEditingControl reads these three values each time an edit starts. Changing them
      /// affects only later edits.
      /// </summary>
      public int Minimum { get; set; }
      public int Maximum { get; set; }
      public int Decimal { get; set; }
      }

   public class NumericEditingControl : NumericUpDown, IDataGridViewEditingControl
      {
      private DataGridView dataGridView;
      private int rowIndex;

      #region IDataGridViewEditingControl Members

      public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
          {
          Font = dataGridViewCellStyle.Font;
          ForeColor = dataGridViewCellStyle.ForeColor;
          BackColor = dataGridViewCellStyle.BackColor;
          }
      #endregion

      private bool valueChanged = false;
      public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
          {
          // Masking with KeyCode drops Shift, Ctrl and Alt, so Shift+Left is kept by the control
          // just like Left.
          switch (keyData & Keys.KeyCode)
              {
              case Keys.Back:
              case Keys.Home:
              case Keys.End:
              case Keys.Left:
              case Keys.Right:
              case Keys.Up:
              case Keys.Down:
              case Keys.Delete:
              // Keys.Decimal is the numeric keypad's decimal key. Keypad digits are not listed and
              // fall to the default branch.
              case Keys.Decimal:
                  return true;

              default:
                  {
                  if ((keyData & Keys.KeyCode) >= Keys.D0 &&
                      (keyData & Keys.KeyCode) <= Keys.D9)
                      return true;
   
                  // Any other key goes to the control only when the grid does not want it for
                  // navigation.
                  return !dataGridViewWantsInputKey;
                  }
              }
          }

      public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
          {
          return EditingControlFormattedValue;
          }

      /// <summary>
      /// Nothing is prepared here, so selectAll has no effect.
      /// </summary>
      public void PrepareEditingControlForEdit(bool selectAll)
          {
          }


      public DataGridView EditingControlDataGridView
          {
          get { return dataGridView; }
          set { dataGridView = value; }
          }

      public object EditingControlFormattedValue
          {
          get { return Value; }
          set
              {
              // A string is parsed with Decimal.Parse under the current culture. Any other object
              // has to be a boxed decimal.
              if (value is string)
                  {
                  Value =Decimal.Parse((string)value);
                  }
              else 
                  {
                  Value = (decimal) value;
                  }
              }
          }

      public int EditingControlRowIndex
          {
          get { return rowIndex; }
          set { rowIndex = value; }
          }

      public bool EditingControlValueChanged
          {
          get { return valueChanged; }
          set { valueChanged = value; }
          }

      public Cursor EditingPanelCursor
          {
          get { return Cursor; }
          }

      /// <summary>
      /// False means the grid leaves the control where it is when the value changes.
      /// </summary>
      public bool RepositionEditingControlOnValueChange
          {
          get { return false; }
          }

      protected override void OnValueChanged(EventArgs eventargs)
          {
          // NotifyCurrentCellDirty tells the grid that the cell holds an uncommitted edit. This
          // needs EditingControlDataGridView to be assigned already.
          valueChanged = true;
          EditingControlDataGridView.NotifyCurrentCellDirty(true);
          base.OnValueChanged(eventargs);
          }


      }
}
