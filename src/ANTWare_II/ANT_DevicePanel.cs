/*
 * Hosts one opened ANT device in the device list and maps the panel's buttons, check boxes and
 * combo boxes onto calls to the ANT_Device instance, echoing outcomes to the feedback display.
 * Channel panels are built lazily on first access to channelPanels, one per device channel, and
 * are dropped again after a CW test or on release. Clicking the panel selects it and hands one tab
 * per channel to the parent window. Every device response goes to a general printing handler. A
 * script dump to file adds a second response handler that writes the dump in the same D/E/C line
 * format that script loading reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ANTWare_II.Profiles;
using System.IO;
using Microsoft.Win32;
using ANT_Managed_Library;
using System.Data;
using System.Threading;

/// <summary>
/// Panel Enclosing a ANT Device to Operate
/// Composed of Channel Panel(s)
/// </summary>
namespace ANTWare_II
{
    public partial class ANT_DevicePanel : UserControl
    {
        /// <summary>
        /// Owning window; used to swap channel tabs, reach the device list and its scroll viewer,
        /// and report removal.
        /// </summary>
        public MainWindow hParentWindow;
        /// <summary>
        /// Backing list for channelPanels; null means the panels have not been built yet or were
        /// discarded, so the next read rebuilds them.
        /// </summary>
        private List<ANT_ChannelPanel> _chPanels;
        public List<ANT_ChannelPanel> channelPanels
        {
            get
            {
                // Lazy build: panels are created on first read, so reset and release code must
                // check _chPanels or channelsCreated instead of reading channelPanels, which would
                // create them.
                if (_chPanels == null)
                {
                    _chPanels = new List<ANT_ChannelPanel>();
                    for (int i = 0; i < ant_device.getNumChannels(); i++)
                    {
                        ANT_ChannelPanel temp = new ANT_ChannelPanel(this, ant_device.getChannel(i));
                        temp.label_ChannelTitle.Content = "Device " + deviceLabel + ": Channel " + i;
                        // Each channel's device number defaults to the profile's device number
                        // plus the channel index, e.g. a default of 100 gives channel 2 the value
                        // 102.
                        temp.textBox_deviceNum.Text = (temp.currentProfile.deviceNumber + i).ToString();
                        _chPanels.Add(temp);
                    }
                }
                return _chPanels;
            }
        }

        /// <summary>
        /// True only once channelPanels has been read at least once since construction or the last
        /// closeChannelPanels.
        /// </summary>
        public bool channelsCreated
        {
            get
            {
                if (_chPanels == null) return false;
                return true;
            }
        }

        public bool isSelectedDevice = false;
        public int lastSelectedChannel = 0;

        public ANT_Device ant_device;
        internal string deviceLabel;
        /// <summary>
        /// Open writer for an in-progress script dump; set in button_ScriptDump_Click and closed by
        /// saveScriptDump when the dump ends or fails.
        /// </summary>
        StreamWriter dumpFile;

        #region Initialization
        public ANT_DevicePanel(MainWindow parentWindow, ANT_Device deviceInstance, string deviceLabel)
        {
            InitializeComponent();

            this.hParentWindow = parentWindow;
            this.ant_device = deviceInstance;
            this.deviceLabel = deviceLabel;

            label_Description.Content = "Device " + deviceLabel;

            textBox_Capabilities.FontSize = 9.0;
            // The baud rate is shown in thousands, e.g. 57600 displays as "57.6k", followed by the
            // capability text from the device.
            textBox_Capabilities.Text = "USB# " + ant_device.getOpenedUSBDeviceNum() + ", Baud " + ant_device.getOpenedUSBBaudRate() / 1000.0 + "k" + Environment.NewLine + ant_device.getDeviceCapabilities().printCapabilities();

            // Offers network numbers 0 to maxNetworks-1; the selected index is used directly as
            // the network number when setting a key.
            for (int i = 0; i < ant_device.getDeviceCapabilities().maxNetworks; i++)
                comboBox_NetNumber.Items.Add(i);
            comboBox_NetNumber.SelectedIndex = 0;

            // Disabling unsupported controls also makes the check box handlers below do nothing,
            // since they act only while their box is enabled.
            if (!ant_device.getDeviceCapabilities().ExtendedMessaging) checkBox_EnableRxExtMsg.IsEnabled = false;
            if (!ant_device.getDeviceCapabilities().OnboardLED) checkBox_EnableLED.IsEnabled = false;
            if (!ant_device.getDeviceCapabilities().SerialNumber) button_GetSerial.IsEnabled = false;
            if (!ant_device.getDeviceCapabilities().ScriptSupport) grid_ScriptCommands.IsEnabled = false;
            if (!ant_device.getDeviceCapabilities().FIT)
            {
                button_SetFitState.IsEnabled = false;
                comboBox_fitState.IsEnabled = false;
                button_AdjustPairingSettings.IsEnabled = false;
                comboBox_pairSettings.IsEnabled = false;
                comboBox_searchSettings.IsEnabled = false;
                comboBox_trackSettings.IsEnabled = false;
                label_search.IsEnabled = false;
                label_pair.IsEnabled = false;
                label_track.IsEnabled = false;
            }

            if (SettingsWindow.currentSettings.expandersOpenByDefault) expander_DeviceDisplay.IsExpanded = true;
            // Every response from this device is printed through ant_device_deviceResponse for the
            // life of the panel.
            ant_device.deviceResponse += new ANT_Device.DeviceResponseHandler(ant_device_deviceResponse);

            _chPanels = null;
        }

        public void loadProfile(DeviceProfile profToLoad)
        {
            // Loads as many channel profiles as both sides have. For example, 4 panels and 2
            // profiles loads channels 0 and 1, then the count check below throws after the network
            // keys are set.
            for (int i = 0; i < channelPanels.Count && i < profToLoad.channelProfiles.Count; i++)
                channelPanels[i].loadProfile(profToLoad.channelProfiles[i]);

            // netNums and netKeys are read as parallel lists by index; a failed key write throws
            // at once, skipping the remaining keys and the count check.
            for (int i = 0; i < profToLoad.netNums.Count; i++)
            {
                if (!ant_device.setNetworkKey(profToLoad.netNums[i], profToLoad.netKeys[i], 500))
                    throw new Exception("Failed to set network key");
            }

            if (channelPanels.Count != profToLoad.channelProfiles.Count)
                throw new Exception("Number of channels don't match, only " + Math.Min(channelPanels.Count, profToLoad.channelProfiles.Count) + " channel(s) loaded.");
        }

        public DeviceProfile getProfile()
        {
            DeviceProfile profToSave = new DeviceProfile();
            // Only the channel profiles are gathered, in channel order, each taken from its
            // panel's current GUI values.
            foreach (ANT_ChannelPanel chPanel in channelPanels)
                profToSave.channelProfiles.Add(chPanel.getGUICompleteProfile());
            return profToSave;
        }

        /// <summary>
        /// Default event handler for device responses
        /// <para>Prints each response to the feedback display</para>
        /// </summary>
        /// <param name="response">ANT Response</param>
        void ant_device_deviceResponse(ANT_Response response)
        {
            string displayString;
            // For channel events the payload is read as channel, then the message ID being
            // answered, then an event code; the event code line is added only when it differs from
            // NO_EVENT.
            if (response.responseID == ((byte)ANT_ReferenceLibrary.ANTMessageID.EVENT_0x40))
            {
                displayString = (ANT_ReferenceLibrary.ANTMessageID)response.messageContents[1] + ", Ch:" + response.messageContents[0];
                if (response.messageContents[2] != ((byte)ANT_ReferenceLibrary.ANTEventID.NO_EVENT_0x0))
                    displayString += Environment.NewLine + ((ANT_ReferenceLibrary.ANTEventID)response.messageContents[2]).ToString();
            }
            else
            {
                displayString = ((ANT_ReferenceLibrary.ANTMessageID)response.responseID).ToString();
            }
            // Adds a raw line with the ID in hex without leading zeros and the payload as
            // dash-separated hex, e.g. "::40, 00-46-01".
            displayString += Environment.NewLine + "::" + Convert.ToString(response.responseID, 16) + ", " + BitConverter.ToString(response.messageContents);
            printLine(displayString);
        }
        #endregion

        #region Update GUI Interface

        private void printLine(string toPrint)
        {
            // Each entry starts with a new line, so successive prints stack in the feedback
            // display.
            feedbackDisplay.print(Environment.NewLine + toPrint);
        }

        private void select()
        {
            isSelectedDevice = true;
            // Reading channelPanels here builds the panels if needed. Each becomes the content of
            // one tab, and the parent window shows these tabs for this device.
            TabItem[] deviceTabs = new TabItem[ant_device.getNumChannels()];
            for (int i = 0; i < deviceTabs.Length; i++)
            {
                TabItem tempTab = new TabItem();
                tempTab.Content = channelPanels[i];
                tempTab.Header = "Channel " + i;
                deviceTabs[i] = tempTab;
            }
            hParentWindow.changeTabs(this, deviceTabs);
            border_Container.BorderBrush = System.Windows.Media.Brushes.LightSlateGray;
        }

        public void deSelect()
        {
            isSelectedDevice = false;
            // Deselecting collapses the device details and clears the parent's channel tabs.
            if (expander_DeviceDisplay.IsExpanded) expander_DeviceDisplay.IsExpanded = false;
            hParentWindow.changeTabs(null, null);
            border_Container.BorderBrush = new SolidColorBrush(Color.FromArgb(207, 67, 67, 67));
        }
        #endregion

        #region GUI Interface Events
        private void expander_DeviceDisplay_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the Reset and Release buttons are ignored here so that pressing them does
            // not also select the device.
            if (!button_Reset.IsMouseOver && !button_Release.IsMouseOver)
            {
                // accumDevHeight sums the heights of the panels above this one. endOfDevice adds
                // this panel's height, plus 255 if the details expander is open. For example,
                // panels of 100 and 100 above this 120-high panel give 200 and 320.
                double accumDevHeight = 0.0;
                if (!isSelectedDevice)
                {
                    select();
                    double endOfDevice;
                    if (expander_DeviceDisplay.IsExpanded) endOfDevice = 255.0;
                    else endOfDevice = 0.0;
                    foreach (ANT_DevicePanel devPanel in hParentWindow.stackPanel_DeviceList.Children)
                    {
                        if (devPanel == this)
                        {
                            endOfDevice += accumDevHeight + devPanel.ActualHeight;
                            break;
                        }
                        else accumDevHeight += devPanel.ActualHeight;
                    }

                    // Scrolls so that the panel's top is visible if it lies above the viewport, or
                    // its bottom if it lies below. With the values above, an offset of 0 and a
                    // viewport of 250, the offset becomes 320 - 250 = 70. The bottom case applies
                    // only while the expander is closed.
                    if (accumDevHeight < hParentWindow.scrollViewer_deviceList.VerticalOffset) hParentWindow.scrollViewer_deviceList.ScrollToVerticalOffset(accumDevHeight);
                    else if (endOfDevice > hParentWindow.scrollViewer_deviceList.VerticalOffset + hParentWindow.scrollViewer_deviceList.ViewportHeight && !expander_DeviceDisplay.IsExpanded)
                        hParentWindow.scrollViewer_deviceList.ScrollToVerticalOffset(endOfDevice - hParentWindow.scrollViewer_deviceList.ViewportHeight);
                }
            }
        }

        private void button_FeedbackSize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the feedback display between 105 and 315 units high; the button's text
            // records the current state.
            if (button_FeedbackSize.Content.Equals("More"))
            {
                feedbackDisplay.Height = 315;
                button_FeedbackSize.Content = "Less";
            }
            else
            {
                feedbackDisplay.Height = 105; 
                button_FeedbackSize.Content = "More";
            }
        }

        private void button_Reset_Click(object sender, RoutedEventArgs e)
        {
            printLine("Resetting Device...");
            ant_device.ResetSystem(200);
            // After the reset, channel panels that already exist get default profiles built from
            // the device capabilities, so their displayed state matches the reset device.
            resetChannelSettings();
        }

        private void resetChannelSettings()
        {
            if (channelsCreated)
            {
                foreach (ANT_ChannelPanel chpan in _chPanels)
                {
                    // Fresh profile per channel, then the panel refreshes its highlighted fields
                    // and its status and ID display from it.
                    chpan.currentProfile = new ChannelProfile(ant_device.getDeviceCapabilities());
                    chpan.refreshYellowStates();
                    chpan.refreshStatusAndID();
                }
            }
        }

        /// <summary>
        /// Detaches every existing channel panel and discards the list, so the next read of
        /// channelPanels builds new panels; the tab control is refreshed to drop the stale content.
        /// </summary>
        private void closeChannelPanels()
        {
            if (_chPanels != null)
            {
                foreach (ANT_ChannelPanel chpan in _chPanels)
                    chpan.removeRemote(null);
            }
            _chPanels = null;
            this.hParentWindow.tabControl_ChannelTabHolder.Items.Refresh();
        }

        private void button_Release_Click(object sender, RoutedEventArgs e)
        {
            // Order: leave the parent's tabs, leave the list, notify the parent, detach the
            // channel panels, and only then shut down the device instance they were using.
            if (isSelectedDevice) deSelect();
            hParentWindow.stackPanel_DeviceList.Children.Remove(this);
            hParentWindow.raiseDeviceRemoved(this);

            if (_chPanels != null)
            {
                foreach (ANT_ChannelPanel chpan in _chPanels)
                    chpan.removeRemote(null);
            }

            ANT_Device.shutdownDeviceInstance(ref ant_device);
        }

        private void checkBox_EnableRxExtMsg_Checked(object sender, RoutedEventArgs e)
        {
            // The IsEnabled check stops re-entry. When a failure reverts IsChecked, the opposite
            // handler fires while the box is disabled and so does nothing. It also makes the
            // handler inert when the device lacks the feature.
            if (checkBox_EnableRxExtMsg.IsEnabled)
            {
                checkBox_EnableRxExtMsg.IsEnabled = false;
                if (ant_device.enableRxExtendedMessages(true, 500)) printLine("Enabled Receiving Extended Message Data");
                else
                {
                    // Reverts the box so that it shows the device's actual state after a failed
                    // command.
                    checkBox_EnableRxExtMsg.IsChecked = false;
                    printLine("Failed to Enable Extended Messages Data");
                    System.Windows.MessageBox.Show("Enabling Extended Message Detail on Receive Failed", "Enable Ext Msg Details on Rx Error");
                }
                checkBox_EnableRxExtMsg.IsEnabled = true;
            }
        }

        private void checkBox_EnableRxExtMsg_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_EnableRxExtMsg.IsEnabled)
            {
                checkBox_EnableRxExtMsg.IsEnabled = false;
                // Same disable, send and revert pattern as the Checked handler, with the states
                // reversed.
                if (ant_device.enableRxExtendedMessages(false, 500)) printLine("Disabled Receiving Extended Message Data");
                else
                {
                    printLine("Failed to Disable Extended Messages Data");
                    checkBox_EnableRxExtMsg.IsChecked = true;
                    System.Windows.MessageBox.Show("Disabling Extended Message Detail on Receive Failed", "Enable Ext Msg Details on Rx Error");
                }
                checkBox_EnableRxExtMsg.IsEnabled = true;
            }
        }

        private void checkBox_EnableLED_Checked(object sender, RoutedEventArgs e)
        {
            // Same guard as the extended-message box: the box is disabled during the command so
            // that reverting IsChecked on failure does not send the opposite command.
            if (checkBox_EnableLED.IsEnabled)
            {
                checkBox_EnableLED.IsEnabled = false;
                if (ant_device.EnableLED(true, 500)) printLine("Enabled LED");
                else
                {
                    printLine("Failed to Enable LED");
                    checkBox_EnableLED.IsChecked = false;
                    System.Windows.MessageBox.Show("Enabling LED Failed", "Enable LED Error");
                }
                checkBox_EnableLED.IsEnabled = true;
            }
        }

        private void checkBox_EnableLED_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_EnableLED.IsEnabled)
            {
                checkBox_EnableLED.IsEnabled = false;
                // A failed disable re-checks the box, and that Checked event is ignored because
                // the box is still disabled.
                if (ant_device.EnableLED(false, 500)) printLine("Disabled LED");
                else
                {
                    printLine("Failed to Disable LED");
                    checkBox_EnableLED.IsChecked = true;
                    System.Windows.MessageBox.Show("Disabling LED Failed", "Enable LED Error");
                }
                checkBox_EnableLED.IsEnabled = true;
            }
        }

        private void button_GetVersion_Click(object sender, RoutedEventArgs e)
        {
            printLine("Requesting Version...");
            try
            {
                ANT_Response response = ant_device.requestMessageAndResponse(ANT_ReferenceLibrary.RequestMessageID.RESPONSE_VERSION_0x3E, 500);
                // The version bytes are decoded as ASCII excluding the final payload byte; a
                // device that does not answer lands in the catch with a hint that the command may
                // be unsupported.
                printLine("ANT Version: " + new ASCIIEncoding().GetString(response.messageContents, 0, response.messageContents.Length - 1));
            }
            catch (Exception ex)
            {
                printLine("Request for Version Failed");
                System.Windows.MessageBox.Show(ex.Message + " (Device may not support this command)", "Error Requesting Version");
            }
        }

        private void button_GetSerial_Click(object sender, RoutedEventArgs e)
        {
            printLine("Requesting Serial...");
            try
            {
                ANT_Response response = ant_device.requestMessageAndResponse(ANT_ReferenceLibrary.RequestMessageID.RESPONSE_SERIAL_NUMBER_0x61, 500);
                // The serial is assembled little-endian from the first four bytes, e.g. 01 02 03
                // 04 gives 0x04030201. The cast to uint prints values whose top bit is set as
                // positive numbers.
                int serial = response.messageContents[0];
                serial += (response.messageContents[1] << 8);
                serial += (response.messageContents[2] << 16);
                serial += (response.messageContents[3] << 24);
                printLine("Serial #: " + (uint)serial);
            }
            catch (Exception ex)
            {
                printLine("Request for Serial # Failed");
                System.Windows.MessageBox.Show(ex.Message, "Error Requesting Serial #");
            }
        }

        private void button_setTxPower_Click(object sender, RoutedEventArgs e)
        {
            // The list index is reversed into the power enum: index 0 becomes value 3 and index 3
            // becomes value 0.
            if (ant_device.setTransmitPowerForAllChannels((ANT_ReferenceLibrary.TransmitPower)(3 - comboBox_TxPower.SelectedIndex), 500))
                printLine("Set All Channel Tx Power to " + Environment.NewLine + (ANT_ReferenceLibrary.TransmitPower)(3 - comboBox_TxPower.SelectedIndex));
            else
            {
                printLine("Failed to set all channel tx power");
                System.Windows.MessageBox.Show("Setting Transmit Power For All Channels Failed", "Set All Channel Tx Power Failed");
            }
        }

        private void button_SetNetworkKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The key text must parse as hex with both length bounds set to 8; parse errors
                // and a failed write both end in the catch below.
                byte[] keyToSet = MessagingPanel.parseTextBoxHex(textBox_NetworkKey, 8, 8);
                if (!ant_device.setNetworkKey((byte)comboBox_NetNumber.SelectedIndex, keyToSet, 500)) throw new Exception("Failed to set network key");
                printLine("Set Network Key on net " + (byte)comboBox_NetNumber.SelectedIndex + " to " + Environment.NewLine + textBox_NetworkKey.Text);
            }
            catch (Exception ex)
            {
                printLine("Failed to set network key");
                System.Windows.MessageBox.Show(ex.Message, "Set Network Key Error");
            }
        }

        private void button_StartCWTest_Click(object sender, RoutedEventArgs e)
        {
            printLine("Starting CW Test...");
            try
            {
                ANT_ReferenceLibrary.TransmitPower powerToTest = (ANT_ReferenceLibrary.TransmitPower)(3 - comboBox_CWPower.SelectedIndex);
                // The frequency is parsed as a decimal byte, so text outside 0 to 255 or
                // non-numeric text throws before anything is sent.
                byte freqToTest = byte.Parse(textBox_CW_RFreq.Text);
                if (!ant_device.startCWTest(powerToTest, freqToTest, 500))
                    throw new Exception("Failed to start CW test mode");
                // Once the device is in CW test mode the channel panels are discarded; only a
                // reset returns the device to normal operation.
                closeChannelPanels();
                printLine("In CW Test Mode, Reset to end");
            }
            catch (Exception ex)
            {
                printLine("Failed to start CW test");
                System.Windows.MessageBox.Show(ex.Message, "Start CW Test Error");
            }
        }

        private void button_RequestMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Takes exactly one hex byte as the requested message ID and a decimal channel
                // number. The returned response is not used here; the device's response events
                // still reach the general printing handler.
                byte[] cmdID = MessagingPanel.parseTextBoxHex(textBox_ReqMsgID, 1, 1);
                byte chanNum = byte.Parse(textBox_ReqMsgChNum.Text);
                printLine("Manual Msg Req: 0x" + BitConverter.ToString(cmdID) + " on ch " + chanNum + "...");
                ant_device.requestMessageAndResponse(chanNum, (ANT_ReferenceLibrary.RequestMessageID)cmdID[0], 500);
            }
            catch (Exception ex)
            {
                printLine("Manual Message Request Failed");
                System.Windows.MessageBox.Show(ex.Message, "Manual Message Request Error");
            }
        }

        private void button_WriteMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The payload may be empty (a minimum of 0 bytes). The ID is printed in decimal
                // and the payload in hex, e.g. ID 0x4E with bytes 00 01 prints "Writing msg:
                // 78,00-01".
                byte[] rawMsgContents = MessagingPanel.parseTextBoxHex(textBox_WriteMessage, 0, int.MaxValue);
                byte[] msgID = MessagingPanel.parseTextBoxHex(textBox_WriteMsgID, 1, 1);
                printLine("Writing msg: " + msgID[0] + "," + BitConverter.ToString(rawMsgContents));
                if (!ant_device.writeRawMessageToDevice(msgID[0], rawMsgContents)) throw new Exception("Writing Message Failed");
            }
            catch (Exception ex)
            {
                printLine("Write Manual Message Failed");
                System.Windows.MessageBox.Show(ex.Message, "Write Message Error");
            }
        }

        private void button_ScriptLoad_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = MainWindow.userDirectory;
            openFileDialog1.Filter = "Text (*.txt)|*.txt";

            if (openFileDialog1.ShowDialog() != true) return;

            printLine("Load Script Begin >>>");
            StreamReader dataInput = null;
            try
            {
                dataInput = new StreamReader(openFileDialog1.FileName);
                // Script memory is cleared before the first line is sent, so a failure partway
                // through leaves only the lines already written in memory.
                if (!ant_device.script_Clear(500)) throw new Exception("Failed to clear NVM");
                printLine(">>>Load: Clear NVM");

                while (!dataInput.EndOfStream)
                {
                    string inputLine = dataInput.ReadLine();
                    string workingLine = inputLine;

                    // Everything from the first '/' onward is treated as a comment, e.g. "C
                    // [4E][00] // go" becomes "C [4E][00]"; lines that are empty after trimming
                    // are skipped.
                    if (workingLine.Contains("/")) workingLine = workingLine.Remove(workingLine.IndexOf('/'));
                    workingLine = workingLine.Trim();
                    if (!workingLine.Equals(""))
                    {
                        switch (workingLine[0])
                        {
                            case ('D'):
                                byte defaultSector;
                                // A 'D' line sets the default sector from one hex byte, e.g. "D
                                // 0A" sends 10 and prints it in decimal.
                                try {defaultSector = Convert.ToByte(workingLine.Substring(1).Trim(), 16);}
                                catch (Exception ex) { throw new Exception(ex.Message + Environment.NewLine + "Failed to parse default sector byte on line \"" + inputLine + "\""); }
                                if (!ant_device.script_setDefaultSector(defaultSector, 500)) throw new Exception("Setting default sector failed");
                                printLine(">>>Load: Default sector to " + defaultSector);
                                break;
                            case ('E'):
                                // An 'E' line must be the single letter, with nothing after it
                                // once comments are stripped.
                                if (workingLine.Length > 1) throw new Exception("Stray characters on end sector line \"" + inputLine + "\"");
                                if (!ant_device.script_endSector(500)) throw new Exception("Ending sector failed");
                                printLine(">>>Load: End sector");
                                break;
                            case ('C'):
                                // Nothing may follow the last ']'. A 'C' line with no ']' at all
                                // also fails here, because LastIndexOf returns -1 and the whole
                                // line counts as trailing text.
                                if (workingLine.Substring(workingLine.LastIndexOf("]") + 1).Length > 0) throw new Exception("Stray characters after last bracket \"" + inputLine + "\"");
                                // Splits on the brackets, e.g. "[4E][00][01]" yields "4E", "00"
                                // and "01", each parsed as a hex byte into the command sent to the
                                // device.
                                string[] commandReadIn = workingLine.Substring(1).Trim().Split(new string[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
                                byte[] commandSend = new byte[commandReadIn.Length];

                                for (int i = 0; i < commandReadIn.Length; i++)
                                {
                                    try {commandSend[i] = Convert.ToByte(commandReadIn[i], 16);}
                                    catch (Exception ex) { throw new Exception(ex.Message + Environment.NewLine + "Failed to parse command byte on line \"" + inputLine + "\""); }
                                }

                                if (!ant_device.script_Write(commandSend, 500)) throw new Exception("Writing command failed");
                                printLine(">>>Load: Command " + BitConverter.ToString(commandSend));
                                break;
                            default:
                                throw new Exception("Bad leading character on line \"" + inputLine + "\"");
                        }
                    }
                }
                // Pauses the calling thread for 300 ms after the last line before reporting
                // success.
                Thread.CurrentThread.Join(300);
                printLine(">>>Load script: SUCCESS");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Load Script Error");
                printLine(">>>Load script: FAIL");
            }
            finally
            {
                // The reader is closed whether loading succeeded, failed in parsing or failed in a
                // device command.
                if (dataInput != null) dataInput.Close();
            }
        }

        private void button_ScriptDump_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox_ScriptDumpToFile.IsChecked == true)
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                // Suggested file name includes the device label and the date with '/' replaced by
                // '-', since a slash cannot appear in a file name.
                saveFileDialog1.FileName = "NVM_Dump_Dev-" + deviceLabel + "_" + DateTime.Now.ToShortDateString().Replace('/','-') + ".txt";
                saveFileDialog1.Filter = "Text (*.txt)|*.txt";

                if (saveFileDialog1.ShowDialog() != true) return;

                // Unsubscribing first keeps the dump handler from being attached twice, and any
                // writer left from an earlier dump is closed before the new file is opened.
                ant_device.deviceResponse -= saveScriptDump;
                if (dumpFile != null) dumpFile.Close();
                dumpFile = new StreamWriter(saveFileDialog1.FileName);
                ant_device.deviceResponse += saveScriptDump;                
            }
            printLine("Requesting Current Scripts Dump...");
            // The dump is requested whether or not a file was chosen; without a file, its
            // responses are only printed by the general handler.
            ant_device.script_requestNVMDump();
        }

        /// <summary>
        /// Handles each response during a dump. Data messages become "C [..]" lines, default-sector
        /// messages become "D xx", end-of-sector messages become "E", and the end message closes
        /// the file and unsubscribes. Any other message aborts the dump through the catch.
        /// </summary>
        private void saveScriptDump(ANT_Response response)
        {
            try 
            { 
                switch(response.responseID)
                {
                    case((byte)ANT_ReferenceLibrary.ANTMessageID.SCRIPT_CMD_0x57): //Script event
                        switch(response.messageContents[0])
                        {
                            case((byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_END_0x04):
                                // A zero status byte in the end message is treated as locked
                                // script memory and aborts the dump.
                                if (response.messageContents[1] == 0) throw new Exception("Script memory is locked, can not dump");

                                dumpFile.Close();
                                ant_device.deviceResponse -= saveScriptDump;
                                printLine("Saving dump to file complete.");
                                break;
                            case ((byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_END_SECTOR_0x03):
                                dumpFile.WriteLine("E");
                                break;
                            case((byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_DEFAULT_0x02):
                                // Writes the sector as two uppercase hex digits, e.g. 10 becomes
                                // "D 0A", which the 'D' case of button_ScriptLoad_Click parses
                                // back.
                                dumpFile.WriteLine("D " + response.messageContents[1].ToString("X2"));
                                break;
                            default:
                                throw new Exception("Saving dump failed. Received non script command, ensure no other events are occuring when attempting a memory dump");
                        }
                        break;
                    case ((byte)ANT_ReferenceLibrary.ANTMessageID.SCRIPT_DATA_0x56): //Script data
                        // Dash-separated hex is turned into bracketed bytes, e.g. 4E-00-01 becomes
                        // "C [4E][00][01]", the same form the 'C' case of the loader splits.
                        dumpFile.WriteLine("C [" + BitConverter.ToString(response.messageContents).Replace("-", "][") + "]");
                        break;
                    case((byte)ANT_ReferenceLibrary.ANTMessageID.EVENT_0x40):
                        // A channel event carrying TRANSFER_RX_FAILED is reported as locked script
                        // memory; any other channel event aborts as an unexpected message.
                        if (response.messageContents[2] == (byte)ANT_ReferenceLibrary.ANTEventID.TRANSFER_RX_FAILED_0x43) throw new Exception("Script memory is locked, can not dump");
                        else throw new Exception("Saving dump failed. Received non script command, ensure no other events are occuring when attempting a memory dump");
                    default:
                        throw new Exception("Saving dump failed. Received non script command, ensure no other events are occuring when attempting a memory dump");
                }
            }
            catch (Exception ex) 
            {
                // On any failure the file is marked, the handler is detached so later traffic is
                // not written, and the file is closed.
                dumpFile.WriteLine("DUMP FAILED!");
                ant_device.deviceResponse -= saveScriptDump; 
                dumpFile.Close();
                printLine("Dump Failed");
                System.Windows.MessageBox.Show(ex.Message, "Dump Script Memory Error");
            }
        }

        private void button_ScriptClear_Click(object sender, RoutedEventArgs e)
        {
            if (ant_device.script_Clear(500)) printLine("Cleared Scripts");
            else
            {
                printLine("Failed Clearing Scripts");
                System.Windows.MessageBox.Show("Script Clear Failed", "Script Clear Error");
            }
        }

        private void button_ScriptLock_Click(object sender, RoutedEventArgs e)
        {
            if (ant_device.script_lockNVM(500)) printLine("Script Memory Locked");
            else
            {
                printLine("Failed Locking Script Memory");
                System.Windows.MessageBox.Show("Script Lock Failed", "Script Lock Error");
            }
        }

        private void button_SetFitState_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int fitStateIndex = comboBox_fitState.SelectedIndex;
                // SelectedIndex is -1 when nothing is chosen; otherwise the index itself is sent
                // as the state byte.
                if (fitStateIndex < 0)
                {
                    throw new Exception("No Fit State selected");
                }

                uint responseTimeout = 500;
                if (fitStateIndex == 0) 
                {
                    // For state 0 the timeout is 0, so the call does not wait for a response.
                    // After sending it the channel panels are reset to default profiles, as after
                    // a device reset.
                    responseTimeout = 0;//Don't wait for response
                }
                if (!ant_device.fitSetFEState((byte)fitStateIndex, responseTimeout))
                {
                    throw new Exception("Set Fit State Command Failed");
                }
                printLine("Set Fit Equip. State to " + fitStateIndex);
                if (fitStateIndex == 0)
                {
                    this.resetChannelSettings();
                }
            }
            catch (Exception ex)
            {
                printLine("Set Fit Equip. State Failed");
                System.Windows.MessageBox.Show(ex.Message, "Set Fit State Error");
            }
        }

        private void button_AdjustPairing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each combo box text is read as a hex byte with any "0x" removed, e.g. "0x1F"
                // gives 31; an empty or non-hex entry throws and is reported below.
                byte search = byte.Parse(comboBox_searchSettings.Text.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                byte pair = byte.Parse(comboBox_pairSettings.Text.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                byte track = byte.Parse(comboBox_trackSettings.Text.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);

                if (!ant_device.fitAdjustPairingSettings(search, pair, track, 500))
                    throw new Exception("Adjust Fit Pairing Settings Command Failed");
                // Echoes the three values back as two-digit lowercase hex, e.g. 31 prints as
                // "0x1f".
                printLine(string.Format("Adjust Fit Settings to: SEARCH 0x{0:x2}, PAIR 0x{1:x2}, TRACK 0x{2:x2}", search, pair, track));
            }
            catch (Exception ex)
            {
                printLine("Adjust Fit Pairing Settings Failed");
                System.Windows.MessageBox.Show(ex.Message, "Adjust Fit Pairing Settings Error");
            }

        }
        #endregion

    }

}
