/*
 * Runs xUnit tests of the checksum, the password dialog, the port setting file, the main window
 * and the ESO211 requests. The meter requests go to a Python stub on a pseudo-terminal. The tests
 * share static state (`IK.port`, `Passwdord.Passwd`) and the relative file setting.dat, so
 * parallel runs are disabled. Each `Meter` starts the stub, waits for it to print its terminal
 * path and points `IK.port` there. Disposing the `Meter` stops the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator
{
    public class ConfiguratorTests
    {
        [Fact]
        public void Crc8GivesCheckValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // 0xA1 is the published check value of CRC-8/MAXIM for the ASCII string "123456789".
            Assert.Equal(0xA1, crc8.CRC8(data, data.Length));
        }

        [Fact]
        public void PasswordDialogRefusesEmptyEntryAndTakesNumber()
        {
            Passwdord.Passwd = 0;
            password dialog = new password();
            bool refused = false;
            // The handler runs inside the message loop of `ShowDialog`, so the clicks reach the
            // modal form. The first click, on empty text, must be refused; the second, on "1234",
            // closes the dialog.
            dialog.Shown += (sender, e) =>
            {
                dialog.buttonOK.PerformClick();
                // The refusal is recorded between the two clicks, while the password is still 0
                // and the hint is shown.
                refused = Passwdord.Passwd == 0 && dialog.labelMessage.Text != "";
                dialog.textPassword.Text = "1234";
                dialog.buttonOK.PerformClick();
            };
            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            Assert.True(refused);
            Assert.Equal(1234, Passwdord.Passwd);
        }

        [Fact]
        public void PortSettingLoadsSavedNameAndNoneOnFirstRun()
        {
            // Deleting the file simulates a first run, on which `Load` must return null.
            File.Delete("setting.dat");
            Assert.Null(PortSetting.Load());
            PortSetting.Save("/dev/ttyS1");
            Assert.Equal("/dev/ttyS1", PortSetting.Load());
            File.Delete("setting.dat");
        }

        [Fact]
        public void MainWindowNeedsPortAndAsksPasswordAgainAfterRefusal()
        {
            File.Delete("setting.dat");
            // With no saved file and a null port, the constructor leaves `IK.port` null.
            IK.port = null;
            MainForm form = new MainForm();
            form.Show();
            // " " trims to empty, so saving is refused and "Версия ПО" must report that no port is
            // set.
            form.comboPort.Text = " ";
            Click(form, "Сохранить порт");
            Click(form, "Версия ПО");
            Assert.Equal("Порт не задан", form.labelStatus.Text);
            // `Meter` points `IK.port` at the stub; the form reads `IK.port` on each click, so its
            // buttons reach the stub.
            using (new Meter("--password 1234"))
            {
                Passwdord.Passwd = 4321;
                Click(form, "Открыть параметровую сессию");
                // A refused password 4321 must be cleared to 0 by the form.
                Assert.Equal(0, Passwdord.Passwd);
            }
            form.Close();
        }

        private static void Click(Form form, string text)
        {
            // The panel is the only control added to the form, so `Controls[0]` holds all the
            // buttons, matched here by their text.
            foreach (Control control in form.Controls[0].Controls)
                if (control.Text == text)
                    ((Button)control).PerformClick();
        }

        [Fact]
        public void CheckProgrammVersionReportsOldOrMissingFirmware()
        {
            using (new Meter("--version 5"))
                Assert.False(ESO211.CheckProgrammVersion());
            using (new Meter("--version 4"))
                Assert.True(ESO211.CheckProgrammVersion());
            // A path with no stub behind it gives no answer, which must also count as old
            // firmware.
            IK.port = new SerialPort(Path.Combine(Path.GetTempPath(), "ttyESO211-none"));
            Assert.True(ESO211.CheckProgrammVersion());
        }

        [Fact]
        public void PssOpensWithOwnPasswordOnlyAndPssCloseClosesIt()
        {
            using (new Meter("--password 1234"))
            {
                Passwdord.Passwd = 4321;
                Assert.False(ESO211.PSS());
                Passwdord.Passwd = 1234;
                Assert.True(ESO211.PSS());
                Assert.True(ESO211.PSSClose());
                // The session is already closed, so a second close must fail.
                Assert.False(ESO211.PSSClose());
            }
        }

        [Fact]
        public void PpssOpensAndPpssCloseClosesExtendedSession()
        {
            using (new Meter())
            {
                Assert.True(ESO211.PPSS());
                Assert.True(ESO211.PPSSClose());
            }
        }

        [Fact]
        public void IsSyncTimeSetsComputerTimeOnlyInSession()
        {
            using (Meter meter = new Meter("--password 1234"))
            {
                // Time sync is expected to be refused while no parameter session is open.
                Assert.False(ESO211.isSyncTime(500));
                Passwdord.Passwd = 1234;
                Assert.True(ESO211.PSS());
                Assert.True(ESO211.isSyncTime(500));
                // The stub prints the time it received; it must be within 0 to 5 seconds before
                // now.
                Assert.InRange((DateTime.Now - DateTime.Parse(meter.ReadLine())).TotalSeconds, 0, 5);
            }
        }

        [Fact]
        public void WriteSkipsNoiseAndRefusesBadCrc()
        {
            byte[] body = { 0x01, 0x05, 0x01 };
            // The request is 0x5A, then the three body bytes, then their CRC; the CRC covers only
            // the body.
            byte[] request = { 0x5A, 0x01, 0x05, 0x01, crc8.CRC8(body, body.Length) };
            using (new Meter("--noise"))
                Assert.Equal(0x05, ESO211.Write(request, 500)[17]);
            using (new Meter("--tail 20000"))
                Assert.Equal(0x05, ESO211.Write(request, 500)[17]);
            using (new Meter("--corrupt"))
                Assert.Null(ESO211.Write(request, 500));
        }

        [Fact]
        public void LateReplyIsNotReadAsNextAnswer()
        {
            using (new Meter("--delay 400"))
            {
                // With the reply delayed by 400 ms, `PPSS` is expected to fail. `PSSClose`, sent
                // 200 ms later, must fail too rather than take the late reply as its own.
                Assert.False(ESO211.PPSS());
                Thread.Sleep(200);
                Assert.False(ESO211.PSSClose());
            }
        }

        [Fact]
        public void AnswerTablesReadStatusByte()
        {
            Assert.Equal("Неверный код запроса", ESO211.CheckAnswer(0x02, true));
            // Status 0x02 with true and 0x04 with false give the same text, so the flag selects
            // between separate tables.
            Assert.Equal("Неверный код запроса", ESO211.CheckAnswer(0x04, false));
            Assert.Equal("", ESO211.CheckAnswer(0x0B, false));
            Assert.True(ESO211.BoolAnswer(0x00));
            Assert.False(ESO211.BoolAnswer(0x0A));
        }
    }

    /// <summary>
    /// Счетчик-заглушка stubs/meter.py на своем псевдотерминале; IK.port указывает на него, как в главном окне
    /// </summary>
    sealed class Meter : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A GUID in the name gives each `Meter` its own terminal path.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "ttyESO211-" + Guid.NewGuid().ToString("N"));

        public Meter(string options = "")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary directory until it finds the folder that holds
            // stubs/meter.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "meter.py")))
                dir = Path.GetDirectoryName(dir);
            ProcessStartInfo start = new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "meter.py") + " " + path + " " + options);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // The stub's first output line must be its path, so the terminal exists before
            // `SerialPort` is created on it.
            Assert.Equal(path, ReadLine());
            IK.port = new SerialPort(path);
        }

        public string ReadLine()
        {
            return process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kills the stub and waits for it to exit before deleting its terminal path.
            process.Kill();
            process.WaitForExit();
            File.Delete(path);
        }
    }
}
