/*
 * A modal dialog that asks for a new password twice. OK accepts the entry only when both fields
 * match and, for the administrator role, are not empty. It then exposes the text as NewPassword
 * with DialogResult.OK, while the close button or Escape cancels.
 */
using PowerExt;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PowerHttpServer
{
    public class FPassword : Form
    {
        /// <summary>
        /// Used only to forbid an empty password for the administrator.
        /// </summary>
        UserRole Role;
        string Password;
        private TextBox tbNewPass;
        private Label label2;
        private TextBox tbNewPass1;
        private Label label3;
        private Button bOk;
        private Button bClose;
        public string NewPassword { get; set; }
        private IContainer components = null;
        public FPassword(UserRole role)
        {
            InitializeComponent();
            Role = role;
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void bOk_Click(object sender, EventArgs e)
        {
            // The mismatch check comes first, so two empty fields pass it and are then rejected
            // only for the administrator role.
            if (tbNewPass.Text != tbNewPass1.Text)
            {
                MessageBox.Show("Варианты нового пароля не совпадают.");
            }
            else if (Role == UserRole.Администратор && string.IsNullOrEmpty(tbNewPass.Text))
            {
                MessageBox.Show("Для администратора пустой пароль недопустим.");
            }
            else
            {
                NewPassword = tbNewPass.Text;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FPassword));
            tbNewPass = new TextBox();
            label2 = new Label();
            tbNewPass1 = new TextBox();
            label3 = new Label();
            bOk = new Button();
            bClose = new Button();
            SuspendLayout();
            // 
            // tbNewPass
            // 
            tbNewPass.Location = new Point(21, 28);
            tbNewPass.Name = "tbNewPass";
            tbNewPass.Size = new Size(116, 23);
            tbNewPass.TabIndex = 3;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(17, 9);
            label2.Name = "label2";
            label2.Size = new Size(88, 15);
            label2.TabIndex = 2;
            label2.Text = "Новый пароль";
            // 
            // tbNewPass1
            // 
            tbNewPass1.Location = new Point(21, 93);
            tbNewPass1.Name = "tbNewPass1";
            tbNewPass1.Size = new Size(116, 23);
            tbNewPass1.TabIndex = 5;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(17, 60);
            label3.Name = "label3";
            label3.Size = new Size(105, 30);
            label3.TabIndex = 4;
            label3.Text = "Повторите новый\r\nпароль";
            // 
            // bOk
            // 
            bOk.Image = (Image)resources.GetObject("bOk.Image");
            bOk.Location = new Point(21, 123);
            bOk.Name = "bOk";
            bOk.Size = new Size(35, 38);
            bOk.TabIndex = 6;
            bOk.UseVisualStyleBackColor = true;
            bOk.Click += new EventHandler(bOk_Click);
            // 
            // bClose
            // 
            bClose.DialogResult = DialogResult.Cancel;
            bClose.Image = (Image)resources.GetObject("bClose.Image");
            bClose.Location = new Point(103, 123);
            bClose.Name = "bClose";
            bClose.Size = new Size(35, 38);
            bClose.TabIndex = 7;
            bClose.UseVisualStyleBackColor = true;
            bClose.Click += new EventHandler(bClose_Click);
            // 
            // FPassword
            // 
            AcceptButton = bOk;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = bClose;
            ClientSize = new Size(152, 167);
            ControlBox = false;
            Controls.Add(bClose);
            Controls.Add(bOk);
            Controls.Add(tbNewPass1);
            Controls.Add(label3);
            Controls.Add(tbNewPass);
            Controls.Add(label2);
            Name = "FPassword";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Пароль";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
