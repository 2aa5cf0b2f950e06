/*
 * Shows a modal dialog that reads the parameter session password as a number. OK parses the text,
 * stores the value in `Passwdord.Passwd` and closes the dialog with `DialogResult.OK`. Invalid
 * input leaves the stored value unchanged, keeps the dialog open and shows a hint.
 */
using System;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// Окно ввода пароля параметровой сессии
    /// </summary>
    class password : Form
    {
        internal TextBox textPassword = new TextBox { UseSystemPasswordChar = true, Left = 12, Top = 12, Width = 200 };
        internal Button buttonOK = new Button { Text = "OK", Left = 12, Top = 40 };
        internal Label labelMessage = new Label { Left = 12, Top = 70, Width = 260 };

        public password()
        {
            Text = "Пароль";
            ClientSize = new System.Drawing.Size(280, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.AddRange(new Control[] { textPassword, buttonOK, labelMessage });
            // With `AcceptButton` set, pressing Enter runs the same validation as clicking OK.
            AcceptButton = buttonOK;
            buttonOK.Click += buttonOK_Click;
        }

        /// <summary>
        /// Пароль занимает два байта посылки, поэтому принимается число от 0 до 65535
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            ushort value;
            // `TryParse` fails on empty text, signs, letters or values over 65535; for example
            // "70000" is refused.
            if (!ushort.TryParse(textPassword.Text, out value))
            {
                labelMessage.Text = "Введите пароль числом от 0 до 65535";
                return;
            }
            Passwdord.Passwd = value;
            // Setting `DialogResult` closes the modal form and makes `ShowDialog` return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
