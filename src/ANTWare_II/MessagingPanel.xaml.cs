using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;								// Burst By File
using System.Threading;							// Thread Pool for sends
using System.Diagnostics;						// For stopwatch
using Microsoft.Win32;							// For openFileDialog (burst by file)
using ANT_Managed_Library;

namespace ANTWare_II
{
    public partial class MessagingPanel : UserControl
    {
        ANT_ChannelPanel underlyingChannel;     // The channel this panel displays messaging interface to the user for

        /// <summary>
        /// Each _Ref holds the value last spread to all panels of the channel. The handlers below
        /// act only when their control differs from it, and they set a peer's _Ref before its
        /// control. The peer's handler then sees no difference, so the spreading stops after one
        /// round.
        /// </summary>
        public bool checkBox_ManagedBuffer_IsChecked_Ref = false;               // states so that other messaging panels are updated to match this one
        public bool checkBox_DisplayBufferContents_IsChecked_Ref = false;
        public bool checkBox_incrementFirstByte_IsChecked_Ref = false;
        public bool checkBox_SendMasterTxAsAck_IsChecked_Ref = false;
        public bool checkBox_autoSendResponse_IsChecked_Ref = false;
        public int listBox_autoRxType_Index_Ref = 0;
        public int listBox_autoSendType_Index_Ref = 0;

        bool extMsgOn = false;						// Check if ext messages are enabled (we are in an extended device search for example)
        ushort extDevNum;
        byte extTransType;
        byte extDevType;

        public MessagingPanel()
        {
            this.InitializeComponent();
            listBox_autoRxType.SelectedIndex = 0;
            listBox_autoSendType.SelectedIndex = 0;
            radioButton_burstByCounter.IsChecked = true;															// use burst by counter by default

            // The _Ref fields start from the XAML defaults, so the first real change is the one
            // that differs.
            checkBox_ManagedBuffer_IsChecked_Ref = checkBox_ManagedBuffer.IsChecked.Value;
            checkBox_DisplayBufferContents_IsChecked_Ref = checkBox_DisplayBufferContents.IsChecked.Value;
            checkBox_incrementFirstByte_IsChecked_Ref = checkBox_incrementFirstByte.IsChecked.Value;
            checkBox_SendMasterTxAsAck_IsChecked_Ref = checkBox_SendMasterTxAsAck.IsChecked.Value;
            checkBox_autoSendResponse_IsChecked_Ref = checkBox_autoSendResponse.IsChecked.Value;
            listBox_autoRxType_Index_Ref = listBox_autoRxType.SelectedIndex;
            listBox_autoSendType_Index_Ref = listBox_autoSendType.SelectedIndex;

            // Handlers are hooked only after the defaults are read and set. Until attachToChannel
            // runs, underlyingChannel is null, and a handler firing now would fail on it.
            checkBox_ManagedBuffer.Checked += checkBox_ManagedBuffer_Checked;
            checkBox_ManagedBuffer.Unchecked += checkBox_ManagedBuffer_Unchecked;
            checkBox_DisplayBufferContents.Checked += checkBox_DisplayBufferContents_Checked;
            checkBox_DisplayBufferContents.Unchecked += checkBox_DisplayBufferContents_Unchecked;
            checkBox_incrementFirstByte.Checked += checkBox_incrementFirstByte_Checked;
            checkBox_incrementFirstByte.Unchecked += checkBox_incrementFirstByte_Unchecked;
            checkBox_SendMasterTxAsAck.Checked += checkBox_SendMasterTxAsAck_Checked;
            checkBox_SendMasterTxAsAck.Unchecked += checkBox_SendMasterTxAsAck_Unchecked;
            checkBox_autoSendResponse.Checked += checkBox_autoSendResponse_Checked;
            checkBox_autoSendResponse.Unchecked += checkBox_autoSendResponse_Unchecked;
            listBox_autoRxType.SelectionChanged += listBox_autoRxType_SelectionChanged;
            listBox_autoSendType.SelectionChanged += listBox_autoSendType_SelectionChanged;
            textBox_ResponseField.TextChanged += textBox_ResponseField_TextChanged;
            textBox_AutoAckBurstLength.TextChanged += textBox_AutoAckBurstLength_TextChanged;
        }

