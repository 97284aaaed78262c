using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.ComponentModel;
using System.Collections.Generic;

namespace SystemTrayApp
{
    public enum DeviceStatus
    {
        NotConnected,
        Connecting,
        Ready,
        Error
    }

    public class ViewManager
    {
        // Need a hidden window AddOwner things off of for actions to be performed on the GUI thread
        private System.Windows.Window _hiddenWindow;

        private IContainer _components = null;
        private NotifyIcon _notifyIcon;

        private DeviceManager _deviceManager;

        // about
        private WpfFormLibrary.View.AboutView _aboutView;
        private WpfFormLibrary.ViewModel.AboutViewModel _aboutViewModel;

        // status
        private WpfFormLibrary.View.StatusView _statusView;
        private WpfFormLibrary.ViewModel.StatusViewModel _statusViewModel;

        // Menu items; properties are set in ContextMenuStrip_Opening
        private ToolStripMenuItem _startDeviceMenuItem, _restartDeviceMenuItem, _stopDeviceMenuItem, _exitMenuItem;

        // last COM port connected to
        private string lastUsedCOMPort;

        public ViewManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;

            _components = new System.ComponentModel.Container();
            // The icon is owned by _components, and Visible makes it appear in the tray
            // immediately.
            _notifyIcon = new NotifyIcon(_components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = SystemTrayApp.Properties.Resources.NotReadyIcon,
                Text = "Mega Drive Digitizer: Not Connected",
                Visible = true
            };

            // Attach event handler after initial setup of ContextMenuStrip
            _notifyIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(ContextMenuStrip_Opening);

            _notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            _notifyIcon.MouseUp += notifyIcon_MouseUp;

            _aboutViewModel = new WpfFormLibrary.ViewModel.AboutViewModel();
            _statusViewModel = new WpfFormLibrary.ViewModel.StatusViewModel();

            // AppIcon reads the device status, so _deviceManager must be assigned before this
            // line.
            _statusViewModel.Icon = this.AppIcon; // share icons with other views so that the app icon appears consistent everywhere
            _aboutViewModel.Icon = _statusViewModel.Icon;

            _hiddenWindow = new Window();
            _hiddenWindow.Hide();
        }

