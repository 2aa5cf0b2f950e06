using System.IO;
using System.Text;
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
            Assert.Equal(0xA1, crc8.CRC8(data, data.Length));
        }

        [Fact]
        public void PasswordDialogRefusesEmptyEntryAndTakesNumber()
        {
            Passwdord.Passwd = 0;
            password dialog = new password();
            bool refused = false;
            dialog.Shown += (sender, e) =>
            {
                dialog.buttonOK.PerformClick();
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
            File.Delete("setting.dat");
            Assert.Null(PortSetting.Load());
            PortSetting.Save("/dev/ttyS1");
            Assert.Equal("/dev/ttyS1", PortSetting.Load());
            File.Delete("setting.dat");
        }
    }
}
