using System.Windows.Forms;
using System.Threading;

namespace SystemTrayApp
{
    public class STAApplicationContext : ApplicationContext
    {
        private ViewManager _viewManager;
        public static DeviceManager _deviceManager;
        private Thread asyncSocketListener = null;

        public STAApplicationContext()
        {
            // Create new DeviceManager
            _deviceManager = new DeviceManager();

            // Create and setup the ViewManager since it needs a DeviceManager to exist
            _viewManager = new ViewManager(_deviceManager);
            // Subscribe before TryLastSuccessfulConnection, so status changes from that first
            // connect already update the tray icon.
            _deviceManager.OnStatusChange += new DeviceManager.StatusChangeEvent(_viewManager.OnStatusChange);

            // Try the last successful connection
            _viewManager.TryLastSuccessfulConnection();

            // start listening to the socket on 11000
            AsynchronousSocketListener asyncListener = new AsynchronousSocketListener();
            // The listener runs on its own thread so that the message loop is not blocked.
            asyncSocketListener = new Thread(asyncListener.StartListening);
            asyncSocketListener.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // Release references
            if (_deviceManager != null && _viewManager != null)
            {
                // Removing a newly built delegate works because delegates with the same target and
                // method compare equal.
                _deviceManager.OnStatusChange -= new DeviceManager.StatusChangeEvent(_viewManager.OnStatusChange);
            }

            if (_deviceManager != null) _deviceManager.Disconnect();

            // end listening to the socket on 11000
            if (asyncSocketListener != null) asyncSocketListener.Abort();

            _deviceManager = null;
            _viewManager = null;
        }
    }
}
