/*
 * Starts the monitor on a thread-pool task, then keeps the application alive with a Windows Forms
 * message loop that has no form.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ReLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var logger = LogWriter.Instance;
            logger.WriteToLog("Relauncher starting");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Task.Run(() => Monitor.Start());

            Application.Run();
        }
    }
}
