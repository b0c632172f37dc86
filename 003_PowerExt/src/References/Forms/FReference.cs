using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PowerExt.References.Forms
{
    /// <summary>
    /// Модальный диалог правки записи справочника: код и полное наименование. По OK введенные
    /// значения записываются в запись; сохраняет ее вызвавший IReference.Edit.
    /// </summary>
    public class FReference : Form
    {
        readonly TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        readonly List<Action> apply = new List<Action>();

        public FReference(IReference reference)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoSize = true;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => apply.ForEach(a => a());
            AcceptButton = ok;
            CancelButton = cancel;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(fields);
            Controls.Add(buttons);
            AddField("Код", reference.Code, v => reference.Code = v);
            AddField("Наименование", reference.FullName, v => reference.FullName = v);
        }

        /// <summary>
        /// Строка "подпись — поле ввода"; set получает текст поля по OK.
        /// </summary>
        protected TextBox AddField(string caption, string value, Action<string> set)
        {
            var box = new TextBox { Name = caption, Text = value ?? "", Width = 300 };
            fields.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            fields.Controls.Add(box);
            apply.Add(() => set(box.Text));
            return box;
        }
    }

    /// <summary>
    /// Диалог типа устройства: наименование и предельные значения.
    /// </summary>
    public class FDeviceType : FReference
    {
        public FDeviceType(ref Devices_Type deviceType) : base(deviceType)
        {
            var dt = deviceType;
            AddField("Макс. значение", dt.MAX_VAL.ToString(), v => dt.MAX_VAL = v.Trim() == "" ? (int?)null : int.Parse(v));
            AddField("Макс. измерение", dt.MAX_MEASURE_VAL.ToString(), v => dt.MAX_MEASURE_VAL = v.Trim() == "" ? (short?)null : short.Parse(v));
        }
    }

    /// <summary>
    /// Диалог абонента: для физического лица наименование — "Фамилия Имя Отчество".
    /// </summary>
    public class FCustomer : FReference
    {
        public FCustomer(customers customer) : base(customer)
        {
            AddField("ИНН", customer.INN, v => customer.INN = v);
            AddField("Договор", customer.contract_number, v => customer.contract_number = v);
            AddField("Контакты", customer.contacts, v => customer.contacts = v);
        }
    }
}
