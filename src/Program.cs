using System;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

namespace SystemTrayApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool mutextCreatedNew;
            string mutexIdentification = Assembly.GetExecutingAssembly().GetType().GUID.ToString();
            // A second start finds the named mutex already held and returns at once. The mutex is
            // held until Application.Run returns.
            using (Mutex mutex = new Mutex(false, mutexIdentification, out mutextCreatedNew))
            {
                if (!mutextCreatedNew)
                {
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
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
