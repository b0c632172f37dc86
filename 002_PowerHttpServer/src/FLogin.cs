/*
 * Shows a modal login dialog whose login box is prefilled from the UsersAdmin_Login setting. The
 * Login property reads and writes that text box directly, while Password is copied from the masked
 * box only when OK is clicked, which also closes the dialog with DialogResult.OK. Cancel closes it
 * with DialogResult.Cancel and writes the login captured at construction back into the setting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PowerHttpServer {
    /// <summary>
    /// Форма ввода логина/пароля
    /// </summary>
    public class FLogin : Form {
        /// <summary>
        /// This is captured when the form is constructed, so Cancel can put it back if the setting
        /// was changed while the dialog was open.
        /// </summary>
        private readonly string savedLogin;
        private Label label1;
        private Label label2;
        private TextBox tbLogin;
        private TextBox tbPassword;
        private Label label3;
        private Button bOk;
        private Button bCancel;

        /// <summary>
        /// login
        /// </summary>
        public string Login {
            get { return this.tbLogin.Text; }
            // Refresh repaints the box right away instead of waiting for the next paint message.
            set {
                this.tbLogin.Text = value;
                this.tbLogin.Refresh();
            }
        }

        /// <summary>
        /// password
        /// </summary>
        public string Password { get; set; }

        public FLogin() {
            InitializeComponent();
            savedLogin = Properties.Settings.Default.UsersAdmin_Login;
        }


        /// <summary>
        /// Password is filled only by this handler, from the masked box; Cancel leaves it
        /// unchanged.
        /// </summary>
        private void bOk_Click(object sender, EventArgs e) {
            Password = tbPassword.Text;
            DialogResult = DialogResult.OK;
            Close();
        }


        private void bCancel_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.Cancel;
            // This only changes the in-memory setting value; no Save call is made here.
            Properties.Settings.Default["UsersAdmin_Login"] = savedLogin;
            Close();
        }

        private IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть освобожден; иначе ложно.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FLogin));
            this.label1 = new Label();
            this.label2 = new Label();
            this.tbLogin = new TextBox();
            this.tbPassword = new TextBox();
            this.label3 = new Label();
            this.bOk = new Button();
            this.bCancel = new Button();
            this.SuspendLayout();


            label1.FlatStyle = FlatStyle.Flat;
            label1.Image = ((Image)(resources.GetObject("label1.Image")));
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Size = new Size(57, 63);
            label1.TabIndex = 0;

            label2.AutoSize = true;
            label2.Location = new Point(77, 11);
            label2.Name = "label2";
            label2.Size = new Size(80, 13);
            label2.TabIndex = 1;
            label2.Text = "Пользователь";

            tbLogin.Location = new Point(80, 27);
            tbLogin.MaxLength = 20;
            tbLogin.Name = "tbLogin";
            tbLogin.Size = new Size(140, 20);
            tbLogin.TabIndex = 2;
            tbLogin.Text = global::PowerHttpServer.Properties.Settings.Default.UsersAdmin_Login;

            tbPassword.Location = new Point(80, 68);
            tbPassword.MaxLength = 20;
            tbPassword.Name = "tbPassword";
            tbPassword.Size = new Size(140, 20);
            tbPassword.TabIndex = 4;
            tbPassword.UseSystemPasswordChar = true;
            tbPassword.WordWrap = false;

            label3.AutoSize = true;
            label3.Location = new Point(77, 52);
            label3.Name = "label3";
            label3.Size = new Size(45, 13);
            label3.TabIndex = 3;
            label3.Text = "Пароль";

            bOk.Location = new Point(64, 94);
            bOk.Name = "bOk";
            bOk.Size = new Size(75, 23);
            bOk.TabIndex = 5;
            bOk.Text = "Применить";
            bOk.UseVisualStyleBackColor = true;
            bOk.Click += bOk_Click;

            bCancel.DialogResult = DialogResult.Cancel;
            bCancel.Location = new Point(145, 94);
            bCancel.Name = "bCancel";
            bCancel.Size = new Size(75, 23);
            bCancel.TabIndex = 6;
            bCancel.Text = "Отмена";
            bCancel.UseVisualStyleBackColor = true;
            bCancel.Click += bCancel_Click;


            AcceptButton = bOk;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = bCancel;
            ClientSize = new Size(233, 127);
            ControlBox = false;
            Controls.Add(bCancel);
            Controls.Add(bOk);
            Controls.Add(tbPassword);
            Controls.Add(label3);
            Controls.Add(tbLogin);
            Controls.Add(label2);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "FLogin";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Авторизация";
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion
    }
}
