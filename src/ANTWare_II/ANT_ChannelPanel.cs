/*
 * Edits, sends and runs the configuration of one ANT channel, and shows what the channel reports.
 * The fields are compared with currentProfile, the configuration last sent with success, and
 * fields that differ turn yellow. A press of Open sends the fields through sendConfiguration when
 * anything differs or the channel is not assigned, and then opens the channel. Responses from
 * hChannel arrive on the library's thread and are passed to the GUI thread. There they are
 * formatted, optionally filtered and printed to the tab's display and to each pop-out
 * FeedbackPanel held in remotePanels. The flags channelAssigned and channelOpen are kept up to
 * date by configuring, opening, closing, status requests and the channel-closed event, and
 * refreshOpenButtons mirrors channelOpen onto every Open button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ANTWare_II.Profiles;
using ANTWare_II.MessageFiltering;
using Microsoft.Win32;
using ANT_Managed_Library;

/// <summary>
/// Tab operating one channel of an ANT Device
/// </summary>
namespace ANTWare_II
{
    public partial class ANT_ChannelPanel : UserControl
    {
        public ANT_Device hDevice;
        public ANT_Channel hChannel;
        /// <summary>
        /// Null only until the constructor assigns it, which is how refreshYellowStates tells that
        /// the panel is still initializing; after that only a fully successful sendConfiguration
        /// replaces it.
        /// </summary>
        public ChannelProfile currentProfile;                   // what the channel on the device holds
        /// <summary>
        /// Consulted only while MsgFilterControl.filtersEnabled and its own IsEnabled are both
        /// true.
        /// </summary>
        public FilterProfile currentFilters = new FilterProfile();
        /// <summary>
        /// In this class only sendConfiguration clears it.
        /// </summary>
        public bool inSearchState = false;                      // the configuration must be sent again before opening
        public List<MessagingPanel> msgPanelsAttached = new List<MessagingPanel>();

        /// <summary>
        /// Read once in the constructor; its lowPrioritySearch decides whether the low priority
        /// timeout field is enabled and whether sendConfiguration sends that value.
        /// </summary>
        private ANT_DeviceCapabilities capabilities;
        /// <summary>
        /// Pop-out windows that mirror this tab's display, status and Open caption; every access to
        /// the list in this class takes its lock.
        /// </summary>
        private List<FeedbackPanel> remotePanels = new List<FeedbackPanel>();
        /// <summary>
        /// Null until setBroadcastBuffer is called, and handleTxEvent sends nothing while it is
        /// null; the array is kept as given, so incrementing its first byte also changes the
        /// caller's array.
        /// </summary>
        private byte[] broadcastBuffer;
        private bool autoOpenEnabled;
        /// <summary>
        /// The panel's own view of the channel state, updated by the calls it makes and replaced by
        /// the device's answer when refreshStatusAndID succeeds.
        /// </summary>
        private bool channelAssigned = false;
        private bool channelOpen = false;
        /// <summary>
        /// Recomputed by every refreshYellowStates; button_Open_Click treats it as configuration
        /// still waiting to be sent.
        /// </summary>
        private bool fieldsDiffer = false;                      // a field is yellow
        private string lastStatus = "Status not requested";

        #region Initialization
        /// <summary>
        /// The capabilities are fetched before anything reads them. The first loadProfile runs
        /// while currentProfile is still null, so its refreshYellowStates returns at once. The
        /// explicit call after currentProfile is set then compares the fields with a profile built
        /// the same way. The response handler is subscribed last, once every field it touches is
        /// set up.
        /// </summary>
        public ANT_ChannelPanel(ANT_DevicePanel parentDevice, ANT_Channel channel)
        {
            InitializeComponent();
            messagePanel.attachToChannel(this);

            this.hDevice = parentDevice.ant_device;
            this.hChannel = channel;
            this.capabilities = hDevice.getDeviceCapabilities();

            // The lists hold the enum values themselves, so loadProfile can select items by value
            // and getGUIChannelTypeExt can OR the selected items directly.
            listBox_chTypeExt.ItemsSource = Enum.GetValues(typeof(ANT_ReferenceLibrary.ChannelTypeExtended));
            comboBox_chTxPower.ItemsSource = Enum.GetValues(typeof(ANT_ReferenceLibrary.TransmitPower));
            if (!capabilities.lowPrioritySearch) textBox_lowPriSearchTimeout.IsEnabled = false;

            loadProfile(new ChannelProfile(capabilities));
            currentProfile = new ChannelProfile(capabilities);
            refreshYellowStates();

            changeAutoOpenState(SettingsWindow.currentSettings.autoOpenEnabled);
            if (SettingsWindow.currentSettings.expandersOpenByDefault)
            {
                expander_chAsg.IsExpanded = true;
                expander_chID.IsExpanded = true;
            }
            textBlock_Status.Text = lastStatus;

            hChannel.channelResponse += new dChannelResponseHandler(hChannel_channelResponse);
        }

        public override string ToString()
        {
            // Also used as the title of pop-out windows.
            return Convert.ToString(label_ChannelTitle.Content);
        }
        #endregion

        #region Profile
        /// <summary>
        /// Builds a profile from the fields, throws naming the field that does not parse
        /// </summary>
        public ChannelProfile getGUICompleteProfile()
        {
            // Fields are parsed in order, and the first one that fails throws, so the message
            // names only that field. The transmit power is unboxed from the combo box selection,
            // so an empty selection throws a NullReferenceException, which carries no field name.
            ChannelProfile guiProfile = new ChannelProfile();
            guiProfile.channelType = getGUIChannelType();
            guiProfile.channelTypeExt = getGUIChannelTypeExt();
            guiProfile.networkNum = parseField<byte>(textBox_netNum, "Network #");
            guiProfile.deviceNumber = parseField<ushort>(textBox_deviceNum, "Device #");
            guiProfile.pairingOn = checkBox_Pairing.IsChecked == true;
            guiProfile.deviceType = parseField<byte>(textBox_deviceType, "Device Type");
            guiProfile.transmissionType = parseField<byte>(textBox_transType, "Trans Type");
            guiProfile.msgPeriod = parseField<ushort>(textBox_period, "Period");
            guiProfile.radioFreq = parseField<byte>(textBox_radioFreq, "RF Freq");
            guiProfile.chTxPower = (ANT_ReferenceLibrary.TransmitPower)comboBox_chTxPower.SelectedItem;
            guiProfile.searchTimeout = parseField<byte>(textBox_searchTimeout, "Search Timeout");
            guiProfile.lowPriSearchTimeout = parseField<byte>(textBox_lowPriSearchTimeout, "Low Pri Search Timeout");
            return guiProfile;
        }

        /// <summary>
        /// After trimming, Convert.ChangeType parses the text with the current culture, and
        /// failures such as FormatException or OverflowException are wrapped with the field's name.
        /// For example "300" in Network # overflows a byte and gives "Network # is not valid: "
        /// followed by the overflow message; an empty field fails as a format error.
        /// </summary>
        private static T parseField<T>(TextBox field, string fieldName)
        {
            try
            {
                return (T)Convert.ChangeType(field.Text.Trim(), typeof(T));
            }
            catch (Exception ex)
            {
                throw new Exception(fieldName + " is not valid: " + ex.Message);
            }
        }

        private ANT_ReferenceLibrary.ChannelType getGUIChannelType()
        {
            // Starts from the slave value 0x00 and ORs in a bit for each checked option; the slave
            // radio button is never read, so an unchecked master means slave. A master with Shared
            // checked gives 0x10 | 0x20 = 0x30.
            ANT_ReferenceLibrary.ChannelType type = ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00;
            if (radioButton_Master.IsChecked == true) type |= ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10;
            if (checkBox_Shared.IsChecked == true) type |= ANT_ReferenceLibrary.ChannelType.ADV_Shared_0x20;
            if (checkBox_TxRxOnly.IsChecked == true) type |= ANT_ReferenceLibrary.ChannelType.ADV_TxRx_Only_0x40;
            return type;
        }

        private ANT_ReferenceLibrary.ChannelTypeExtended getGUIChannelTypeExt()
        {
            // The default is zero, so with nothing selected the result is 0.
            ANT_ReferenceLibrary.ChannelTypeExtended typeExt = default(ANT_ReferenceLibrary.ChannelTypeExtended);
            foreach (ANT_ReferenceLibrary.ChannelTypeExtended flag in listBox_chTypeExt.SelectedItems)
                typeExt |= flag;
            return typeExt;
        }

        /// <summary>
        /// Puts a profile into the fields
        /// </summary>
        public void loadProfile(ChannelProfile profToLoad)
        {
            // Reverses getGUIChannelType: each option is checked when its bit is set in the
            // profile, and the slave button is set to the opposite of the master one.
            radioButton_Master.IsChecked = (profToLoad.channelType & ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10) != 0;
            radioButton_Slave.IsChecked = !radioButton_Master.IsChecked;
            checkBox_Shared.IsChecked = (profToLoad.channelType & ANT_ReferenceLibrary.ChannelType.ADV_Shared_0x20) != 0;
            checkBox_TxRxOnly.IsChecked = (profToLoad.channelType & ANT_ReferenceLibrary.ChannelType.ADV_TxRx_Only_0x40) != 0;
            listBox_chTypeExt.SelectedItems.Clear();
            foreach (ANT_ReferenceLibrary.ChannelTypeExtended flag in listBox_chTypeExt.Items)
            {
                // A flag is selected when any of its bits is set in the profile, so a flag whose
                // value is 0 is never selected this way.
                if ((profToLoad.channelTypeExt & flag) != 0) listBox_chTypeExt.SelectedItems.Add(flag);
            }
            textBox_netNum.Text = profToLoad.networkNum.ToString();
            textBox_deviceNum.Text = profToLoad.deviceNumber.ToString();
            checkBox_Pairing.IsChecked = profToLoad.pairingOn;
            textBox_deviceType.Text = profToLoad.deviceType.ToString();
            textBox_transType.Text = profToLoad.transmissionType.ToString();
            textBox_period.Text = profToLoad.msgPeriod.ToString();
            textBox_radioFreq.Text = profToLoad.radioFreq.ToString();
            comboBox_chTxPower.SelectedItem = profToLoad.chTxPower;
            textBox_searchTimeout.Text = profToLoad.searchTimeout.ToString();
            textBox_lowPriSearchTimeout.Text = profToLoad.lowPriSearchTimeout.ToString();
            // Compares the newly loaded fields with currentProfile, so a loaded profile that
            // differs from the channel shows up in yellow.
            refreshYellowStates();
        }

        /// <summary>
        /// Fields whose value differs from what the channel holds turn yellow
        /// </summary>
        public void refreshYellowStates()
        {
            if (currentProfile == null) return; // still initializing
            fieldsDiffer = false;
            // The four channel type controls make up one value, so they turn yellow or clear
            // together; the same holds for the extended type list.
            markField(getGUIChannelType() != currentProfile.channelType, radioButton_Slave, radioButton_Master, checkBox_Shared, checkBox_TxRxOnly);
            markField(getGUIChannelTypeExt() != currentProfile.channelTypeExt, listBox_chTypeExt);
            markField(textBox_netNum, currentProfile.networkNum);
            markField(textBox_deviceNum, currentProfile.deviceNumber);
            markField(checkBox_Pairing.IsChecked != currentProfile.pairingOn, checkBox_Pairing);
            markField(textBox_deviceType, currentProfile.deviceType);
            markField(textBox_transType, currentProfile.transmissionType);
            markField(textBox_period, currentProfile.msgPeriod);
            markField(textBox_radioFreq, currentProfile.radioFreq);
            // The boxed enum is compared with the selected item, so an empty selection counts as
            // different.
            markField(!currentProfile.chTxPower.Equals(comboBox_chTxPower.SelectedItem), comboBox_chTxPower);
            markField(textBox_searchTimeout, currentProfile.searchTimeout);
            markField(textBox_lowPriSearchTimeout, currentProfile.lowPriSearchTimeout);
        }

        /// <summary>
        /// The text is parsed to the type of the held value, so "007" or " 7 " matches a byte 7
        /// held by the channel. Text that does not parse, or overflows, leaves guiValue null, which
        /// never equals the held value, so the field turns yellow.
        /// </summary>
        private void markField(TextBox field, object currentValue)
        {
            object guiValue = null;
            try { guiValue = Convert.ChangeType(field.Text.Trim(), currentValue.GetType()); }
            catch (Exception) { /*a field that doesn't parse differs*/ }
            markField(!currentValue.Equals(guiValue), field);
        }

        private void markField(bool differs, params Control[] fieldControls)
        {
            // ORed rather than assigned, so one differing field keeps fieldsDiffer true for the
            // rest of the pass that cleared it.
            fieldsDiffer |= differs;
            foreach (Control fieldControl in fieldControls)
            {
                // Clearing the local value lets the style's own background show again instead of
                // fixing a colour.
                if (differs) fieldControl.Background = Brushes.Yellow;
                else fieldControl.ClearValue(Control.BackgroundProperty);
            }
        }

        private void field_Changed(object sender, RoutedEventArgs e)
        {
            // Each edit recomputes every field's colour and fieldsDiffer.
            refreshYellowStates();
        }

        private void button_LoadProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = MainWindow.userDirectory;
            openFileDialog1.Filter = "Channel Profile (*.xml)|*.xml";

            // A cancelled dialog leaves the fields untouched.
            if (openFileDialog1.ShowDialog() != true) return;

            try
            {
                // The profile goes only into the fields: nothing is sent until Open is pressed,
                // and fields that differ from the channel turn yellow.
                loadProfile(ChannelProfile.loadChProfileFile(openFileDialog1.FileName));
                printToDisplays("Loaded profile " + openFileDialog1.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Load Channel Profile Error");
            }
        }

        private void button_SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.InitialDirectory = MainWindow.userDirectory;
            saveFileDialog1.Filter = "Channel Profile (*.xml)|*.xml";

            if (saveFileDialog1.ShowDialog() != true) return;

            try
            {
                // Saves what the fields show, not currentProfile; a field that does not parse
                // stops the save, and its name appears in the error box.
                getGUICompleteProfile().saveChProfileFile(saveFileDialog1.FileName);
                printToDisplays("Saved profile " + saveFileDialog1.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Save Channel Profile Error");
            }
        }
        #endregion

        #region Open and configure
        /// <summary>
        /// On, one press of Open sends the configuration and opens; off, a press that has configuration to send only sends it
        /// </summary>
        public void changeAutoOpenState(bool autoOpenOn)
        {
            autoOpenEnabled = autoOpenOn;
        }

        public void button_Open_Click(object sender, RoutedEventArgs e)
        {
            if (channelOpen)
            {
                printToDisplays("Closing Channel...");
                // channelOpen is cleared only on success; handleChannelResponse also clears it on
                // the channel-closed event.
                if (hChannel.closeChannel(500)) channelOpen = false;
                else printToDisplays("Closing Channel Failed");
            }
            else
            {
                // The configuration is sent when the channel may not hold what the fields show: a
                // search state, no assignment yet, or a yellow field.
                if (inSearchState || !channelAssigned || fieldsDiffer)
                {
                    // A failed send ends the press, and with auto-open off so does a successful
                    // one; a second press, with nothing left to send, then opens the channel. On
                    // these returns channelOpen is unchanged, so the captions need no refresh.
                    if (!sendConfiguration() || !autoOpenEnabled) return;
                }
                printToDisplays("Opening Channel...");
                // 500 is the response wait time, as in every channel call in this class.
                if (hChannel.openChannel(500)) channelOpen = true;
                else printToDisplays("Opening Channel Failed");
            }
            refreshOpenButtons();
        }

        /// <summary>
        /// Sends the configuration in the fields to the channel, which then holds it
        /// </summary>
        private bool sendConfiguration()
        {
            ChannelProfile newProfile;
            try
            {
                // Everything is parsed before the first command, so a bad field means nothing is
                // sent to the channel.
                newProfile = getGUICompleteProfile();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Channel Configuration Error");
                return false;
            }

            printToDisplays("Configuring Channel...");
            // An assigned channel is unassigned first; the result of this step is printed but does
            // not stop the assignment.
            if (channelAssigned) configStep("Unassign channel", hChannel.unassignChannel(500));
            // Each channel call runs as configStep's argument, and the && chain stops at the first
            // failure, leaving the later steps unsent. On a failure, currentProfile,
            // channelAssigned and inSearchState keep their old values, so the fields stay yellow.
            // Without low priority search support the last term is true and makes no call.
            bool configured = configStep("Assign channel", hChannel.assignChannelExt(newProfile.channelType, newProfile.networkNum, newProfile.channelTypeExt, 500))
                && configStep("Set channel ID", hChannel.setChannelID(newProfile.deviceNumber, newProfile.pairingOn, newProfile.deviceType, newProfile.transmissionType, 500))
                && configStep("Set period", hChannel.setChannelPeriod(newProfile.msgPeriod, 500))
                && configStep("Set RF frequency", hChannel.setChannelFreq(newProfile.radioFreq, 500))
                && configStep("Set transmit power", hChannel.setChannelTransmitPower(newProfile.chTxPower, 500))
                && configStep("Set search timeout", hChannel.setChannelSearchTimeout(newProfile.searchTimeout, 500))
                && (!capabilities.lowPrioritySearch || configStep("Set low priority search timeout", hChannel.setLowPrioritySearchTimeout(newProfile.lowPriSearchTimeout, 500)));
            if (!configured) return false;

            // Only now does the panel treat the new profile as the channel's, and the refresh
            // clears the yellow fields.
            currentProfile = newProfile;
            channelAssigned = true;
            inSearchState = false;
            refreshYellowStates();
            return true;
        }

        /// <summary>
        /// The channel call has already run when this is reached, because it is evaluated as the
        /// argument; this only logs the outcome, such as "  Set period: OK", and passes it on.
        /// </summary>
        private bool configStep(string step, bool succeeded)
        {
            printToDisplays("  " + step + (succeeded ? ": OK" : ": FAILED"));
            return succeeded;
        }

        private void refreshOpenButtons()
        {
            // The same caption goes to the tab's button and to each pop-out's button.
            string openContent = channelOpen ? "Close" : "Open";
            button_Open.Content = openContent;
            lock (remotePanels)
            {
                foreach (FeedbackPanel remote in remotePanels)
                    remote.button_Open.Content = openContent;
            }
        }

        public void button_RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            refreshStatusAndID();
        }

        /// <summary>
        /// Asks the channel for its status and ID, shows them on the tab and the pop-out titles
        /// </summary>
        public void refreshStatusAndID()
        {
            try
            {
                byte status = hDevice.requestMessageAndResponse(hChannel.getChannelNum(), ANT_ReferenceLibrary.RequestMessageID.RESPONSE_CHANNEL_STATUS_0x52, 500).messageContents[1];
                byte[] id = hDevice.requestMessageAndResponse(hChannel.getChannelNum(), ANT_ReferenceLibrary.RequestMessageID.RESPONSE_CHANNEL_ID_0x51, 500).messageContents;

                byte state = (byte)(status & 0x03);
                channelAssigned = state > 0;
                // Searching and Tracking both count as open.
                channelOpen = state > 1;
                lastStatus = new string[] { "Unassigned", "Assigned", "Searching", "Tracking" }[state]
                    + ", Net " + ((status >> 2) & 0x03) + ", " + (ANT_ReferenceLibrary.ChannelType)(status & 0xF0)
                    + " - ID " + (id[1] + (id[2] << 8)) + "," + (id[3] & 0x7F) + "," + id[4] + ((id[3] & 0x80) != 0 ? " (pairing)" : "");
            }
            catch (Exception ex)
            {
                // Any exception changes only the status text; channelAssigned and channelOpen keep
                // their earlier values.
                lastStatus = "Status request failed: " + ex.Message;
            }

            textBlock_Status.Text = lastStatus;
            lock (remotePanels)
            {
                foreach (FeedbackPanel remote in remotePanels)
                    remote.setStatusLabel(lastStatus);
            }
            // The status may have changed channelOpen, so the Open captions are brought up to
            // date.
            refreshOpenButtons();
        }
        #endregion

        #region Channel responses
        /// <summary>
        /// The library answers on a thread of its own: the response is handled on the GUI thread
        /// </summary>
        void hChannel_channelResponse(ANT_Response response)
        {
            // BeginInvoke queues the handler and returns, so the library thread does not wait for
            // the GUI; responses are handled in the order they were queued.
            Dispatcher.BeginInvoke(new Action<ANT_Response>(handleChannelResponse), response);
        }

        private void handleChannelResponse(ANT_Response response)
        {
            string displayString;
            switch (response.responseID)
            {
                case (byte)ANT_ReferenceLibrary.ANTMessageID.CHANNEL_EVENT_0x40:
                    ANT_ReferenceLibrary.ANTEventID eventID = (ANT_ReferenceLibrary.ANTEventID)response.messageContents[2];
                    // In a channel event, byte 1 names the message the event answers and byte 2 is
                    // the event code. Anything other than RF_EVENT_0x01 is a reply to a command,
                    // shown for example as "Response to ASSIGN_CHANNEL_0x42: NO_EVENT_0x0".
                    if (response.messageContents[1] != (byte)ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01)
                    {
                        displayString = "Response to " + (ANT_ReferenceLibrary.ANTMessageID)response.messageContents[1] + ": " + eventID;
                        break;
                    }
                    displayString = "Event: " + eventID;
                    if (eventID == ANT_ReferenceLibrary.ANTEventID.TX_0x03)
                    {
                        handleTxEvent();
                    }
                    else if (eventID == ANT_ReferenceLibrary.ANTEventID.CHANNEL_CLOSED_0x07)
                    {
                        // Whatever caused the close, the captions go back to Open.
                        channelOpen = false;
                        refreshOpenButtons();
                    }
                    break;
                case (byte)ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E:
                case (byte)ANT_ReferenceLibrary.ANTMessageID.ACKNOWLEDGED_DATA_0x4F:
                case (byte)ANT_ReferenceLibrary.ANTMessageID.BURST_DATA_0x50:
                    // For example, acknowledged data gives 0x4F minus 0x4E = 1, so the auto
                    // response fires only when index 1 is selected.
                    displayString = formatDataMessage(response);
                    // 0 broadcast, 1 acknowledged, 2 burst: the order of the auto response list
                    if (messagePanel.checkBox_autoSendResponse_IsChecked_Ref
                        && messagePanel.listBox_autoRxType_Index_Ref == response.responseID - (byte)ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E)
                        messagePanel.handleAutoResponse();
                    break;
                default:
                    // Any other message is shown by its ID name and raw bytes; an ID without a
                    // name in the enum prints as its number.
                    displayString = (ANT_ReferenceLibrary.ANTMessageID)response.responseID + ": " + BitConverter.ToString(response.messageContents);
                    break;
            }

            // The filter runs after all the handling above, so a line that is filtered out still
            // triggers the TX resend, the caption change or the auto response.
            if (MsgFilterControl.filtersEnabled && currentFilters.IsEnabled && !currentFilters.filter(displayString))
                return;
            printToDisplays(displayString);
        }

        /// <summary>
        /// A data message's bytes and readable text, or one of them as the channel's filters choose
        /// </summary>
        private string formatDataMessage(ANT_Response response)
        {
            // Byte 0 is skipped, and at most the next 8 bytes form the payload. Printable ASCII
            // from 0x20 to 0x7E shows as itself and any other byte as '.', so 41-42-00 reads
            // "AB.".
            byte[] data = response.messageContents.Skip(1).Take(8).ToArray();
            string dataBytes = BitConverter.ToString(data);
            string readableText = new string(data.Select(b => (b >= 0x20 && b < 0x7F) ? (char)b : '.').ToArray());

            // With a contents filter only one form is returned, without the "Rx" prefix or the
            // extended bytes.
            if (MsgFilterControl.filtersEnabled && currentFilters.IsEnabled && currentFilters.msgContents.HasValue)
                return currentFilters.msgContents.Value ? readableText : dataBytes;

            string displayString = "Rx " + (ANT_ReferenceLibrary.ANTMessageID)response.responseID + ": " + dataBytes + "  \"" + readableText + "\"";
            // Extended bytes start at index 9, right after the 8 payload bytes.
            if (response.isExtended())
                displayString += "  Ext: " + BitConverter.ToString(response.messageContents, 9);
            return displayString;
        }

        public void setBroadcastBuffer(byte[] newBuffer)
        {
            broadcastBuffer = newBuffer;
        }

        /// <summary>
        /// Sends the managed buffer again on each transmission
        /// </summary>
        private void handleTxEvent()
        {
            // Nothing is sent unless the managed buffer option is checked and a buffer has been
            // set.
            if (!messagePanel.checkBox_ManagedBuffer_IsChecked_Ref || broadcastBuffer == null) return;

            // The increment changes the buffer in place, so each TX event sends the next value of
            // the first byte.
            if (messagePanel.checkBox_incrementFirstByte_IsChecked_Ref) broadcastBuffer[0]++;
            string sent = messagePanel.handleBroadcast(broadcastBuffer);
            if (messagePanel.checkBox_DisplayBufferContents_IsChecked_Ref) printToDisplays("Tx Buffer:" + sent);
        }
        #endregion

        #region Displays
        public void printToDisplays(string toPrint)
        {
            // Each line is printed with a leading newline, on the tab and on every pop-out.
            feedbackDisplay.print(Environment.NewLine + toPrint);
            lock (remotePanels)
            {
                foreach (FeedbackPanel remote in remotePanels)
                    remote.feedbackDisplay.print(Environment.NewLine + toPrint);
            }
        }

        private void button_PopOut_Click(object sender, RoutedEventArgs e)
        {
            // The new window gets a copy of the display history, the status and the Open caption
            // before it joins remotePanels; from then on printToDisplays and the refreshes keep it
            // current.
            FeedbackPanel remote = new FeedbackPanel(this, ToString());
            remote.feedbackDisplay.cloneAnotherDisplay(feedbackDisplay);
            remote.setStatusLabel(lastStatus);
            remote.button_Open.Content = button_Open.Content;
            lock (remotePanels) remotePanels.Add(remote);
            remote.Show();
        }

        /// <summary>
        /// Forgets a closed pop-out window; null closes them all
        /// </summary>
        public void removeRemote(FeedbackPanel remote)
        {
            if (remote == null)
            {
                FeedbackPanel[] openRemotes;
                // The list is copied under the lock because each Close calls back into
                // removeRemote, which removes from remotePanels while the loop would still be
                // enumerating it.
                lock (remotePanels) openRemotes = remotePanels.ToArray();
                foreach (FeedbackPanel openRemote in openRemotes)
                    openRemote.Close(); // closing calls back to forget it
                return;
            }

            lock (remotePanels) remotePanels.Remove(remote);
            // The closed pop-out's message panel is also dropped from msgPanelsAttached.
            msgPanelsAttached.Remove(remote.messagePanel);
        }
        #endregion

        #region Status window (another version)
        /// <summary>
        /// Only Status calls these, a window from another version that this program does not open (see README)
        /// </summary>
        public void reset_peak() { }

        public void reset_ekv() { }

        public void skriv_logg(bool skriv, bool nullstill) { }
        #endregion
    }
}
