/*
 * Runs a single statistics window that collects and shows per-channel message counts and RSSI for
 * the ANT devices listed in the main window. showWindow builds the window on the first call,
 * subscribes to the parent's device added and removed events and fills the device list; later
 * calls only bring the existing window forward. Ticking a channel's checkbox creates or reuses a
 * Statistics object, stored by device list index and then channel index, and subscribes it to that
 * channel's responses. Statistics updates its counters from each response and, while it is
 * attached, posts refreshAllStats to the window's dispatcher. Only the selected channel's object
 * is attached at a time, and every selection change detaches first. Closing the window
 * unsubscribes every collector and clears the single instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ANT_Managed_Library;


namespace ANTWare_II
{
	/// <summary>
	/// Interaction logic for StatisticsWindow.xaml
	/// </summary>
	public partial class StatisticsWindow : Window
	{
        /// <summary>
        /// The one open window, or null when none is open; Window_Closed nulls it so the next
        /// showWindow builds a fresh window.
        /// </summary>
        private static StatisticsWindow instance;
        /// <summary>
        /// Outer key is the device list's SelectedIndex and inner key is the channel row index, so
        /// keys are list positions, not device identities; button_ResetList_Click clears this map
        /// before rebuilding the list.
        /// </summary>
        private Dictionary<int, Dictionary<int, Statistics>> activeStats = new Dictionary<int,Dictionary<int,Statistics>>();
        /// <summary>
        /// The one Statistics currently pushing refreshes to this window, or null.
        /// </summary>
        private Statistics attachedStats;
        /// <summary>
        /// Used to read the parent's device panels and to remove the event handlers when the window
        /// closes.
        /// </summary>
        private MainWindow hParentWindow;

        #region Methods

        public static void showWindow(MainWindow parentWindow)
        {
            if (instance == null)
            {
                instance = new StatisticsWindow();

                instance.hParentWindow = parentWindow;

                // These subscriptions are removed in Window_Closed; without that, the closed
                // window would keep receiving device events.
                parentWindow.deviceAdded += new Action<ANT_DevicePanel>(instance.parentWindow_deviceAdded);
               
                parentWindow.deviceRemoved += new Action<ANT_DevicePanel>(instance.parentWindow_deviceRemoved);
               
                // refreshDeviceList reads hParentWindow, so it must run after the assignment
                // above.
                instance.refreshDeviceList();

                instance.Show();
            }
            else
            {
                // Show, then setting Normal and Activate, brings back a window that was hidden or
                // minimized.
                instance.Show();
                instance.WindowState = System.Windows.WindowState.Normal;
                instance.Activate();
            }
        }
        
        private StatisticsWindow()
        {
            InitializeComponent();  
        }

        /// <summary>
        /// Order matters: collection is stopped, the parent handlers are removed, and only then is
        /// the instance cleared, so a later showWindow starts from an empty map.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            clearStatsList();

            hParentWindow.deviceAdded -= parentWindow_deviceAdded;
            hParentWindow.deviceRemoved -= parentWindow_deviceRemoved;
            instance = null;
        }

        /// <summary>
        /// Status messages replace Grid_StatsDisplay as the group box content, which leaves the
        /// grid without a parent, so it is put back here. Current values are drawn first; attaching
        /// afterwards makes later responses push refreshes.
        /// </summary>
        private void attachStatsToWdw(Statistics stats)
        {
            if (Grid_StatsDisplay.Parent == null)
            {
                groupBox_ChannelStats.Content = Grid_StatsDisplay;
            }
            
            attachedStats = stats;

            refreshAllStats(stats);

            stats.attachToStatsWindow(this);
        }

        /// <summary>
        /// detachFromStatsWindow clears the display under the lock that getStats holds while
        /// posting. Once this returns, no new refresh is queued, though one posted earlier can
        /// still run.
        /// </summary>
        private void ensureDetachedStats()
        {
            if (attachedStats != null)
            {
                attachedStats.detachFromStatsWindow();
                attachedStats = null;
            }  
        }

        /// <summary>
        /// Stops every collector from listening to its channel, then empties both levels of the
        /// map, losing all counts.
        /// </summary>
        private void clearStatsList()
        {
            ensureDetachedStats();

            foreach (Dictionary<int, Statistics> stats in activeStats.Values)
            {
                foreach (Statistics stat in stats.Values)
                {
                    stat.unsubscribe();
                }
                stats.Clear();
            }

            activeStats.Clear();
        }
        /// <summary>
        /// Entry in the device list; ToString gives the displayed text, and numChannels sets how
        /// many channel rows are built.
        /// </summary>
        private class deviceListItem
        {
            public string name;
            public int numChannels;
            public ANT_DevicePanel devicePanel;

            public override string ToString()
            {
                return name;
            }
        }
        #endregion
        
        #region Event handlers
        /// <summary>
        /// The entry is marked with a leading "x" instead of being removed, so the list positions
        /// used as activeStats keys stay the same. Items.Refresh is needed because name is a plain
        /// field and the list box is not notified of the change.
        /// </summary>
        private void parentWindow_deviceRemoved(ANT_DevicePanel obj)
        {
            foreach (deviceListItem item in listBox_DeviceList.Items)
            {
                if (item.devicePanel == obj)
                {
                    item.name = "x" + item.name;
                    
                    listBox_DeviceList.Items.Refresh();
                    
                    break;
                }
            }
        }

        /// <summary>
        /// New devices are appended at the end, so existing indices and their stored statistics
        /// keep their meaning.
        /// </summary>
        private void parentWindow_deviceAdded(ANT_DevicePanel obj)
        {
            deviceListItem item = new deviceListItem();

            // Display text is the panel's description followed by the USB device number, for
            // example "<description> on USB# 0".
            item.name = obj.label_Description.Content.ToString() + " on USB# " + obj.ant_device.getOpenedUSBDeviceNum();

            item.numChannels = obj.ant_device.getNumChannels();

            item.devicePanel = obj;

            listBox_DeviceList.Items.Add(item);
        }

        /// <summary>
        /// Rebuilds both lists from the parent's stack panel. Setting SelectedIndex to 0 raises the
        /// device selection handler, which fills the channel list.
        /// </summary>
        private void refreshDeviceList()
        {
            listBox_DeviceList.Items.Clear();

            listBox_ChannelList.Items.Clear();

            if (hParentWindow.stackPanel_DeviceList.Children.Count > 0)
            {
                foreach (ANT_DevicePanel devPan in hParentWindow.stackPanel_DeviceList.Children)
                {
                    deviceListItem item = new deviceListItem();

                    item.name = devPan.label_Description.Content.ToString() + " on USB# " + devPan.ant_device.getOpenedUSBDeviceNum();

                    item.numChannels = devPan.ant_device.getNumChannels();
                    
                    item.devicePanel = devPan;

                    listBox_DeviceList.Items.Add(item);
                }
                listBox_DeviceList.SelectedIndex = 0;
            }
        }
        #endregion

        #region Event handlers

        #region Refresh button

        /// <summary>
        /// Clearing first stops stats stored under old list positions from being matched to the
        /// rebuilt list.
        /// </summary>
        private void button_ResetList_Click(object sender, RoutedEventArgs e)
        {
            clearStatsList();

            refreshDeviceList();
        }
        #endregion
        #region Device selection changed
        /// <summary>
        /// Builds one row per channel, each with a checkbox and a label; a device with 8 channels
        /// gets rows 0 to 7, and the row index is used as the channel number.
        /// </summary>
        private void listBox_DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The displayed channel is about to change, so the previous collector stops pushing to
            // the window.
            ensureDetachedStats();

            listBox_ChannelList.Items.Clear();

            if (listBox_DeviceList.SelectedIndex >= 0)
            {
                int i = 0;
                for (; i < ((deviceListItem)listBox_DeviceList.SelectedItem).numChannels; i++)
                {
                    Grid panel_channelSelectItem = new Grid();
                    panel_channelSelectItem.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Auto) });
                    panel_channelSelectItem.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Auto) });
                    panel_channelSelectItem.Background = Brushes.Transparent;

                    CheckBox chChkBx = new CheckBox();
                    Grid.SetColumn(chChkBx, 0);
                    panel_channelSelectItem.Children.Add(chChkBx);


                    Dictionary<int, Statistics> deviceStats;
                    Statistics statsItem;
                    // The checkbox is ticked here, before the handlers are added below, so
                    // restoring the state of a collecting channel does not run chChkBx_Checked and
                    // subscribe again.
                    if (activeStats.TryGetValue(listBox_DeviceList.SelectedIndex,out deviceStats) && deviceStats.TryGetValue(i, out statsItem) && statsItem.isCollecting())
                    {
                        chChkBx.IsChecked = true;
                    }

                    chChkBx.Checked += new RoutedEventHandler(chChkBx_Checked);
                    chChkBx.Unchecked += new RoutedEventHandler(chChkBx_Unchecked);

                    Label chLabel = new Label();
                    chLabel.Margin = new Thickness(5,0,0,0);
                    chLabel.Content = i.ToString();
                    Grid.SetColumn(chLabel, 1);
                    panel_channelSelectItem.Children.Add(chLabel);


                    listBox_ChannelList.Items.Add(panel_channelSelectItem);
                }
                // i ends equal to numChannels, so a device with channels gets its first row
                // selected, which raises the channel selection handler.
                if (i > 0)
                {
                    listBox_ChannelList.SelectedIndex = 0;
                }
            }
        }
        #endregion
        #region Channel collection enable/disable
        /// <summary>
        /// Gets or creates the per-device map and the channel's Statistics, then subscribes it. An
        /// existing object for that channel is reused, so its counts carry on.
        /// </summary>
        private void chChkBx_Checked(object sender, RoutedEventArgs e)
        {
            Dictionary<int, Statistics> deviceStats;

            if (!activeStats.TryGetValue(listBox_DeviceList.SelectedIndex, out deviceStats))
            {
                deviceStats = new Dictionary<int, Statistics>();
                activeStats.Add(listBox_DeviceList.SelectedIndex, deviceStats);
            }

            Statistics statsItem;

            // The checkbox's parent is the row Grid, which is itself the list item, so its index
            // in the channel list is the channel number.
            int channelIndex = listBox_ChannelList.Items.IndexOf(((CheckBox)sender).Parent);

            if (!deviceStats.TryGetValue(channelIndex,out statsItem))
            {
                statsItem = new Statistics();
                deviceStats.Add(channelIndex, statsItem);
            }

            if (((deviceListItem)listBox_DeviceList.SelectedItem).devicePanel != null)
            {
                // subscribe adds getStats to this channel's response event.
                statsItem.subscribe(((deviceListItem)listBox_DeviceList.SelectedItem).devicePanel.ant_device.getChannel(channelIndex));
            }
            
            // Only the selected row is shown; ticking any other row collects in the background
            // until that row is selected.
            if (channelIndex == listBox_ChannelList.SelectedIndex)
            {
                attachStatsToWdw(statsItem);
            }
        }
        
        /// <summary>
        /// Unsubscribes and deletes the channel's Statistics, so ticking it again starts from zero.
        /// </summary>
        private void chChkBx_Unchecked(object sender, RoutedEventArgs e)
        {
            int channelIndex = listBox_ChannelList.Items.IndexOf(((CheckBox)sender).Parent);
                    
            activeStats[listBox_DeviceList.SelectedIndex][channelIndex].unsubscribe();

            activeStats[listBox_DeviceList.SelectedIndex].Remove(channelIndex);

            if (channelIndex == listBox_ChannelList.SelectedIndex)
            {
                // Replacing the content takes Grid_StatsDisplay out of the group box;
                // attachStatsToWdw puts it back later.
                groupBox_ChannelStats.Content = "Tick checkbox to collect stats";
            }
        }
        #endregion
        #region Channel selection changed
        /// <summary>
        /// Shows the selected channel's stats if a collector exists for it, otherwise a hint. The
        /// map keys are the current device and channel indices.
        /// </summary>
        private void listBox_ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ensureDetachedStats();

            if (listBox_ChannelList.SelectedIndex >= 0)
            {
                Dictionary<int, Statistics> deviceStats;

                Statistics statsItem;

                if (!activeStats.TryGetValue(listBox_DeviceList.SelectedIndex, out deviceStats) || !deviceStats.TryGetValue(listBox_ChannelList.SelectedIndex, out statsItem))
                {
                    groupBox_ChannelStats.Content = "Tick checkbox to collect stats";
                }
                else
                {
                    attachStatsToWdw(statsItem);
                }
            }
            else
            {
                groupBox_ChannelStats.Content = "Select channel to view stats";
            }
        }
        #endregion
        #region Reset button
        /// <summary>
        /// A KeyNotFoundException means the selected channel has no Statistics; it is caught and
        /// nothing else is done.
        /// </summary>
        private void button_ResetStats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listBox_ChannelList.SelectedIndex >= 0)
                {
                    activeStats[listBox_DeviceList.SelectedIndex][listBox_ChannelList.SelectedIndex].Reset();
                }
                // Running the selection handler again re-attaches the collector and redraws the
                // zeroed values.
                listBox_ChannelList_SelectionChanged(null, null);
            }
            catch (KeyNotFoundException)
            { 
                //ignore errors. By the time the user clicks reset stats, it may have been deleted already if checkbox has been unchecked already     
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Runs on the UI thread, called directly by attachStatsToWdw and through the dispatcher by
        /// getStats. Rates are rounded to one decimal, so 97.36 shows as 97.4.
        /// </summary>
        private void refreshAllStats(Statistics stats)
        {
   			label_numTxBdcst.Content = stats.numTxBdcst;
			label_numTxAck.Content = stats.numTxAck;
			label_numTxAckFail.Content = stats.numTxAckFail;
			label_TxAckPassRate.Content = Math.Round(stats.TxAckPassRate,1);
			label_numTxCollision.Content = stats.numTxCollision;
			label_numRxBdcst.Content = stats.numRxBdcst;
			label_numRxBdcstFail.Content = stats.numRxBdcstFail;
			label_numRxAck.Content = stats.numRxAck;
			label_numRxAckFail.Content = stats.numRxAckFail;
			label_RxPassRate.Content = Math.Round(stats.RxPassRate,1);
			label_numRxDropToSearch.Content = stats.numRxDropToSearch;
            // Extended RSSI is shown as stored with one decimal on the average. The other kind is
            // divided by 100, so instRSSI -6523 shows "-65.23". Both averages divide totalRSSI by
            // the queue count, for example -1950 over 30 samples gives "-65.0".
            if (stats.haveExtendedRSSI || stats.haveARCTRSSI)
            {
                label_instRSSI.Visibility = Visibility.Visible;
                label_avgRSSI.Visibility = Visibility.Visible;
                if (stats.haveExtendedRSSI)
                {
                    label_instRSSI.Content = stats.instRSSI.ToString();

                    // The lock matches the one in the extract methods, so the sum and count are
                    // read as a pair.
                    lock (stats) { label_avgRSSI.Content = ((double)stats.totalRSSI / stats.RSSIValues.Count).ToString("0.0"); }
                }
                else
                {
                    label_instRSSI.Content = ((double)stats.instRSSI / 100).ToString("0.00");

                    lock (stats) { label_avgRSSI.Content = ((double)stats.totalRSSI / stats.RSSIValues.Count / 100).ToString("0.00"); }
                }
            }
            else
            {
                label_instRSSI.Content = "N/A";
                label_avgRSSI.Content = "N/A";
            }

        }

        #region Statistics class
        /// <summary>
        /// Holds counters for one channel. getStats runs on whichever thread raises
        /// channelResponse; only the RSSI sum, the queue and attachedDisplay are guarded by
        /// lock(this).
        /// </summary>
        public class Statistics
        {
            /// <summary>
            /// Number of samples in the RSSI moving average.
            /// </summary>
            public const int RSSIFilterSize = 30;

            private ANT_Channel attachedChannel;

            private StatisticsWindow attachedDisplay;

            public uint numTxBdcst;
            public uint numTxAck;
            public uint numTxAckFail;
            public double TxAckPassRate;
            public uint numTxCollision;
            public uint numRxBdcst;
            public uint numRxBdcstFail;
            public uint numRxAck;
            public uint numRxAckFail;
            public double RxPassRate;
            public uint numRxDropToSearch;
            public Int32 instRSSI;
            public Int32 totalRSSI;
            /// <summary>
            /// Holds up to the last RSSIFilterSize samples; totalRSSI is always kept equal to their
            /// sum.
            /// </summary>
            public Queue<Int32> RSSIValues = new Queue<Int32>(RSSIFilterSize);
            public Boolean haveExtendedRSSI;
            public Boolean haveARCTRSSI;

        
            public Statistics()
            {
                Reset();
            }

            #region Event handlers
            /// <summary>
            /// Counts data messages by response ID and channel RF events by event code, then
            /// recomputes both pass rates and queues a redraw if a window is attached.
            /// </summary>
            public void getStats(ANT_Response resp)
            {
                switch (resp.responseID)
                {
                    case (byte)ANT_ReferenceLibrary.ANTMessageID.ACKNOWLEDGED_DATA_0x4F:
						numRxAck++;
                        // RSSI is read only from extended messages whose byte 9 has bit 0x40 set.
                        if (resp.isExtended() && ((resp.messageContents[9] & 0x40) == 0x40))
                        {
                            extractExtendedRSSI(resp);
                        }
                        break;

                    case (byte)ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E:
						numRxBdcst++;
                        if (resp.isExtended() && ((resp.messageContents[9] & 0x40) == 0x40))
                        {
                            extractExtendedRSSI(resp);
                        }
                        break;

                    case (byte)ANT_ReferenceLibrary.ANTMessageID.CHANNEL_EVENT_0x40:
                        if (resp.messageContents[1] == (byte)ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01)
                        {
                            switch ((ANT_ReferenceLibrary.ANTEventID)resp.messageContents[2])
                            {
                                case ANT_ReferenceLibrary.ANTEventID.RX_FAIL_0x02:
                                    numRxBdcstFail++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.TRANSFER_RX_FAILED_0x04:
                                    numRxAckFail++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.TRANSFER_TX_COMPLETED_0x05:
                                    numTxAck++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.TRANSFER_TX_FAILED_0x06:
                                    numTxAckFail++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.TX_0x03:
                                    numTxBdcst++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.CHANNEL_COLLISION_0x09:
                                    numTxCollision++;
                                    break;
                                case ANT_ReferenceLibrary.ANTEventID.RX_FAIL_GO_TO_SEARCH_0x08:
                                    numRxDropToSearch++;
                                    break;
                            }
                        }
                        break;

                    // These two response IDs are counted as acknowledged and broadcast receptions,
                    // and their RSSI is read by extractARCTRSSI.
                    case 0xC2:
						numRxAck++;
                        extractARCTRSSI(resp);
                        break;
                    
                    case 0xC1:
						numRxBdcst++;
                        extractARCTRSSI(resp);
                        break;
                }
                
                // Guards stop division by zero; until a count exists, the rate keeps its earlier
                // value. For 9 completed and 1 failed the Tx rate is 900 / 10 = 90.
                if (numTxAck + numTxAckFail > 0)
                    TxAckPassRate = (((double)numTxAck) * 100) / (numTxAck + numTxAckFail);
                // Received over received plus failed: 45 broadcast, 5 acknowledged and 2 broadcast
                // failures give 50 * 100 / 52, about 96.15.
                if (numRxAck + numRxBdcst + numRxAckFail + numRxBdcstFail > 0)
                    RxPassRate = (((double)(numRxAck + numRxBdcst)) * 100) / (numRxAck + numRxBdcst + numRxAckFail + numRxBdcstFail);

                lock (this)
                {
                    if (attachedDisplay != null)
                    {
                        // BeginInvoke queues the redraw on the window's UI thread without waiting,
                        // so the thread raising the response is not held up by drawing.
                        attachedDisplay.Dispatcher.BeginInvoke(
                            new Action<StatisticsWindow.Statistics>(attachedDisplay.refreshAllStats),
                            this
                            );
                    }
                }
            }
            #endregion

            /// <summary>
            /// Keeps the channel so unsubscribe can remove the handler later; isCollecting reports
            /// true while a channel is stored.
            /// </summary>
            internal void subscribe(ANT_Channel channel)
            {
                channel.channelResponse += new dChannelResponseHandler(getStats);

                attachedChannel = channel;
            }

            internal void unsubscribe()
            {
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in subscribe.
                attachedChannel.channelResponse -= new dChannelResponseHandler(getStats);

                attachedChannel = null;
            }

            public Boolean isCollecting()
            {
                return (attachedChannel != null);
            }

            internal void attachToStatsWindow(StatisticsWindow wdw)
            {
                attachedDisplay = wdw;
            }

            internal void detachFromStatsWindow()
            {
                lock (this)
                {
                    attachedDisplay = null;
                }
            }

            /// <summary>
            /// Clears the counters and flags but leaves the subscription alone, so collection
            /// continues from zero. The RSSI sum and queue are cleared together under the lock.
            /// </summary>
            internal void Reset()
            {
                numTxBdcst = 0;
                numTxAck = 0;
                numTxAckFail = 0;
                TxAckPassRate = 0;
                numTxCollision = 0;
                numRxBdcst = 0;
                numRxBdcstFail = 0;
                numRxAck = 0;
                numRxAckFail = 0;
                RxPassRate = 0;
                numRxDropToSearch = 0;
                haveExtendedRSSI = false;
                haveARCTRSSI = false;
                instRSSI = 0;
                lock (this)
                {
                    totalRSSI = 0;
                    RSSIValues.Clear();
                }
            }
            /// <summary>
            /// The RSSI fields sit at bytes 14 and 15 when device ID fields are present and at 10
            /// and 11 otherwise. The value is a signed byte, so 0xC4 becomes -60.
            /// </summary>
            private void extractExtendedRSSI(ANT_Response resp)
            {
                if ((resp.messageContents[9] & 0x80) == 0x80) //Device ID, Device Type and Transmission Type fields are present in the Extended Message
                {
                    if (resp.messageContents[14] == 0x20) //measurement type of RSSI values
                    {
                        instRSSI = (sbyte)resp.messageContents[15];
                        haveExtendedRSSI = true;
                    }
                }
                else
                {
                    if (resp.messageContents[10] == 0x20)
                    {
                        instRSSI = (sbyte)resp.messageContents[11];
                        haveExtendedRSSI = true;
                    }
                }

                if (haveExtendedRSSI)
                {
                    lock (this)
                    {
                        totalRSSI += instRSSI;

                        RSSIValues.Enqueue(instRSSI);

                        // After the 31st sample is added, the oldest is dequeued and subtracted,
                        // so the sum again covers only the latest 30.
                        if (RSSIValues.Count > RSSIFilterSize)
                        {
                            totalRSSI -= RSSIValues.Dequeue();
                        }
                    }
                }
            }

            /// <summary>
            /// Reads a signed 16-bit value starting at byte 7 and adds it to the same moving
            /// average used for extended RSSI; refreshAllStats divides it by 100 for display.
            /// </summary>
            private void extractARCTRSSI(ANT_Response resp)
            {
                instRSSI = BitConverter.ToInt16(resp.messageContents, 7);
                haveARCTRSSI = true;

                lock (this)
                {
                    totalRSSI += instRSSI;

                    RSSIValues.Enqueue(instRSSI);

                    if (RSSIValues.Count > RSSIFilterSize)
                    {
                        totalRSSI -= RSSIValues.Dequeue();
                    }
                }
            }

        }
        #endregion

    }
}
