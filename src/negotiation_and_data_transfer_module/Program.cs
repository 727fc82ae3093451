using System;
using System.Windows.Forms;

namespace NorroRel.TRAMP.negotiation_and_data_transfer_module
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This blocks until Form1 closes. Windows Forms needs the STAThread attribute on this
            // entry point.
            Application.Run(new Form1());
        }
    }
}
