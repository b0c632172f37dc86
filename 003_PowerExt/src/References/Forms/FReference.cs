using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PowerExt.References.Forms
{
    /// <summary>
    /// Модальный диалог правки записи справочника: код и наименование. По OK измененные
    /// значения записываются в запись; сохраняет ее вызвавший IReference.Edit.
    /// </summary>
    public class FReference : Form
    {
        readonly TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        readonly List<Action> apply = new List<Action>();
        readonly List<Func<bool>> checks = new List<Func<bool>>();

        public FReference(IReference reference) : this(reference, reference.Name, v => reference.Name = v) { }

        /// <summary>
        /// name/setName - поле "Наименование" (у справочника - хранимое имя записи, а не путь FullName).
        /// </summary>
        protected FReference(IReference reference, string name, Action<string> setName)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoSize = true;
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                if (!checks.All(c => c())) return;
                apply.ForEach(a => a());
                DialogResult = DialogResult.OK;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(fields);
            Controls.Add(buttons);
            AddField("Код", reference.Code, v => reference.Code = v);
            AddField("Наименование", name, setName);
        }

        /// <summary>
        /// Строка "подпись — поле ввода"; set получает текст поля по OK, если он изменен; пока
        /// valid не принимает текст, OK не закрывает диалог.
        /// </summary>
        protected TextBox AddField(string caption, string value, Action<string> set, Predicate<string> valid = null)
        {
            var box = new TextBox { Name = caption, Text = value ?? "", Width = 300 };
            fields.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            fields.Controls.Add(box);
            if (valid != null)
                checks.Add(() =>
                {
                    if (valid(box.Text)) return true;
                    box.Focus();
                    MessageBox.Show(this, "Неверное значение: " + caption, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                });
            apply.Add(() => { if (box.Text != (value ?? "")) set(box.Text); });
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
            AddField("Макс. значение", dt.MAX_VAL.ToString(), v => dt.MAX_VAL = v.Trim() == "" ? (int?)null : int.Parse(v),
                v => v.Trim() == "" || int.TryParse(v, out _));
            AddField("Макс. измерение", dt.MAX_MEASURE_VAL.ToString(), v => dt.MAX_MEASURE_VAL = v.Trim() == "" ? (short?)null : short.Parse(v),
                v => v.Trim() == "" || short.TryParse(v, out _));
        }
    }

    /// <summary>
    /// Диалог абонента: для физического лица наименование — "Фамилия Имя Отчество".
    /// </summary>
    public class FCustomer : FReference
    {
        public FCustomer(customers customer) : base(customer, customer.FullName, v => customer.FullName = v)
        {
            AddField("ИНН", customer.INN, v => customer.INN = v);
            AddField("Договор", customer.contract_number, v => customer.contract_number = v);
            AddField("Контакты", customer.contacts, v => customer.contacts = v);
        }
    }
}
