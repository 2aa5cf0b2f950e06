using System;
using System.Windows.Forms;

namespace Configurator
{
    static class Program
    {
        /// <summary>
        /// Точка входа: главное окно конфигуратора
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