        // This method will attach this messaging panel to the channel panel from which its parent objects are constructed.
        // As multiple messagingPanel objects may be made, this method will control shared settings between then (ex. RB_BufferManaged = true for all msgpanels on a channel)
        // It assumes that the given channel panel has been given a bufferManaged and then passed it on
        public void attachToChannel(ANT_ChannelPanel attachChannel)
        {
            underlyingChannel = attachChannel;			// assign the channel panel
            // Registered before the copy below, so the handlers the copy raises reach this panel
            // too.
            underlyingChannel.msgPanelsAttached.Add(this);

            // copy shared settings across other message panels (may not need to if this is the first ever message panel)
            if (underlyingChannel.messagePanel != this)
            {
                // A later panel takes the shared state from the channel's messagePanel; setting a
                // box to a value it already has raises no event.
                checkBox_ManagedBuffer.IsChecked = underlyingChannel.messagePanel.checkBox_ManagedBuffer.IsChecked;
                checkBox_DisplayBufferContents.IsChecked = underlyingChannel.messagePanel.checkBox_DisplayBufferContents.IsChecked;
                checkBox_incrementFirstByte.IsChecked = underlyingChannel.messagePanel.checkBox_incrementFirstByte.IsChecked;
                checkBox_extMsg.IsChecked = underlyingChannel.messagePanel.checkBox_extMsg.IsChecked;
                checkBox_SendMasterTxAsAck.IsChecked = underlyingChannel.messagePanel.checkBox_SendMasterTxAsAck.IsChecked;
                checkBox_autoSendResponse.IsChecked = underlyingChannel.messagePanel.checkBox_autoSendResponse.IsChecked;
                listBox_autoRxType.SelectedIndex = underlyingChannel.messagePanel.listBox_autoRxType.SelectedIndex;
                listBox_autoSendType.SelectedIndex = underlyingChannel.messagePanel.listBox_autoSendType.SelectedIndex;
            }
        }

        #region Helper methods
        /// <summary>
        /// Reads hex bytes from the box in forms like "1-2-3", "1,2,3" or "A1B2C3" and writes the
        /// parsed bytes back in dash form. With minLength 8, "1,2,3" gives 01-02-03-00-00-00-00-00.
        /// "A1B2C" splits into A1, B2 and C and gives A1-B2-0C-00-00-00-00-00.
        /// </summary>
        public static byte[] parseTextBoxHex(TextBox textBox, int minLength, int maxLength)
        {
            textBox.Text = textBox.Text.Replace(",", "-");					// Convinience, let the user enter with commas instead of dashes
            string[] stringArray = textBox.Text.Split('-');                 // Use "-" as a delimiter

            // Allows user to enter in a string (and if they forget the -, an array for that matter) and it still converts to a byte array
            if (stringArray.Length == 1 && stringArray[0].Length > 2)
            {
                // Only a single token longer than two characters gets here. It is cut into pairs
                // from the left, and an odd length leaves a one-digit last byte.
                int splitLength = (int)Math.Ceiling(stringArray[0].Length / 2.0);
                string[] tempArray = new string[splitLength];
                for (int i = 0; i < splitLength; i++)
                    tempArray[i] = stringArray[0].Substring(i * 2, Math.Min(2, stringArray[0].Length - (i * 2)));
                stringArray = tempArray;
            }

            // Checked on the token count before any parsing, so the box text is left as entered on
            // this error.
            if (stringArray.Length > maxLength) throw new Exception("Can't parse, too many bytes");
            byte[] returnArray = new byte[Math.Max(stringArray.Length, minLength)];        // Make the array the max of the number of bytes we found and the minimum length allowed

            int idx = 0;
            for (; idx < stringArray.Length; idx++)                     // Go through the items found and parse them to hex
            {
                // An empty box, a doubled dash or a trailing dash gives an empty token. A token
                // over FF or with a non-hex digit makes Convert.ToByte throw.
                if (stringArray[idx].Equals(""))
                    throw new Exception("Empty byte in string, please ensure commas/dashes are placed appropriately");
                returnArray[idx] = Convert.ToByte(stringArray[idx], 16);
            }

            while (idx++ < minLength - 1) returnArray[idx] = 0;	            // pad the array with 0's until we reach the minimum

            // Callers that print textBox.Text after parsing get this normalized form.
            textBox.Text = BitConverter.ToString(returnArray);                      // update the display with our actual findings
            return returnArray;
        }

