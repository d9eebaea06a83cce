using System;
using System.Windows.Forms;

namespace A3DataClientUpdate
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application. The form reads its own switches.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new A3DataClientUpdate());
        }
    }
}
