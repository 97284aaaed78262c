/*
 * Lets only one instance run: a named mutex keyed by the Guid attribute on Program is created, and
 * if it already existed the process quits at once. Otherwise it runs the tray application context
 * on this STA thread until exit, showing any exception in a message box.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SystemTrayApp
{
    [Guid("afcdff33-9a79-4933-bcc2-d752358fe362")]
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool mutexCreatedNew;
            string mutexIdentification = typeof(Program).GUID.ToString();
            using (Mutex mutex = new Mutex(false, mutexIdentification, out mutexCreatedNew))
            {
                if (!mutexCreatedNew)
                {
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // Building the context connects to the device and starts the socket thread, so
                    // setup failures are also caught here.
                    var viewContext = new STAApplicationContext();
                    Application.Run(viewContext);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error");
                }
            }
        }
    }
}