        private byte[] parseTextBoxHex(TextBox textBox)
        {
            // Broadcast and acknowledged payloads are always 8 bytes here: shorter input is
            // zero-padded and longer input throws.
            return parseTextBoxHex(textBox, 8, 8);
        }
        #endregion

        #region Event Handlers

        // Use this to stop currently running async transfers
        void button_CancelTransfers_Click(object sender, RoutedEventArgs e)
        {
            underlyingChannel.hDevice.cancelTransfers(500);
        }

        // ********** BROADCAST **********
        // Hitting ENTER inside the broadcast textbox sets the broadcast buffer, same as pressing the button
        private void textBox_BroadcastField_KeyDown(object sender, KeyEventArgs e)
        {
            // A null sender marks a call not made by the button itself, and the error path below
            // depends on it.
            if (e.Key == Key.Return)
                button_sendBroadcast_Click(null, null);
        }

        public void button_sendBroadcast_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] byteArrayToSet = parseTextBoxHex(textBox_BroadcastField);
                underlyingChannel.setBroadcastBuffer(byteArrayToSet);

                underlyingChannel.printToDisplays("Set broadcast buffer to: ");
                underlyingChannel.printToDisplays(handleBroadcast(byteArrayToSet));
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Error Setting Broadcast Buffer");
                if (sender == null) checkBox_ManagedBuffer.IsChecked = false;								// In case there is an error, and we were trying to set it (by hitting enter or checking box) 
            }																								// make sure the elements are all in sync by reverting box back to default state
        }

        // This function was split off from the above function, so that it may be used by autoSendResponse (below) to send with the same format/message
        public string handleBroadcast(byte[] toSend)
        {
            // Sends one data message and returns its display text. The shared ack flag picks
            // acknowledged or broadcast, and extMsgOn adds this panel's extended ID.
            string returnString;
            if (extMsgOn)										// Do an extended send
            {
                if (checkBox_SendMasterTxAsAck_IsChecked_Ref) underlyingChannel.hChannel.sendExtAcknowledgedData(extDevNum, extDevType, extTransType, toSend);
                else underlyingChannel.hChannel.sendExtBroadcastData(extDevNum, extDevType, extTransType, toSend);

                returnString = "   EXT<" + extDevNum + "," + extDevType + "," + extTransType + ">: " + BitConverter.ToString(toSend);
            }
            else 																// Normal Send
            {
                if (checkBox_SendMasterTxAsAck_IsChecked_Ref) underlyingChannel.hChannel.sendAcknowledgedData(toSend);
                else underlyingChannel.hChannel.sendBroadcastData(toSend);

                returnString = "   " + BitConverter.ToString(toSend);
            }
            return returnString;
        }

        // ********** ACK **********
        private void textBox_AckField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                button_sendAck_Click(null, null);
        }

        private void button_sendAck_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] byteArrayToSet = parseTextBoxHex(textBox_AckField);

                ANT_ReferenceLibrary.MessagingReturnCode retCode;
                if (extMsgOn)
                {
                    // Printed before sending, because the send returns only once a result code is
                    // in.
                    underlyingChannel.printToDisplays("Sending EXT Ack to <" + extDevNum + "," + extDevType + "," + extTransType + ">");
                    // The box text was already rewritten by parseTextBoxHex, so it shows the bytes
                    // actually sent.
                    underlyingChannel.printToDisplays("  Contents: " + textBox_AckField.Text);
                    retCode = underlyingChannel.hChannel.sendExtAcknowledgedData(extDevNum, extDevType, extTransType, byteArrayToSet, 2500);
                }
                else
                {
                    underlyingChannel.printToDisplays("Sending Ack: " + textBox_AckField.Text);
                    retCode = underlyingChannel.hChannel.sendAcknowledgedData(byteArrayToSet, 500);
                }

                underlyingChannel.printToDisplays("  Acknowledged Result: " + retCode);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Acknowledged Message Error");
            }
        }

        // ********** BURST **********
        private void radioButton_burstByFile_Checked(object sender, RoutedEventArgs e)
        {
            // An existing path is kept; only a missing one brings up the dialog.
            if (!File.Exists(textBlock_burstFilepath.Text))				// If burstByFile is checked, check if the file exists, and if not prompt for one
            {
                promptForBurstFile();
            }
        }

        private void textBlock_burstFilepath_MouseUp(object sender, MouseButtonEventArgs e)
        {
            promptForBurstFile();
        }
        
        private void promptForBurstFile()
        {
			OpenFileDialog openFileDialog = new OpenFileDialog();		// Open it at the last used directory
			openFileDialog.InitialDirectory = MainWindow.userDirectory;
            openFileDialog.FileName = textBlock_burstFilepath.Text;
            openFileDialog.Filter = "All Files (*.*)|*.*";		// default
			
			// Nullable in case the user closes the window (instead of say cancel)
			bool? result = openFileDialog.ShowDialog();                         	// Shows the openFileDiaglog as a window, and makes the app unfocusable until its closed
            // On cancel the old path stays.
            if (result == true)
                  textBlock_burstFilepath.Text = openFileDialog.FileName;   	// Assigns the full path into the filepath, if the user ok'd the new file
            else MessageBox.Show("File Selection Failed", "Open File For Burst Failed");
        }

        private void button_sendBurst_Click(object sender, RoutedEventArgs e)
        {
            FileStream FS = null;
            try
            {
                byte[] writeArray;                                              // The actual information that will be sent contained here
                if (radioButton_burstByFile.IsChecked.Value)								// FILE
                {
                    // Keeps asking until the path exists or the user cancels; the return still
                    // passes through the finally block.
                    while (!File.Exists(textBlock_burstFilepath.Text))          // We need a good file first, so check if the one they gave exists
                    {
                        if (MessageBox.Show("Can't find file, please select a valid file", "File Burst Transfer Failed", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                            return;                                             // If ok, open the prompt, and keep going if they pick a file
                        promptForBurstFile();                                   // otherwise stop, this burst is now canceled
                    }

                    FS = new System.IO.FileStream(textBlock_burstFilepath.Text, FileMode.Open, FileAccess.Read);		// Create a filestream to convert the file into our writeArray

                    if (FS.Length > int.MaxValue)								// The maximum size of a byte[] is ~2GB (can't fit a long (int64) into an array), so check if we are above
                    {
                        writeArray = new byte[0];									// If the file is going to be larger than what can be sent, put it in a temp array and concat as we send
                        int bytesRead = int.MaxValue;								// Track how many bytes what read on the last iteration of our while loop, initialize it high so we start reading

                        while (bytesRead == int.MaxValue)
                        {
                            byte[] tempArray;
                            if (FS.Length - FS.Position >= int.MaxValue)		            // Put the information into a temp byte[] until we either find the end of the file, or hit the limit of int.MaxValue
                                tempArray = new byte[int.MaxValue];							// if we are getting more than the limit of int.MaxValue, only read that much at a time,
                            else tempArray = new byte[FS.Length - FS.Position];             // otherwise we are at the main body of the file, and we should read to the end of it

                            bytesRead = FS.Read(tempArray, 0, tempArray.Length);            // Start storing the byte stream from the filepath into our byte[] until we hit the end, return value is the number of bytes read

                            writeArray = writeArray.Concat(tempArray).ToArray();    // combine the bytes we want to send from this iteration with all the previous ones we want
                        }
                    }
                    else                                                            // Put the information directly into the byte[] if we are below this mark (by far the easiest way)
                    {
                        writeArray = new byte[FS.Length];
                        FS.Read(writeArray, 0, (int)FS.Length);
                    }

                    underlyingChannel.printToDisplays("Sending burst by file: " + textBlock_burstFilepath.Text);
                }
                else																	// COUNTER - create an array based on the value of Size field (textToSend)
                {
                    // A non-number or a negative size throws and ends in the message box below.
                    int size = int.Parse(textBox_burstCountSize.Text);
                    writeArray = new byte[size];

                    // Counter pattern 00 to FF, repeating: a size of 300 gives 00 to FF, then 00
                    // to 2B.
                    for (int i = 0; i < size; i++)
                    {
                        writeArray[i] = (byte)(i % 256);
                    }
                    underlyingChannel.printToDisplays("Sending burst by counter: " + size + " bytes");
                }

                if (extMsgOn) underlyingChannel.printToDisplays("  EXT msg to <" + extDevNum + "," + extDevType + "," + extTransType + ">");
                // writeArray is complete before the work item is queued, so closing FS in finally
                // doesn't touch the transfer. The send itself runs on a pool thread, and its
                // errors never reach the catch below.
                ThreadPool.QueueUserWorkItem(new WaitCallback(threadTransfer), writeArray);		// Safely create a new thread to handle this transfer while letting the GUI continue
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "Burst Transfer Error");
            }
            finally
            {
                if (FS != null) FS.Close();
            }
        }

        // Threading setup to support transferring within seperate threads so its easy to send a send request, and still be able to cancelTransfers these requests (thus the use of ThreadPool methods)
        // We pass in an object because the createThread (.Net libraries only run methods that take in an object) doesn't check for leaks and will throw an error)
        public void threadTransfer(object byteArrayToSend)
        {
            // The burst call returns only with its result, so the stopwatch spans the whole
            // transfer.
            Stopwatch stopWatch = new Stopwatch();      // Used to time the burst
            stopWatch.Start();

            ANT_ReferenceLibrary.MessagingReturnCode retCode;
            // The timeout grows with the data: a 1000-byte burst gets 3500, or 4000 as an extended
            // burst (1000 * 1.5 + 2500).
            if (extMsgOn)
                retCode = underlyingChannel.hChannel.sendExtBurstTransfer(extDevNum, extDevType, extTransType, (byte[])byteArrayToSend, (uint)(((byte[])byteArrayToSend).Length * 1.5 + 2500));
            else retCode = underlyingChannel.hChannel.sendBurstTransfer((byte[])byteArrayToSend, (uint)(((byte[])byteArrayToSend).Length + 2500));

            stopWatch.Stop();

            underlyingChannel.printToDisplays("  Burst Result: " + retCode + Environment.NewLine +
                                                            "  Time in burst: " + stopWatch.ElapsedMilliseconds + "ms");
        }

        // ********** EXTENDED **********

        // Called when user checks on ext messaging, attempts to set up the ANT hardware to support extMsgs (ext_RX, as well as shift esb from bit 0->1)
        private void checkBox_extMsg_Checked(object sender, RoutedEventArgs e)
        {
            // A panel switched on by a peer already has extMsgOn set and its ID copied in, so it
            // skips parsing. Only the panel the user checked reads its boxes.
            if (checkBox_extMsg.IsChecked != extMsgOn)
            {
                try
                {
                    extDevNum = ushort.Parse(textBox_extDevNum.Text);
                    extDevType = byte.Parse(textBox_extDevType.Text);
                    // byte.Parse already rejects values over 255; this check narrows the device
                    // type further.
                    if (extDevType > 127) throw new Exception("Device type can not be greater than 127");
                    extTransType = byte.Parse(textBox_extTransType.Text);
                }
                catch (Exception e1)
                {
                    MessageBox.Show(e1.Message, "Extended Messaging Error: Bad Parameters");
                    // Unchecking runs the Unchecked handler, which puts every panel of the channel
                    // back to normal messaging.
                    checkBox_extMsg.IsChecked = false;
                    return;
                }
            }

            foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
            {
                // Every panel of the channel shares one extended ID and state, and the ID boxes
                // stay locked while it is on.
                mp.extMsgOn = true;
                mp.textBox_extDevNum.IsEnabled = false;                     // A extended ID can't be changed after setting RX_EXT (must close channel to change search ID)
                mp.textBox_extDevType.IsEnabled = false;
                mp.textBox_extTransType.IsEnabled = false;
                if (mp != this)
                {
                    mp.extDevNum = extDevNum;
                    mp.extDevType = extDevType;
                    mp.extTransType = extTransType;
                    mp.textBox_extDevNum.Text = textBox_extDevNum.Text;
                    mp.textBox_extDevType.Text = textBox_extDevType.Text;
                    mp.textBox_extTransType.Text = textBox_extTransType.Text;
                    // Set last, after the peer's extMsgOn and ID are in place, so the peer's own
                    // handler skips parsing.
                    mp.checkBox_extMsg.IsChecked = true;
                }
            }
            underlyingChannel.inSearchState = true;						// Setting LGE bit will change the search ID, so we need to reconfig on open
        }

        private void checkBox_extMsg_Unchecked(object sender, RoutedEventArgs e)	// Undoes extended settings
        {
            foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
            {
                mp.extMsgOn = false;
                mp.textBox_extDevNum.IsEnabled = true;							// Enable these fields now that we are done using them
                mp.textBox_extDevType.IsEnabled = true;
                mp.textBox_extTransType.IsEnabled = true;
                if (mp != this) mp.checkBox_extMsg.IsChecked = false;
            }
        }

        // ********** BUFFER MANAGEMENT **********
        // When one checkBox is checked, check all others on all other message panels
        private void checkBox_ManagedBuffer_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBox_ManagedBuffer.IsChecked != checkBox_ManagedBuffer_IsChecked_Ref)
            {
                // A master channel fills its buffer right away. With a null sender, a parse error
                // there unchecks this box again.
                if ((underlyingChannel.currentProfile.channelType & ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10) != 0) button_sendBroadcast_Click(null, null);		// if this is a master, we need to push a new message into the buffer

                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    // The peer's _Ref is set before its box, so the peer's handler finds no
                    // difference and does nothing.
                    mp.checkBox_ManagedBuffer_IsChecked_Ref = checkBox_ManagedBuffer.IsChecked.Value;
                    if (mp != this) mp.checkBox_ManagedBuffer.IsChecked = true;
                }
            }
        }

        // All checkBoxes that relate to Buffer management are unchecked as soon as we uncheck managedBuffer
        private void checkBox_ManagedBuffer_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_ManagedBuffer.IsChecked != checkBox_ManagedBuffer_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    // Display and increment depend on the managed buffer, so they go off with it.
                    // Each raises its own Unchecked handler, which clears it on every panel.
                    mp.checkBox_DisplayBufferContents.IsChecked = false;
                    mp.checkBox_incrementFirstByte.IsChecked = false;
                    mp.checkBox_ManagedBuffer_IsChecked_Ref = checkBox_ManagedBuffer.IsChecked.Value;
                    if (mp != this) mp.checkBox_ManagedBuffer.IsChecked = false;                            // check that box doesn't close once closed (else infinite loop, so can't just update checkboxes on one check or the other)
                }
            }
        }

        // ManagedBuffer must be on to set this
        private void checkBox_DisplayBufferContents_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBox_DisplayBufferContents.IsChecked != checkBox_DisplayBufferContents_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    // Turning this on forces the managed buffer on first, which runs its Checked
                    // handler, including the broadcast for a master.
                    if (mp.checkBox_ManagedBuffer.IsChecked != true) mp.checkBox_ManagedBuffer.IsChecked = true;
                    mp.checkBox_DisplayBufferContents_IsChecked_Ref = checkBox_DisplayBufferContents.IsChecked.Value;
                    if (mp != this) mp.checkBox_DisplayBufferContents.IsChecked = true;
                }
            }
        }

        private void checkBox_DisplayBufferContents_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_DisplayBufferContents.IsChecked != checkBox_DisplayBufferContents_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_DisplayBufferContents_IsChecked_Ref = checkBox_DisplayBufferContents.IsChecked.Value;
                    if (mp != this) mp.checkBox_DisplayBufferContents.IsChecked = false;
                }
            }
        }

        // ManagedBuffer must be on to set this
        private void checkBox_incrementFirstByte_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBox_incrementFirstByte.IsChecked != checkBox_incrementFirstByte_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    if (mp.checkBox_ManagedBuffer.IsChecked != true) mp.checkBox_ManagedBuffer.IsChecked = true;  // if Buffer not managed, do so
                    mp.checkBox_incrementFirstByte_IsChecked_Ref = checkBox_incrementFirstByte.IsChecked.Value;
                    if (mp != this) mp.checkBox_incrementFirstByte.IsChecked = true;
                }
            }
        }

        private void checkBox_incrementFirstByte_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_incrementFirstByte.IsChecked != checkBox_incrementFirstByte_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_incrementFirstByte_IsChecked_Ref = checkBox_incrementFirstByte.IsChecked.Value;
                    if (mp != this) mp.checkBox_incrementFirstByte.IsChecked = false;
                }
            }
        }

        // This checkbox makes the master send its transmit data as acknowledged messages instead of broadcasts
        private void checkBox_SendMasterTxAsAck_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_SendMasterTxAsAck.IsChecked != checkBox_SendMasterTxAsAck_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_SendMasterTxAsAck_IsChecked_Ref = checkBox_SendMasterTxAsAck.IsChecked.Value;
                    if (mp != this) mp.checkBox_SendMasterTxAsAck.IsChecked = false;
                }
            }
        }
        private void checkBox_SendMasterTxAsAck_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBox_SendMasterTxAsAck.IsChecked != checkBox_SendMasterTxAsAck_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_SendMasterTxAsAck_IsChecked_Ref = checkBox_SendMasterTxAsAck.IsChecked.Value;
                    if (mp != this) mp.checkBox_SendMasterTxAsAck.IsChecked = true;
                }
            }
        }

        private void listBox_autoRxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBox_autoRxType.SelectedIndex != listBox_autoRxType_Index_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.listBox_autoRxType_Index_Ref = listBox_autoRxType.SelectedIndex;
                    // Same pattern as the check boxes: the _Ref is set first, then the list.
                    if (mp != this) mp.listBox_autoRxType.SelectedIndex = mp.listBox_autoRxType_Index_Ref;
                }
            }
        }
        private void listBox_autoSendType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBox_autoSendType.SelectedIndex != listBox_autoSendType_Index_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.listBox_autoSendType_Index_Ref = listBox_autoSendType.SelectedIndex;
                    if (mp != this) mp.listBox_autoSendType.SelectedIndex = mp.listBox_autoSendType_Index_Ref;
                }
            }
        }

        private void checkBox_autoSendResponse_Unchecked(object sender, RoutedEventArgs e)
        {
            if (checkBox_autoSendResponse.IsChecked != checkBox_autoSendResponse_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_autoSendResponse_IsChecked_Ref = checkBox_autoSendResponse.IsChecked.Value;
                    if (mp != this) mp.checkBox_autoSendResponse.IsChecked = false;
                }
            }
        }
        private void checkBox_autoSendResponse_Checked(object sender, RoutedEventArgs e)
        {
            if (checkBox_autoSendResponse.IsChecked != checkBox_autoSendResponse_IsChecked_Ref)
            {
                foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
                {
                    mp.checkBox_autoSendResponse_IsChecked_Ref = checkBox_autoSendResponse.IsChecked.Value;
                    if (mp != this)
                    {
                        mp.checkBox_autoSendResponse.IsChecked = true;
                        // Turning auto response on also copies the response text and the burst
                        // count size to the peers.
                        mp.textBox_ResponseField.Text = textBox_ResponseField.Text;
                        mp.textBox_burstCountSize.Text = textBox_burstCountSize.Text;
                    }
                }
            }
        }
        private void textBox_ResponseField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting a peer to the text it already holds raises no further change, so this stops
            // after one round.
            foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
            {
                if (mp != this) mp.textBox_ResponseField.Text = textBox_ResponseField.Text;
            }
        }
        private void textBox_AutoAckBurstLength_TextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (MessagingPanel mp in underlyingChannel.msgPanelsAttached)
            {
                if (mp != this) mp.textBox_AutoAckBurstLength.Text = textBox_AutoAckBurstLength.Text;
            }
        }

        /// <summary>
        /// Sends the automatic reply picked by the shared auto-send index: 0 broadcast, 1
        /// acknowledged, 2 burst. Any other index sends nothing.
        /// </summary>
        public void handleAutoResponse()
        {
            byte[] byteArrayToSend;
            // Send the desired packet
            switch (listBox_autoSendType_Index_Ref)
            {
                case 0:             // BROADCAST
                    // An unparsable response field doesn't stop the reply; bytes 00 to 07 go out
                    // instead.
                    try { byteArrayToSend = parseTextBoxHex(textBox_ResponseField); }
                    catch { byteArrayToSend = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }; }
                    underlyingChannel.hChannel.sendBroadcastData(byteArrayToSend);
                    break;

                case 1:             // ACKNOWLEDGED
                    try { byteArrayToSend = parseTextBoxHex(textBox_ResponseField); }
                    catch { byteArrayToSend = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }; }
                    underlyingChannel.hChannel.sendAcknowledgedData(byteArrayToSend);
                    break;

                case 2:             // BURST
                    byte burstLength;
                    // byte.Parse rejects text that isn't a number from 0 to 255, and any such
                    // value falls back to a 16-byte burst.
                    try { burstLength = byte.Parse(textBox_AutoAckBurstLength.Text); }
                    catch { burstLength = 16; }

                    byteArrayToSend = new byte[burstLength];
                    for (int i = 0; i < burstLength; i++)
                    {
                        byteArrayToSend[i] = (byte)(i % 256);
                    }
                    // Same counter pattern and pool thread as a manual burst, so the caller isn't
                    // held up by the transfer.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(threadTransfer), byteArrayToSend);     // Use threadpool to avoid creating a new thread if one already exists
                    break;
            }
        }
        #endregion
    }
}
