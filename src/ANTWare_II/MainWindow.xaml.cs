/*
 * Opens ANT USB devices into a list of ANT_DevicePanel entries and shows the channel tabs of the
 * selected one. Settings are loaded before the controls are built. With the matching setting on,
 * the profiles saved at the last close are given to newly opened devices by position. deviceAdded
 * and deviceRemoved let other windows follow the list, and changeTabs moves the tabs when the
 * selection changes while each device remembers its last selected tab. Closing saves the settings
 * and device profiles, then shuts each device down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ANT_Managed_Library;
using ANTWare_II.AutoANT;
using ANTWare_II.MessageFiltering;
using ANTWare_II.Profiles;

namespace ANTWare_II
{
    /// <summary>
    /// The program's start: the list of open devices and the channel tabs of the selected one
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A static initializer, so the folder under My Documents is created when the class is
        /// first used; Directory.CreateDirectory does nothing if the folder already exists, and a
        /// failure here surfaces as a TypeInitializationException.
        /// </summary>
        public static String userDirectory = createUserDirectory();   // the user's folder for the program's files, ends with a separator

        public event Action<ANT_DevicePanel> deviceAdded;
        public event Action<ANT_DevicePanel> deviceRemoved;

        private ANT_DevicePanel selectedDevice;

        #region Initialization
        public MainWindow()
        {
            // Loaded first so that SettingsWindow.currentSettings is ready before any control is
            // built.
            SettingsWindow.loadSettings(SettingsProfile.loadSavedSettings());
            InitializeComponent();
        }

        private static String createUserDirectory()
        {
            String directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ANTWare II") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(directory);
            return directory;
        }
        #endregion

        #region Devices
        private void menuItem_OpenDevices_Click(object sender, RoutedEventArgs e)
        {
            int numDevices = ANT_Common.getNumDetectedUSBDevices();
            // Compares the detected devices with the number of entries in the list; for example, 2
            // detected and 2 listed means there is nothing new to open.
            if (numDevices <= stackPanel_DeviceList.Children.Count)
            {
                MessageBox.Show("No ANT devices found that are not open already", "Open Devices");
                return;
            }

            List<ANT_DevicePanel> openedDevices = new List<ANT_DevicePanel>();
            for (byte usbNum = 0; usbNum < numDevices; usbNum++)
            {
                // USB numbers already held by a listed panel are skipped, so only the others are
                // opened.
                if (stackPanel_DeviceList.Children.OfType<ANT_DevicePanel>().Any(devPanel => devPanel.ant_device.getOpenedUSBDeviceNum() == usbNum))
                    continue;
                try
                {
                    // Each device is opened at 57600 baud; a failure is reported and the loop goes
                    // on to the next number.
                    ANT_DevicePanel newDevice = new ANT_DevicePanel(this, new ANT_Device(usbNum, 57600), usbNum.ToString());
                    stackPanel_DeviceList.Children.Add(newDevice);
                    openedDevices.Add(newDevice);
                    if (deviceAdded != null) deviceAdded(newDevice);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open the device on USB# " + usbNum + ": " + ex.Message, "Open Device Error");
                }
            }

            // Only the devices opened by this click receive the saved profiles.
            if (SettingsWindow.currentSettings.saveNload_LastDeviceProfiles && openedDevices.Count > 0)
                loadLastDeviceProfiles(openedDevices);
        }

        /// <summary>
        /// Gives the devices just opened the profiles saved at the last close, in order
        /// </summary>
        private void loadLastDeviceProfiles(List<ANT_DevicePanel> openedDevices)
        {
            List<DeviceProfile> lastProfiles;
            try
            {
                lastProfiles = MultiDeviceProfile.loadMultiDeviceProfile();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Loading the last device profiles failed: " + ex.Message, "Load Device Profiles Error");
                return;
            }

            // Pairs devices and profiles by position and stops at the shorter list: with 3 devices
            // opened and 2 profiles saved, the third keeps its own settings. A profile that fails
            // to load is reported, and the rest still load.
            for (int i = 0; i < openedDevices.Count && i < lastProfiles.Count; i++)
            {
                try
                {
                    openedDevices[i].loadProfile(lastProfiles[i]);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(openedDevices[i].label_Description.Content + ": " + ex.Message, "Load Device Profiles Error");
                }
            }
        }

        /// <summary>
        /// Tells the windows listing devices that a device panel left the list
        /// </summary>
        public void raiseDeviceRemoved(ANT_DevicePanel removedDevice)
        {
            if (deviceRemoved != null) deviceRemoved(removedDevice);
        }

        /// <summary>
        /// Shows the channel tabs of the selected device, none for null
        /// </summary>
        public void changeTabs(ANT_DevicePanel newSelection, TabItem[] newTabs)
        {
            ANT_DevicePanel lastSelection = selectedDevice;
            // Cleared first so that the SelectionChanged events fired while tabs are removed or
            // added do not overwrite the device's lastSelectedChannel.
            selectedDevice = null;
            if (lastSelection != null && newSelection != null && lastSelection != newSelection)
                lastSelection.deSelect(); // calls back with (null, null), which only takes the tabs down

            foreach (TabItem tab in tabControl_ChannelTabHolder.Items)
                tab.Content = null; // the channel panels go into new tabs next time
            tabControl_ChannelTabHolder.Items.Clear();

            if (newSelection != null)
            {
                int lastChannel = newSelection.lastSelectedChannel;
                foreach (TabItem tab in newTabs)
                    tabControl_ChannelTabHolder.Items.Add(tab);
                // Set after the tabs are added so the first tab's automatic selection is not
                // saved; the index restored next is then recorded by the handler as the same
                // value.
                selectedDevice = newSelection;
                tabControl_ChannelTabHolder.SelectedIndex = lastChannel;
            }
        }

        private void tabControl_ChannelTabHolder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from list and combo boxes inside the tabs, so only the
            // tab control's own changes are recorded, and the -1 of an empty tab control is
            // ignored.
            if (e.OriginalSource == tabControl_ChannelTabHolder && selectedDevice != null && tabControl_ChannelTabHolder.SelectedIndex >= 0)
                selectedDevice.lastSelectedChannel = tabControl_ChannelTabHolder.SelectedIndex;
        }
        #endregion

        #region Menu
        private void menuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(this).ShowDialog();
        }

        private void menuItem_Statistics_Click(object sender, RoutedEventArgs e)
        {
            StatisticsWindow.showWindow(this);
        }

        private void menuItem_AutoANT_Click(object sender, RoutedEventArgs e)
        {
            AutoANT_Control.showWindow(this);
        }

        private void menuItem_MessageFiltering_Click(object sender, RoutedEventArgs e)
        {
            List<ANT_ChannelPanel> channels = new List<ANT_ChannelPanel>();
            // Gathers the channel panels of every listed device for the filter dialog.
            foreach (ANT_DevicePanel devPanel in stackPanel_DeviceList.Children)
                channels.AddRange(devPanel.channelPanels);
            new MsgFilterControl(channels).ShowDialog();
        }

        private void menuItem_CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            new VersionPanel().Show();
        }
        #endregion

        #region Closing
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The settings are saved before anything else, whether or not the device profiles are.
            SettingsProfile.saveSettings(SettingsWindow.currentSettings);

            List<ANT_DevicePanel> devices = stackPanel_DeviceList.Children.OfType<ANT_DevicePanel>().ToList();
            if (SettingsWindow.currentSettings.saveNload_LastDeviceProfiles && devices.Count > 0)
            {
                try
                {
                    // A failed save is reported but does not stop the devices from being shut
                    // down.
                    MultiDeviceProfile.saveMultiDeviceProfile(devices);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Saving the device profiles failed: " + ex.Message, "Save Device Profiles Error");
                }
            }

            foreach (ANT_DevicePanel devPanel in devices)
                ANT_Device.shutdownDeviceInstance(ref devPanel.ant_device);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown(); // the other windows close with the main one
        }
        #endregion
    }
}
