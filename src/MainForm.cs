/*
 * Builds the configurator window, which restores a saved serial port name and sends requests to
 * the ESO211 meter through one button per request. The constructor loads the name through
 * PortSetting and, if it is not empty, opens `IK.port` on it; "Сохранить порт" later saves a typed
 * name and replaces `IK.port`. Each meter button checks `IK.port` when it is clicked and puts the
 * request's text result into `labelStatus`. If opening the parameter session fails,
 * `Passwdord.Passwd` is reset.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// Главное окно: выбор порта и запросы к прибору учета ЕСО211
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// The DropDown style lets the user type a name that is not in the list, such as a
        /// pseudo-terminal path. The field is internal so that tests can set the text and read the
        /// status.
        /// </summary>
        internal ComboBox comboPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
        internal Label labelStatus = new Label { AutoSize = true };
        private FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };

        public MainForm()
        {
            Text = "Конфигуратор ЕСО211";
            ClientSize = new System.Drawing.Size(320, 330);
            comboPort.Items.AddRange(SerialPort.GetPortNames());
            // The saved name is shown even when it is not among the detected ports. On first run
            // the name is empty, and `IK.port` is left as it was.
            comboPort.Text = PortSetting.Load();
            if (!string.IsNullOrEmpty(comboPort.Text))
                IK.port = new SerialPort(comboPort.Text);
            panel.Controls.Add(comboPort);
            AddButton("Сохранить порт", SavePort);
            // A true result from `CheckProgrammVersion` means old or missing firmware, so the true
            // branch carries the warning text.
            AddMeterButton("Версия ПО", () => ESO211.CheckProgrammVersion() ? "Версия ПО ниже 5 или нет ответа" : "Версия ПО 5 и выше");
            AddMeterButton("Открыть параметровую сессию", () =>
            {
                bool status = ESO211.PSS();
                // Неверный пароль не отправляется повторно: при следующей попытке он запрашивается снова
                if (!status)
                    Passwdord.Passwd = 0;
                return Result(status);
            });
            AddMeterButton("Закрыть параметровую сессию", () => Result(ESO211.PSSClose()));
            AddMeterButton("Открыть расширенную сессию", () => Result(ESO211.PPSS()));
            AddMeterButton("Закрыть расширенную сессию", () => Result(ESO211.PPSSClose()));
            AddMeterButton("Синхронизировать время", () => Result(ESO211.isSyncTime(500)));
            // The label is added after the buttons, so the top-down flow places it below them.
            panel.Controls.Add(labelStatus);
            Controls.Add(panel);
        }

        private void AddButton(string text, Action action)
        {
            Button button = new Button { Text = text, Width = 280 };
            button.Click += (sender, e) => action();
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Кнопка запроса к прибору: без выбранного порта запрос не отправляется
        /// </summary>
        private void AddMeterButton(string text, Func<string> request)
        {
            // `IK.port` is read at click time, so a port saved after startup is used without
            // rebuilding the buttons. A reply is shown with the button text as a prefix, e.g.
            // "Версия ПО: Версия ПО 5 и выше".
            AddButton(text, () => labelStatus.Text = IK.port == null ? "Порт не задан" : text + ": " + request());
        }

        private static string Result(bool status)
        {
            // A bool cannot tell a missing reply from a refusal, so both give the same message.
            return status ? "успешно" : "нет ответа или отказ";
        }

        private void SavePort()
        {
            // Trimming makes whitespace-only input such as " " count as empty, so it is refused
            // and neither the file nor `IK.port` changes.
            string name = comboPort.Text.Trim();
            if (name.Length == 0)
            {
                labelStatus.Text = "Введите имя порта";
                return;
            }
            PortSetting.Save(name);
            IK.port = new SerialPort(name);
            labelStatus.Text = "Порт " + name + " сохранен";
        }
    }
}
