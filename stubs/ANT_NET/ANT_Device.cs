// Stand-in for Dynastream's ANT managed library (ANT_NET), written from ANTware II's calls:
// a simulated ANT USB stick. It keeps the settings it is sent and answers each command through
// deviceResponse or the channel's channelResponse, on a thread of its own, as a stick does.
// No radio: nothing is received over the air. Not the real library.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace ANT_Managed_Library
{
    public class ANT_Exception : Exception
    {
        public ANT_Exception(string message) : base(message) { }
    }

    public class ANT_Response
    {
        public byte responseID;
        public byte[] messageContents;

        public ANT_Response(byte responseID, byte[] messageContents)
        {
            this.responseID = responseID;
            this.messageContents = messageContents;
        }

        /// <summary>
        /// A data message carries a flag byte and its extended data after the channel number and the 8 data bytes
        /// </summary>
        public bool isExtended()
        {
            return messageContents.Length > 9;
        }
    }

    public class ANT_DeviceCapabilities
    {
        public byte maxANTChannels = 8;
        public byte maxNetworks = 3;
        public bool lowPrioritySearch = true;
        public bool ExtendedMessaging = true;
        public bool OnboardLED = true;
        public bool SerialNumber = true;
        public bool ScriptSupport = true;
        public bool FIT = true;

        public string printCapabilities()
        {
            StringBuilder text = new StringBuilder();
            text.Append("Max ANT Channels: " + maxANTChannels + Environment.NewLine);
            text.Append("Max Networks: " + maxNetworks);
            foreach (KeyValuePair<string, bool> option in new Dictionary<string, bool> {
                { "Low Priority Search", lowPrioritySearch }, { "Extended Messaging", ExtendedMessaging },
                { "Onboard LED", OnboardLED }, { "Serial Number", SerialNumber },
                { "Script Support", ScriptSupport }, { "FIT", FIT } })
            {
                if (option.Value) text.Append(Environment.NewLine + option.Key);
            }
            return text.ToString();
        }
    }

    public static class ANT_Common
    {
        public static bool autoResetIsEnabled = true;

        /// <summary>
        /// The simulated sticks plugged in
        /// </summary>
        public static int getNumDetectedUSBDevices()
        {
            // This stub returns a fixed count, unlike ANT_NET, which counts the ANT USB sticks
            // actually attached.
            return 2;
        }
    }

    public class ANT_Device
    {
        public delegate void DeviceResponseHandler(ANT_Response response);
        public event DeviceResponseHandler deviceResponse;

        private static readonly List<byte> openedSticks = new List<byte>();

        private readonly byte usbNum;
        private readonly uint baudRate;
        private readonly ANT_DeviceCapabilities capabilities = new ANT_DeviceCapabilities();
        private readonly ANT_Channel[] channels;
        private readonly BlockingCollection<Action> responses = new BlockingCollection<Action>();
        private readonly List<ANT_Response> scriptMemory = new List<ANT_Response>();   // the dump messages, in the order written
        private bool scriptLocked = false;

        public ANT_Device(byte USBDeviceNum, uint baudRate)
        {
            lock (openedSticks)
            {
                if (USBDeviceNum >= ANT_Common.getNumDetectedUSBDevices() || openedSticks.Contains(USBDeviceNum))
                    throw new ANT_Exception("No available ANT device on USB# " + USBDeviceNum);
                openedSticks.Add(USBDeviceNum);
            }
            this.usbNum = USBDeviceNum;
            this.baudRate = baudRate;
            channels = new ANT_Channel[capabilities.maxANTChannels];
            for (byte i = 0; i < channels.Length; i++)
                channels[i] = new ANT_Channel(this, i);

            Thread responder = new Thread(() => { foreach (Action respond in responses.GetConsumingEnumerable()) respond(); });
            responder.IsBackground = true;
            responder.Start();
            if (ANT_Common.autoResetIsEnabled) ResetSystem(0);
        }

        public static void shutdownDeviceInstance(ref ANT_Device deviceToShutdown)
        {
            if (deviceToShutdown == null) return;
            foreach (ANT_Channel channel in deviceToShutdown.channels)
                channel.reset();
            deviceToShutdown.responses.CompleteAdding();
            lock (openedSticks) openedSticks.Remove(deviceToShutdown.usbNum);
            deviceToShutdown = null;
        }

        #region Responses
        internal void post(Action respond)
        {
            lock (responses)
            {
                if (!responses.IsAddingCompleted) responses.Add(respond);
            }
        }

        private void respond(ANT_Response response)
        {
            post(() => { DeviceResponseHandler handler = deviceResponse; if (handler != null) handler(response); });
        }

        private bool acknowledge(ANT_ReferenceLibrary.ANTMessageID command)
        {
            respond(new ANT_Response((byte)ANT_ReferenceLibrary.ANTMessageID.EVENT_0x40, new byte[] { 0, (byte)command, 0 }));
            return true;
        }
        #endregion

        #region Device
        public int getOpenedUSBDeviceNum() { return usbNum; }
        public uint getOpenedUSBBaudRate() { return baudRate; }
        public ANT_DeviceCapabilities getDeviceCapabilities() { return capabilities; }
        public int getNumChannels() { return channels.Length; }
        public ANT_Channel getChannel(int num) { return channels[num]; }

        public void ResetSystem(uint responseWaitTime)
        {
            foreach (ANT_Channel channel in channels)
                channel.reset();
            respond(new ANT_Response((byte)ANT_ReferenceLibrary.ANTMessageID.STARTUP_MESSAGE_0x6F, new byte[] { 0x20 }));
        }

        public bool setNetworkKey(byte netNumber, byte[] networkKey, uint responseWaitTime)
        {
            if (netNumber >= capabilities.maxNetworks || networkKey.Length != 8) return false;
            // The key is acknowledged without being sent anywhere, and responseWaitTime is
            // ignored. The real library sends the key to the stick and waits up to that time for
            // its response.
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.NETWORK_KEY_0x46);
        }

        public bool EnableLED(bool isEnabled, uint responseWaitTime)
        {
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.ENABLE_LED_0x68);
        }

        public bool enableRxExtendedMessages(bool isEnabled, uint responseWaitTime)
        {
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.RX_EXT_MESGS_ENABLE_0x66);
        }

        public bool setTransmitPowerForAllChannels(ANT_ReferenceLibrary.TransmitPower power, uint responseWaitTime)
        {
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.RADIO_TX_POWER_0x47);
        }

        public bool startCWTest(ANT_ReferenceLibrary.TransmitPower power, byte RFFreqOffset, uint responseWaitTime)
        {
            foreach (ANT_Channel channel in channels)
                channel.reset();
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.RADIO_CW_MODE_0x48);
        }

        public bool writeRawMessageToDevice(byte msgID, byte[] msgData)
        {
            respond(new ANT_Response((byte)ANT_ReferenceLibrary.ANTMessageID.EVENT_0x40, new byte[] { msgData.Length > 0 ? msgData[0] : (byte)0, msgID, 0 }));
            return true;
        }

        /// <summary>
        /// This stub has an empty body, since nothing is ever queued. The real library cancels the
        /// transfers in progress.
        /// </summary>
        public void cancelTransfers(int cancelWaitTime) { }

        public ANT_Response requestMessageAndResponse(ANT_ReferenceLibrary.RequestMessageID messageID, uint responseWaitTime)
        {
            return requestMessageAndResponse(0, messageID, responseWaitTime);
        }

        /// <summary>
        /// The reply is built here and returned at once, with responseWaitTime ignored. The real
        /// library sends a request to the stick and waits for the stick's answer.
        /// </summary>
        public ANT_Response requestMessageAndResponse(byte channelNum, ANT_ReferenceLibrary.RequestMessageID messageID, uint responseWaitTime)
        {
            byte[] contents;
            switch (messageID)
            {
                case ANT_ReferenceLibrary.RequestMessageID.RESPONSE_VERSION_0x3E:
                    contents = Encoding.ASCII.GetBytes("SIMSTICK1.00\0");
                    break;
                case ANT_ReferenceLibrary.RequestMessageID.RESPONSE_SERIAL_NUMBER_0x61:
                    contents = BitConverter.GetBytes(0x5A000000 + usbNum);
                    break;
                case ANT_ReferenceLibrary.RequestMessageID.RESPONSE_CHANNEL_STATUS_0x52:
                    contents = new byte[] { channelNum, channels[channelNum].getStatus() };
                    break;
                case ANT_ReferenceLibrary.RequestMessageID.RESPONSE_CHANNEL_ID_0x51:
                    contents = channels[channelNum].getID();
                    break;
                default:
                    throw new ANT_Exception("Timed out waiting for requested message 0x" + ((byte)messageID).ToString("X2"));
            }
            ANT_Response response = new ANT_Response((byte)messageID, contents);
            respond(response);
            return response;
        }
        #endregion

        #region Scripts
        public bool script_Clear(uint responseWaitTime)
        {
            if (scriptLocked) return false;
            scriptMemory.Clear();
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.SCRIPT_CMD_0x57);
        }

        public bool script_setDefaultSector(byte sectorNum, uint responseWaitTime)
        {
            return writeScript(new byte[] { (byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_DEFAULT_0x02, sectorNum }, ANT_ReferenceLibrary.ANTMessageID.SCRIPT_CMD_0x57);
        }

        public bool script_endSector(uint responseWaitTime)
        {
            return writeScript(new byte[] { (byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_END_SECTOR_0x03 }, ANT_ReferenceLibrary.ANTMessageID.SCRIPT_CMD_0x57);
        }

        public bool script_Write(byte[] messageToWrite, uint responseWaitTime)
        {
            return writeScript(messageToWrite, ANT_ReferenceLibrary.ANTMessageID.SCRIPT_DATA_0x56);
        }

        private bool writeScript(byte[] entry, ANT_ReferenceLibrary.ANTMessageID kind)
        {
            if (scriptLocked) return false;
            scriptMemory.Add(new ANT_Response((byte)kind, (byte[])entry.Clone()));
            return acknowledge(kind);
        }

        public bool script_lockNVM(uint responseWaitTime)
        {
            scriptLocked = true;
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.SCRIPT_CMD_0x57);
        }

        /// <summary>
        /// Sends back what the script memory holds: 86 for each command, 87 for default sector and end of sector, then 87 for the end of the dump
        /// </summary>
        public void script_requestNVMDump()
        {
            if (!scriptLocked)
            {
                foreach (ANT_Response entry in scriptMemory)
                    respond(entry);
            }
            respond(new ANT_Response(87, new byte[] { (byte)ANT_ReferenceLibrary.SensRcoreScriptCommandCodes.DUMP_SCRIPT_END_0x04, (byte)(scriptLocked ? 0 : 1) }));
        }
        #endregion

        #region FIT
        public bool fitSetFEState(byte feState, uint responseWaitTime)
        {
            if (feState == 0)
            {
                foreach (ANT_Channel channel in channels)
                    channel.reset();
            }
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.FIT_SET_FE_STATE_0x91);
        }

        public bool fitAdjustPairingSettings(byte searchLv, byte pairLv, byte trackLv, uint responseWaitTime)
        {
            return acknowledge(ANT_ReferenceLibrary.ANTMessageID.FIT_ADJUST_PAIRING_0x8F);
        }
        #endregion
    }
}
