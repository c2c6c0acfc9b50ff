// Stand-in for Dynastream's ANT managed library (ANT_NET), written from ANTware II's calls:
// one channel of the simulated stick. It keeps its configuration, answers each command with a
// channel event, and once open as a master raises EVENT_TX once a channel period.
// No radio: nothing is received over the air. Not the real library.
using System;
using System.Threading;

namespace ANT_Managed_Library
{
    public delegate void dChannelResponseHandler(ANT_Response response);

    public class ANT_Channel
    {
        public event dChannelResponseHandler channelResponse;

        private const byte UNASSIGNED = 0, ASSIGNED = 1, SEARCHING = 2, TRACKING = 3;

        private readonly ANT_Device device;
        private readonly byte channelNum;
        private Timer txTimer;

        private byte state;
        private ANT_ReferenceLibrary.ChannelType type;
        private byte networkNum;
        private ushort deviceNum;
        private bool pairing;
        private byte deviceType, transType;
        private ushort period;

        internal ANT_Channel(ANT_Device device, byte channelNum)
        {
            this.device = device;
            this.channelNum = channelNum;
            reset();
        }

        public byte getChannelNum() { return channelNum; }

        #region Responses
        private void respond(byte responseID, byte[] contents)
        {
            ANT_Response response = new ANT_Response(responseID, contents);
            device.post(() => { dChannelResponseHandler handler = channelResponse; if (handler != null) handler(response); });
        }

        private void channelEvent(ANT_ReferenceLibrary.ANTMessageID messageID, ANT_ReferenceLibrary.ANTEventID eventID)
        {
            respond((byte)ANT_ReferenceLibrary.ANTMessageID.CHANNEL_EVENT_0x40, new byte[] { channelNum, (byte)messageID, (byte)eventID });
        }

        /// <summary>
        /// Answers a configuration command: refused while the channel is open, and an assignment while it is assigned
        /// </summary>
        private bool configure(ANT_ReferenceLibrary.ANTMessageID command, Action apply)
        {
            // Every configuration call here answers through device.post and returns at once,
            // ignoring responseWaitTime, whereas the real library waits up to that time for the
            // device's response.
            lock (this)
            {
                if (state >= SEARCHING || (command == ANT_ReferenceLibrary.ANTMessageID.ASSIGN_CHANNEL_0x42 && state != UNASSIGNED))
                {
                    channelEvent(command, ANT_ReferenceLibrary.ANTEventID.CHANNEL_IN_WRONG_STATE_0x15);
                    return false;
                }
                apply();
                channelEvent(command, ANT_ReferenceLibrary.ANTEventID.NO_EVENT_0x0);
                return true;
            }
        }

        internal void reset()
        {
            lock (this)
            {
                if (txTimer != null) txTimer.Dispose();
                txTimer = null;
                state = UNASSIGNED;
                type = ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00;
                networkNum = 0;
                deviceNum = 0;
                pairing = false;
                deviceType = 0;
                transType = 0;
                period = 8192;
            }
        }

        internal byte getStatus()
        {
            lock (this) return (byte)(((byte)type & 0xF0) | ((networkNum & 0x03) << 2) | state);
        }

        internal byte[] getID()
        {
            lock (this) return new byte[] { channelNum, (byte)deviceNum, (byte)(deviceNum >> 8), (byte)(deviceType | (pairing ? 0x80 : 0)), transType };
        }
        #endregion

        #region Configuration
        public bool assignChannelExt(ANT_ReferenceLibrary.ChannelType channelTypeByte, byte networkNumber, ANT_ReferenceLibrary.ChannelTypeExtended extAssignByte, uint responseWaitTime)
        {
            // The extended assignment byte is ignored in this stub; the real library sends it to
            // the device along with the type and network.
            return configure(ANT_ReferenceLibrary.ANTMessageID.ASSIGN_CHANNEL_0x42, () => { type = channelTypeByte; networkNum = networkNumber; state = ASSIGNED; });
        }

        public bool unassignChannel(uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.UNASSIGN_CHANNEL_0x41, () => state = UNASSIGNED);
        }