        private System.Windows.Media.ImageSource AppIcon
        {
            get
            {
                // Builds a fresh WPF image on each call: the ready icon only for Ready, and the
                // not-ready icon for every other status. The image copies the icon, which is then
                // disposed.
                using (System.Drawing.Icon icon = (_deviceManager.Status == DeviceStatus.Ready) ? SystemTrayApp.Properties.Resources.ReadyIcon : SystemTrayApp.Properties.Resources.NotReadyIcon)
                {
                    return Imaging.CreateBitmapSourceFromHIcon(
                        icon.Handle,
                        Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }

        private void DisplayStatusMessage(string text)
        {
            // Invoke blocks the caller until the balloon has been set on the window's thread. 3000
            // is the balloon timeout in milliseconds.
            _hiddenWindow.Dispatcher.Invoke(new Action(
                delegate
                {
                    _notifyIcon.BalloonTipText = _deviceManager.DeviceName + ": " + text;
                    _notifyIcon.ShowBalloonTip(3000);
                }));
        }

        public void TryLastSuccessfulConnection()
        {
            try
            {
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\LastPort.txt"))
                { 
                    System.IO.StreamReader file = System.IO.File.OpenText(AppDomain.CurrentDomain.BaseDirectory + "\\LastPort.txt");
                    string savedPort = file.ReadToEnd().Trim();
                    file.Close();
                    // A name shorter than four characters, such as an empty file, is ignored;
                    // "COM1" is the shortest name accepted.
                    if (savedPort.Length >= 4)
                    {
                        // The port is remembered even when it is absent right now, so Reconnect
                        // can still try it later.
                        lastUsedCOMPort = savedPort;
                        List<String> availableComPorts = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                        // Connect runs only when Windows currently lists the port. Any failure
                        // while reading the file is logged, and the app starts not connected.
                        if (availableComPorts.Contains(lastUsedCOMPort))
                        {
                            _deviceManager.Connect(lastUsedCOMPort);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private void UpdateStatusView()
        {

        }

        /// <summary>
        /// attemptedPort is saved only on Ready, so LastPort.txt only ever holds a port that
        /// connected.
        /// </summary>
        public void OnStatusChange(string attemptedPort)
        {
            // Update info in Status View if it's visible
            UpdateStatusView();

            switch (_deviceManager.Status)
            {
                case DeviceStatus.Ready:

                    // In .NET Framework, NotifyIcon.Text throws when it is longer than 63
                    // characters, so DeviceName plus the suffix must stay under that.
                    _notifyIcon.Text = _deviceManager.DeviceName + ": Running";
                    _notifyIcon.Icon = SystemTrayApp.Properties.Resources.ReadyIcon;
                    DisplayStatusMessage("Running");
                    SaveLastUsedPort(attemptedPort);
                    break;

                case DeviceStatus.Connecting:
                    _notifyIcon.Text = _deviceManager.DeviceName + ": Connecting...";
                    _notifyIcon.Icon = SystemTrayApp.Properties.Resources.NotReadyIcon;
                    DisplayStatusMessage("Starting");
                    break;

                case DeviceStatus.NotConnected:
                    _notifyIcon.Text = _deviceManager.DeviceName + ": Not Connected";
                    _notifyIcon.Icon = SystemTrayApp.Properties.Resources.NotReadyIcon;
                    break;

                case DeviceStatus.Error:
                    // There is little distinction between NotConnected and Error. Just display the same icon.
                    _notifyIcon.Text = _deviceManager.DeviceName + ": Error";
                    _notifyIcon.Icon = SystemTrayApp.Properties.Resources.NotReadyIcon;
                    break;

                default:
                    _notifyIcon.Text = _deviceManager.DeviceName + ": -";
                    _notifyIcon.Icon = SystemTrayApp.Properties.Resources.NotReadyIcon;
                    break;
            }

            // Update icons on all windows with new icon
            var appIcon = this.AppIcon;

            // About View
            if (_aboutView != null) _aboutView.Icon = appIcon;

            // Status View
            if (_statusView != null) _statusView.Icon = appIcon;
        }

        private void stopDeviceItem_Click(object sender, EventArgs e)
        {
            // In every other status this click does nothing.
            if (_deviceManager.Status == DeviceStatus.Ready || _deviceManager.Status == DeviceStatus.Connecting)
            {
                _deviceManager.Disconnect();
            }
        }

        /// <summary>
        /// Works only with a remembered port. From Ready it waits 500 ms between closing the port
        /// and reopening it. From Connecting it calls Connect without disconnecting first.
        /// </summary>
        private async void restartDeviceItem_Click(object sender, EventArgs e)
        {
            if (lastUsedCOMPort != null && lastUsedCOMPort.Length > 0)
            {
                if (_deviceManager.Status == DeviceStatus.Ready)
                {
                    _deviceManager.Disconnect();
                    await Task.Delay(500);
                }
                await _deviceManager.Connect(lastUsedCOMPort);
            }
        }

        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, string tooltipText, EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            if (eventHandler != null) { item.Click += eventHandler; }
            item.ToolTipText = tooltipText;
            return item;
        }

        private void ShowStatusView()
        {
            if (_statusView == null)
            {
                _statusView = new WpfFormLibrary.View.StatusView();
                _statusView.DataContext = _statusViewModel;
                // A closed WPF window cannot be shown again, so the next call must create a new
                // one.
                _statusView.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) { _statusView = null; }; // clear reference so we can do this again if necessary
                _statusView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _statusView.Show();
                UpdateStatusView(); // ensures values are up-to-date if window is being re-opened
            }
            else
            {
                _statusView.Activate();
            }
            _statusView.Icon = AppIcon; // ensure icon is up to date
        }

        private void showStatusItem_Click(object sender, EventArgs e)
        {
            ShowStatusView();
        }

        private void ShowAboutView()
        {
            if (_aboutView == null)
            {
                _aboutView = new WpfFormLibrary.View.AboutView();
                _aboutView.DataContext = _aboutViewModel;
                _aboutView.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { _aboutView=null;  }; // clear reference so we can do this again if necessary
                _aboutView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _aboutView.Show();
            }
            else
            {
                _aboutView.Activate();
            }
            _aboutView.Icon = AppIcon; // ensure icon is up to date
            // These entries are added every time the window is shown, not only when it is created.
            _aboutViewModel.AddVersionInfo("Version", "0.1");
            _aboutViewModel.AddVersionInfo("About", 
                "This app connects to a Mega Drive running a\n" +
                "Mega Everdrive X7 via it's USB port.\n\n" +
                "Commands can be sent to this app on port 11,000.\n" +
                "Please make sure you have that port free\n" +
                "and enabled in your firewall for this app to work.");
        }

        private void showHelpItem_Click(object sender, EventArgs e)
        {
            ShowAboutView();
        }

        private void exitItem_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowAboutView();
        }
        
        /// <summary>
        /// Right-click already opens the menu through NotifyIcon itself. Left-click reaches the
        /// same non-public method by reflection, which places the menu the same way.
        /// </summary>
        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) // only left-clicks on the button should show the context menu
            {
                // Forces context menu NotifyIcon to be shown where it expands upwards from NotifyIcon
                // bottom and right aligned without this final cursor position being part of the context menu area.
                System.Reflection.MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                mi.Invoke(_notifyIcon, null);
            }
        }

        /// <summary>
        /// The menu item fields are null until the first ContextMenuStrip_Opening, so this method
        /// may only run after they are built.
        /// </summary>
        private void SetMenuItems()
        {
            switch (_deviceManager.Status)
            {
                case DeviceStatus.Connecting:
                    _startDeviceMenuItem.Enabled = false;
                    _restartDeviceMenuItem.Enabled = false;
                    _stopDeviceMenuItem.Enabled = true;
                    _exitMenuItem.Enabled = true;
                    break;
                case DeviceStatus.Ready:
                    _startDeviceMenuItem.Enabled = false;
                    _restartDeviceMenuItem.Enabled = true;
                    _stopDeviceMenuItem.Enabled = true;
                    _exitMenuItem.Enabled = true;
                    break;
                case DeviceStatus.NotConnected:
                    _startDeviceMenuItem.Enabled = true;
                    _restartDeviceMenuItem.Enabled = false;
                    _stopDeviceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
                // Error leaves only About and Exit usable, and even Connect is blocked.
                case DeviceStatus.Error:
                    _startDeviceMenuItem.Enabled = false;
                    _restartDeviceMenuItem.Enabled = false;
                    _stopDeviceMenuItem.Enabled = false;
                    _exitMenuItem.Enabled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// when user clicks "auto"
        /// </summary>
        private void AttemptToConnectToMD_Auto(object sender, EventArgs e)
        {
            // A null port means automatic port selection, which DeviceManager marks as "AUTO", so
            // the AUTO item is checked where WhichPort is "AUTO".
            _deviceManager.Connect(null);
        }

        /// <summary>
        /// When user clicks a specific port
        /// </summary>
        private void AttemptToConnectToMD_COM(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem)
            {
                // The item's text is the port name exactly as GetPortNames returned it.
                _deviceManager.Connect((sender as ToolStripMenuItem).Text);
            }
        }

        private void SaveLastUsedPort(string port)
        {
            // A text file is written to AppDomain.CurrentDomain.BaseDirectory, named LastPort.txt
            this.lastUsedCOMPort = port;
            try
            {
                // The file is overwritten. If writing fails, the port is remembered only in memory
                // for this session.
                System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\LastPort.txt", port); // creates the file if it doesn't exist
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // whatever, not important enough to show an error
            }
        }
        /// <summary>
        /// The whole menu is rebuilt on every open, so the port list and enabled states match the
        /// current status. Clearing it first stops old items and their handlers from piling up.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Always allow the menu to be opened, even if there are no commands available at this time
            e.Cancel = false;

            // Clear menu
            _notifyIcon.ContextMenuStrip.Items.Clear();
            
            ToolStripMenuItem menuItem;

            // add the list of COM ports as menu items:
            ToolStripMenuItem menuItemSelectComPort = new ToolStripMenuItem();
            menuItemSelectComPort.Text = _deviceManager.Status == DeviceStatus.Ready ? "Connected to " + _deviceManager.WhichPort() : "Connect";
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();

            string whichPort = _deviceManager.WhichPort();// valid but if we're not connected, we'll still get back what the last port was, and different DeviceModules may calculate this differently

            menuItem = new ToolStripMenuItem();
            menuItem.Text = "AUTO";
            menuItem.Click += new EventHandler(AttemptToConnectToMD_Auto);
            menuItem.Checked = (whichPort == null || whichPort == "AUTO"); // AUTO means port = null or "AUTO"
            menuItemSelectComPort.DropDownItems.Add(menuItem);

            for (int i = 0; i < portNames.Length; i++)
            {
                menuItem = new ToolStripMenuItem();
                menuItem.Text = portNames[i];
                // This is an exact, case-sensitive string match against the port reported by the
                // device manager.
                menuItem.Checked = (whichPort != null && portNames[i].Equals(whichPort));
                menuItem.Click += new EventHandler(AttemptToConnectToMD_COM);
                menuItemSelectComPort.DropDownItems.Add(menuItem);
            }
            // This is the parent "Connect" submenu, so disabling it also blocks AUTO and every
            // port.
            _startDeviceMenuItem = menuItemSelectComPort;
            _notifyIcon.ContextMenuStrip.Items.Add(menuItemSelectComPort);

            // Reconnect to the last used port
            _restartDeviceMenuItem = ToolStripMenuItemWithHandler("Reconnect", "Reconnects to the Mega Drive",
                        new EventHandler(restartDeviceItem_Click));
            _notifyIcon.ContextMenuStrip.Items.Add(_restartDeviceMenuItem);

            // Disconnect from the device being captured
            _stopDeviceMenuItem = ToolStripMenuItemWithHandler("Disconnect", "Disconnects from the Mega Drive",
                        new EventHandler(stopDeviceItem_Click));
            _notifyIcon.ContextMenuStrip.Items.Add(_stopDeviceMenuItem);
            
            // Separator
            _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Open help window
            _notifyIcon.ContextMenuStrip.Items.Add(ToolStripMenuItemWithHandler("&About", "Shows the About dialog",
                        new EventHandler(showHelpItem_Click)));

            // Separator
            _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Exit application
            _exitMenuItem = ToolStripMenuItemWithHandler("&Exit", "Exits System Tray App", new EventHandler(exitItem_Click));
            _notifyIcon.ContextMenuStrip.Items.Add(_exitMenuItem);

            // This must run last, because it sets the enabled state of the items built above.
            SetMenuItems();
        }
    }
}
