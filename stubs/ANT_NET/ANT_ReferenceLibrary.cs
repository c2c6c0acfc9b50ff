// Stand-in for Dynastream's ANT managed library (ANT_NET), written from ANTware II's calls:
// the numbers and names of the ANT messages, events and settings that the program and the
// simulated stick use. Not the real library.
using System;

namespace ANT_Managed_Library
{
    public static class ANT_ReferenceLibrary
    {
        [Flags]
        public enum ChannelType : byte
        {
            BASE_Slave_Receive_0x00 = 0x00,
            BASE_Master_Transmit_0x10 = 0x10,
            ADV_Shared_0x20 = 0x20,
            ADV_TxRx_Only_0x40 = 0x40,
        }

        [Flags]
        public enum ChannelTypeExtended : byte
        {
            ADV_AlwaysSearch_0x01 = 0x01,
            ADV_FrequencyAgility_0x04 = 0x04,
            ADV_FastStart_0x10 = 0x10,
            ADV_AsyncTx_0x20 = 0x20,
        }

        public enum TransmitPower : byte
        {
            RADIO_TX_POWER_MINUS20DB_0x00 = 0x00,
            RADIO_TX_POWER_MINUS10DB_0x01 = 0x01,
            RADIO_TX_POWER_MINUS5DB_0x02 = 0x02,
            RADIO_TX_POWER_0DB_0x03 = 0x03,
        }

        public enum ANTMessageID : byte
        {
            RF_EVENT_0x01 = 0x01,
            VERSION_0x3E = 0x3E,
            EVENT_0x40 = 0x40,
            CHANNEL_EVENT_0x40 = 0x40,
            UNASSIGN_CHANNEL_0x41 = 0x41,
            ASSIGN_CHANNEL_0x42 = 0x42,
            CHANNEL_MESG_PERIOD_0x43 = 0x43,
            CHANNEL_SEARCH_TIMEOUT_0x44 = 0x44,
            CHANNEL_RADIO_FREQ_0x45 = 0x45,
            NETWORK_KEY_0x46 = 0x46,
            RADIO_TX_POWER_0x47 = 0x47,
            RADIO_CW_MODE_0x48 = 0x48,
            SYSTEM_RESET_0x4A = 0x4A,
            OPEN_CHANNEL_0x4B = 0x4B,
            CLOSE_CHANNEL_0x4C = 0x4C,
            BROADCAST_DATA_0x4E = 0x4E,
            ACKNOWLEDGED_DATA_0x4F = 0x4F,
            BURST_DATA_0x50 = 0x50,
            CHANNEL_ID_0x51 = 0x51,
            CHANNEL_STATUS_0x52 = 0x52,
            SCRIPT_DATA_0x56 = 0x56,
            SCRIPT_CMD_0x57 = 0x57,
            CHANNEL_RADIO_TX_POWER_0x60 = 0x60,
            SERIAL_NUMBER_0x61 = 0x61,
            LOW_PRIORITY_SEARCH_TIMEOUT_0x63 = 0x63,
            RX_EXT_MESGS_ENABLE_0x66 = 0x66,
            ENABLE_LED_0x68 = 0x68,
            STARTUP_MESSAGE_0x6F = 0x6F,
            FIT_ADJUST_PAIRING_0x8F = 0x8F,
            FIT_SET_FE_STATE_0x91 = 0x91,
        }

        public enum ANTEventID : byte
        {
            NO_EVENT_0x0 = 0x00,
            RX_FAIL_0x02 = 0x02,
            TX_0x03 = 0x03,
            TRANSFER_RX_FAILED_0x04 = 0x04,
            TRANSFER_TX_COMPLETED_0x05 = 0x05,
            TRANSFER_TX_FAILED_0x06 = 0x06,
            CHANNEL_CLOSED_0x07 = 0x07,
            RX_FAIL_GO_TO_SEARCH_0x08 = 0x08,
            CHANNEL_COLLISION_0x09 = 0x09,
            CHANNEL_IN_WRONG_STATE_0x15 = 0x15,
            TRANSFER_RX_FAILED_0x43 = 0x43,
        }

        public enum RequestMessageID : byte
        {
            RESPONSE_VERSION_0x3E = 0x3E,
            RESPONSE_CHANNEL_ID_0x51 = 0x51,
            RESPONSE_CHANNEL_STATUS_0x52 = 0x52,
            RESPONSE_SERIAL_NUMBER_0x61 = 0x61,
        }

        /// <summary>
        /// The real library has further codes besides these two, such as a timeout; transfers in
        /// this stub only ever give these two.
        /// </summary>
        public enum MessagingReturnCode
        {
            Fail = 0,
            Pass = 1,
        }

        public enum SensRcoreScriptCommandCodes : byte
        {
            DUMP_SCRIPT_DEFAULT_0x02 = 0x02,
            DUMP_SCRIPT_END_SECTOR_0x03 = 0x03,
            DUMP_SCRIPT_END_0x04 = 0x04,
        }
    }
}