        public bool setChannelID(ushort deviceNumber, bool pairingEnabled, byte deviceTypeID, byte transmissionTypeID, uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.CHANNEL_ID_0x51, () => { deviceNum = deviceNumber; pairing = pairingEnabled; deviceType = deviceTypeID; transType = transmissionTypeID; });
        }

        public bool setChannelPeriod(ushort messagePeriod, uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.CHANNEL_MESG_PERIOD_0x43, () => period = messagePeriod);
        }

        public bool setChannelFreq(byte RFFreqOffset, uint responseWaitTime)
        {
            // This stub drops the frequency and reports success, whereas the real library sends
            // the RF frequency to the ANT device; the transmit power and both search timeouts
            // below are dropped in the same way.
            return configure(ANT_ReferenceLibrary.ANTMessageID.CHANNEL_RADIO_FREQ_0x45, () => { });
        }

        public bool setChannelTransmitPower(ANT_ReferenceLibrary.TransmitPower transmitPower, uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.CHANNEL_RADIO_TX_POWER_0x60, () => { });
        }

        public bool setChannelSearchTimeout(byte searchTimeout, uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.CHANNEL_SEARCH_TIMEOUT_0x44, () => { });
        }

        public bool setLowPrioritySearchTimeout(byte lowPriorityTimeout, uint responseWaitTime)
        {
            return configure(ANT_ReferenceLibrary.ANTMessageID.LOW_PRIORITY_SEARCH_TIMEOUT_0x63, () => { });
        }
        #endregion

        #region Open and close
        public bool openChannel(uint responseWaitTime)
        {
            lock (this)
            {
                if (state != ASSIGNED)
                {
                    channelEvent(ANT_ReferenceLibrary.ANTMessageID.OPEN_CHANNEL_0x4B, ANT_ReferenceLibrary.ANTEventID.CHANNEL_IN_WRONG_STATE_0x15);
                    return false;
                }
                channelEvent(ANT_ReferenceLibrary.ANTMessageID.OPEN_CHANNEL_0x4B, ANT_ReferenceLibrary.ANTEventID.NO_EVENT_0x0);
                if ((type & ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10) != 0)
                {
                    state = TRACKING;
                    int periodMs = Math.Max(1, period * 1000 / 32768);
                    txTimer = new Timer(o => channelEvent(ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01, ANT_ReferenceLibrary.ANTEventID.TX_0x03), null, periodMs, periodMs);
                }
                else state = SEARCHING;
                return true;
            }
        }

        public bool closeChannel(uint responseWaitTime)
        {
            lock (this)
            {
                if (state < SEARCHING)
                {
                    channelEvent(ANT_ReferenceLibrary.ANTMessageID.CLOSE_CHANNEL_0x4C, ANT_ReferenceLibrary.ANTEventID.CHANNEL_IN_WRONG_STATE_0x15);
                    return false;
                }
                if (txTimer != null) txTimer.Dispose();
                txTimer = null;
                state = ASSIGNED;
                channelEvent(ANT_ReferenceLibrary.ANTMessageID.CLOSE_CHANNEL_0x4C, ANT_ReferenceLibrary.ANTEventID.NO_EVENT_0x0);
                channelEvent(ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01, ANT_ReferenceLibrary.ANTEventID.CHANNEL_CLOSED_0x07);
                return true;
            }
        }
        #endregion

        #region Sending
        public bool sendBroadcastData(byte[] data)
        {
            // Nothing is transmitted: the stub only checks for 8 bytes, while the real library
            // writes the data to the device.
            return data.Length == 8;
        }

        public bool sendExtBroadcastData(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID, byte[] data)
        {
            return sendBroadcastData(data);
        }

        public bool sendAcknowledgedData(byte[] data)
        {
            return sendAcknowledgedData(data, 0) == ANT_ReferenceLibrary.MessagingReturnCode.Pass;
        }

        public ANT_ReferenceLibrary.MessagingReturnCode sendAcknowledgedData(byte[] data, uint ackWaitTime)
        {
            return transfer(data.Length == 8);
        }

        public bool sendExtAcknowledgedData(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID, byte[] data)
        {
            return sendAcknowledgedData(data);
        }

        public ANT_ReferenceLibrary.MessagingReturnCode sendExtAcknowledgedData(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID, byte[] data, uint ackWaitTime)
        {
            return sendAcknowledgedData(data, ackWaitTime);
        }

        public ANT_ReferenceLibrary.MessagingReturnCode sendBurstTransfer(byte[] data, uint completeWaitTime)
        {
            return transfer(data.Length > 0);
        }

        public ANT_ReferenceLibrary.MessagingReturnCode sendExtBurstTransfer(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID, byte[] data, uint completeWaitTime)
        {
            return sendBurstTransfer(data, completeWaitTime);
        }

        /// <summary>
        /// An acknowledged or burst transfer completes on an open channel and fails on a closed one
        /// </summary>
        private ANT_ReferenceLibrary.MessagingReturnCode transfer(bool validData)
        {
            bool open;
            lock (this) open = state >= SEARCHING;
            if (!validData || !open)
            {
                channelEvent(ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01, ANT_ReferenceLibrary.ANTEventID.TRANSFER_TX_FAILED_0x06);
                return ANT_ReferenceLibrary.MessagingReturnCode.Fail;
            }
            channelEvent(ANT_ReferenceLibrary.ANTMessageID.RF_EVENT_0x01, ANT_ReferenceLibrary.ANTEventID.TRANSFER_TX_COMPLETED_0x05);
            return ANT_ReferenceLibrary.MessagingReturnCode.Pass;
        }
        #endregion
    }
}
