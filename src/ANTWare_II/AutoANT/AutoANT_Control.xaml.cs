/*
 * A single WPF window loads device-control scripts, binds each one to an ANT device panel from the
 * main window, and lets the user start, pause, reset, reorder, remove, batch-load and batch-save
 * them. showWindow creates the window once, subscribes it to the parent's device added and removed
 * events so the device list is rebuilt, and Window_Closed undoes that and clears the instance.
 * Each script is wrapped in a LoadedScript, which collects its progress text into its own buffer
 * and a buffer shared by all scripts, and passes each line to printProgressLine for the feedback
 * display. Script state changes are queued onto the window's Dispatcher, where they update the
 * start button, report errors and, in queue mode, start the next script in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ANTWare_II.AutoANT
{
    using System.IO;
    using ANT.AutoANT;

    /// <summary>
    /// Interaction logic for AutoANT_Control.xaml
    /// </summary>
    public sealed partial class AutoANT_Control : Window
    {
        #region static / singleton stuff...
        /// <summary>
        /// Holds the one open window; it is null until showWindow creates it and is reset to null
        /// in Window_Closed, so the next showWindow builds a new window.
        /// </summary>
        static AutoANT_Control instance;
        /// <summary>
        /// Private, so windows are created only through showWindow.
        /// </summary>
        private  AutoANT_Control()
        {
            InitializeComponent();

            // The list box is bound straight to loadedScripts; List<T> raises no change
            // notifications, so each path that changes the list calls Items.Refresh afterwards.
            this.listBox_LoadedScripts.ItemsSource = loadedScripts;
            // Hooks the feedback display's own Clear button so that clearing also empties the
            // script output buffers, not only the visible text.
            this.FeedbackDisplay_ScriptOutputDisplay.button_Clear.Click += new RoutedEventHandler(button_Clear_Click);
        }

        /// <summary>
        /// The first call creates the window, stores the parent, subscribes to its device events
        /// and fills the device list before showing it; later calls only restore and focus the
        /// existing window.
        /// </summary>
        public static void showWindow(MainWindow parentWindow)
        {
            if (instance == null)
            {
                instance = new AutoANT_Control();
                instance.hParentWindow = parentWindow;
                // One handler serves both events because any change to the devices leads to a full
                // rebuild of the device list.
                parentWindow.deviceAdded += instance.parentWindow_deviceListChanged;
                parentWindow.deviceRemoved += instance.parentWindow_deviceListChanged;
                // Must come after hParentWindow is set, because refreshDeviceList reads the
                // parent's device panel stack.
                instance.refreshDeviceList();
                instance.Show();
            }
            else
            {
                instance.Show();
                // Restores a minimised window before Activate brings it to the front.
                instance.WindowState = WindowState.Normal;
                instance.Activate();
            }
        }

        /// <summary>
        /// Closes every loaded script, unsubscribes from the parent so its events no longer reach
        /// this window, and then clears the singleton.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            foreach (LoadedScript ls in this.loadedScripts)
            {
                // Close throws ObjectDisposedException for a script that is already disposed; that
                // is ignored so the remaining scripts still get closed.
                try { ls.script.Close(); }
                catch (ObjectDisposedException) { /*no-op*/}
            }

            // instance and this are the same window here, because instance is cleared only after
            // these two lines.
            this.hParentWindow.deviceAdded -= instance.parentWindow_deviceListChanged;
            this.hParentWindow.deviceRemoved -= instance.parentWindow_deviceListChanged;
            instance = null;
        }

        #endregion
        #region member vars

        /// <summary>
        /// Set by checkBox_LogOutput_Checked; null when the save dialog was cancelled.
        /// </summary>
        string logFilePath;
        /// <summary>
        /// Mirrors checkBox_SelectOutputOnly so that printProgressLine can test a field instead of
        /// reading the checkbox.
        /// </summary>
        bool printSelectedOnlyRef;
        /// <summary>
        /// The order matters in three places: it is the display order, the run order in queue mode,
        /// and the order written to a batch file.
        /// </summary>
        List<LoadedScript> loadedScripts = new List<LoadedScript>();
        /// <summary>
        /// The LoadedScript selected in listBox_LoadedScripts, or null; start, reset, remove and
        /// the output filter all act on it.
        /// </summary>
        LoadedScript selectedTask;
        /// <summary>
        /// Its stackPanel_DeviceList supplies the devices; indexes in listBox_DeviceList are used
        /// as indexes into that panel's children.
        /// </summary>
        MainWindow hParentWindow;
        #endregion

        #region event handlers
        private void button_SelectScriptFile_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".ants"; // Default file extension
            dlg.Filter = "ANT Script (.ants)|*.ants";

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                this.textBox_ScriptPath.Text = dlg.FileName;
                // Scrolls to the far right so that the file name at the end of a long path stays
                // visible.
                this.textBox_ScriptPath.ScrollToHorizontalOffset(Double.MaxValue);
            }
        }

        /// <summary>
        /// Helper function to encapsulate the loading and subscription to a device-control script.
        /// </summary>
        /// <param name="device">The device to run the script on.</param>
        /// <param name="scriptPath">The filepath of the script to run.</param>
        private LoadedScript loadScript(ANT_DevicePanel device, String scriptPath)
        {
            // The LoadedScript constructor subscribes to the task's progressReport at once, so
            // output is captured from creation on; printProgressLine is passed in as the per-line
            // printer.
            LoadedScript loadedScript = new LoadedScript(new ScriptTask(device.ant_device, scriptPath), device.deviceLabel, this.printProgressLine);
            // State changes go through the dispatcher wrapper so that the UI updates run on the
            // window's own thread.
            loadedScript.script.stateChanged += this.dispatch_scriptStatusChanged;
            this.loadedScripts.Add(loadedScript);
            this.listBox_LoadedScripts.Items.Refresh();
            return loadedScript;
        }

        private void textBox_ScriptPath_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reuses the browse handler, which ignores both of its arguments, so passing nulls is
            // fine.
            button_SelectScriptFile_Click(null, null);
        }

        private void button_LoadScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation failures are thrown and caught below, so every error reaches the user
                // through the same message box.
                if (!File.Exists(this.textBox_ScriptPath.Text))
                    throw new Exception("Script file does not exist, please select valid file.");
                else if (this.listBox_DeviceList.SelectedIndex < 0)
                    throw new Exception("No device selected to run script on.");

                // The selected index is valid for the parent's children because refreshDeviceList
                // adds exactly one entry per panel, in panel order.
                LoadedScript loadedScript = this.loadScript((ANT_DevicePanel)this.hParentWindow.stackPanel_DeviceList.Children[this.listBox_DeviceList.SelectedIndex], this.textBox_ScriptPath.Text);

                
                // Logging is set up per script: each load made while the box is checked opens its
                // own writer on logFilePath.
                if (this.checkBox_LogOutput.IsChecked == true)
                {
                    try
                    {
                        // The StreamWriter replaces any existing file at logFilePath and stays
                        // open as long as the delegate below refers to it.
                        StreamWriter logFile = new StreamWriter(this.logFilePath);
                       
                        // Each progress line is written and flushed at once, so the log file stays
                        // current while the script runs.
                        loadedScript.script.progressReport += delegate(ScriptTask inst, string str)
                        { logFile.Write(str + "\n"); logFile.Flush(); };
                    }
                    catch (Exception ex)
                    {
                        // By this point the script is already in loadedScripts, so it stays loaded
                        // even though the error is reported.
                        throw new Exception("Failed to create logfile: " + ex);
                    }
                }

                if (this.checkBox_ScriptAutoStart.IsChecked == true)
                {
                    // Selecting it first makes it selectedTask through the SelectionChanged
                    // handler, so the start button's caption follows its state.
                    this.listBox_LoadedScripts.SelectedItem = loadedScript;
                    this.startScript(loadedScript);
                }

                // Resets the log checkbox and the device selection so the next load starts fresh;
                // unchecking does not open the dialog, because only the Checked handler does that.
                checkBox_LogOutput.IsChecked = false;
                this.listBox_DeviceList.SelectedIndex = -1;

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Error Loading Script: " + ex.Message, "AntWare AutoAnt Error");
            }
        }

        private void listBox_LoadedScripts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when nothing is selected; the else branch then blanks the
            // filtered display.
            this.selectedTask = (LoadedScript)this.listBox_LoadedScripts.SelectedItem;
            if (this.selectedTask != null)
            {
                updateScriptControls(this.selectedTask.script.getState());
                // The refresh makes each entry's status text, taken from LoadedScript.ToString,
                // show the current state.
                this.listBox_LoadedScripts.Items.Refresh();

                if (this.checkBox_SelectOutputOnly.IsChecked == true)
                    lock (this.selectedTask.output) { this.FeedbackDisplay_ScriptOutputDisplay.setText(this.selectedTask.output.ToString()); }
            }
            else
            {
                if (this.checkBox_SelectOutputOnly.IsChecked == true)
                    this.FeedbackDisplay_ScriptOutputDisplay.setText("");
            }
        }

        private void button_ScriptStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectedTask != null)
            {
                // The caption set by updateScriptControls stands in for the state: it reads
                // "Pause" only while the selected script is executing, and any other caption
                // starts or resumes.
                if (this.button_ScriptStartStop.Content.Equals("Pause"))
                {
                    this.selectedTask.script.PauseBreak();
                }//if
                else
                {
                    // Goes through startScript so that the check for one running script per device
                    // applies.
                    startScript(this.selectedTask);
                }//else
            }
        }

        private void button_Reset_Click(object sender, RoutedEventArgs e)
        {
            // Closes the task but leaves it in the list.
            if(this.selectedTask != null)
                this.selectedTask.script.Close();
        }

        private void button_ScriptRemove_Click(object sender, RoutedEventArgs e)
        {
            if (this.selectedTask != null)
            {
                // The task is closed before the entry is removed from the list, so a removed
                // script is not left running.
                this.selectedTask.script.Close();
                this.loadedScripts.Remove(this.selectedTask);
                this.listBox_LoadedScripts.Items.Refresh();
                // Reselects the first remaining entry so that a script stays selected after the
                // removal.
                if (this.listBox_LoadedScripts.Items.Count > 0) this.listBox_LoadedScripts.SelectedIndex = 0;
            }
        }

        private void checkBox_ScriptQueueMode_Checked(object sender, RoutedEventArgs e)
        {
            // Reordering is enabled only in queue mode, where the list order decides which script
            // runs next.
            this.button_ScriptQueueDown.IsEnabled = true;
            this.button_ScriptQueueUp.IsEnabled = true;
        }

        private void checkBox_ScriptQueueMode_Unchecked(object sender, RoutedEventArgs e)
        {
            this.button_ScriptQueueDown.IsEnabled = false;
            this.button_ScriptQueueUp.IsEnabled = false;
        }

        private void button_ScriptQueueDown_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; Swap then throws and nothing moves.
            int d = this.listBox_LoadedScripts.SelectedIndex;
            try
            {
                // Try to move down, if an error occurs (e.g: cant move down) ignore the exception.
                // This way the list will never alter when we don't want it to
                Swap(this.loadedScripts, d, (d + 1));
            }
            catch (Exception) { /*no-op*/ }
            // The refresh shows the new order whether or not the swap happened.
            this.listBox_LoadedScripts.Items.Refresh();
        }

        private void button_ScriptQueueUp_Click(object sender, RoutedEventArgs e)
        {
            // Example: with the top item selected d is 0, so d - 1 is -1, Swap throws, and the
            // list stays as it was.
            int d = this.listBox_LoadedScripts.SelectedIndex;
            try
            {
                // Try to move up, if an error occurs (e.g: cant move up) ignore the exception.
                // This way the list will never alter when we don't want it to
                Swap(this.loadedScripts, d, (d - 1));
            }
            catch (Exception) { /*no-op*/ }
            this.listBox_LoadedScripts.Items.Refresh();
        }

        private void parentWindow_deviceListChanged(ANT_DevicePanel obj)
        {
            refreshDeviceList();
        }
        #endregion

        /// <summary>
        /// Rebuilds the device descriptions from the parent's panels and keeps the earlier
        /// selection when possible, or else selects the first device.
        /// </summary>
        private void refreshDeviceList()
        {
            // grab object for later reselection
            object hold = this.listBox_DeviceList.SelectedItem;

            // clear and refresh device list.
            this.listBox_DeviceList.Items.Clear();

            if (this.hParentWindow.stackPanel_DeviceList.Children.Count > 0)
            {
                foreach (var device in this.hParentWindow.stackPanel_DeviceList.Children)
                {
                    // Each entry is the description plus " on USB " plus the device number;
                    // reselection compares these strings, so a device keeps its selection only
                    // while its text is unchanged.
                    this.listBox_DeviceList.Items.Add(((ANT_DevicePanel)device).label_Description.Content.ToString() +
                                                      " on USB " + ((ANT_DevicePanel)device).ant_device.getOpenedUSBDeviceNum());
                }//foreach
            }//if

            // reselect the item
            if (this.listBox_DeviceList.Items.Contains(hold))
                this.listBox_DeviceList.SelectedItem = hold;
            else if (this.hParentWindow.stackPanel_DeviceList.Children.Count > 0)
                this.listBox_DeviceList.SelectedIndex = 0;
            return;
        }

        /// <summary>
        /// Refuses to start, with an error box, if another script with the same device label is
        /// executing; otherwise it starts or resumes the task.
        /// </summary>
        private void startScript(LoadedScript newScript)
        {
            foreach (LoadedScript running in this.loadedScripts)
            {
                // Devices are matched by label. newScript itself is in the list, so a script that
                // is already executing is refused as well.
                if (running.script.getState() == ScriptState.ExecutingScript && running.deviceLabel.Equals(newScript.deviceLabel))
                {
                    System.Windows.MessageBox.Show(this, "Error Starting Script: Another script is already running on Dev " + newScript.deviceLabel, "AntWare AutoAnt Error");
                    return;
                }
            }//foreach

            newScript.script.StartResume();
        }

        #region status updating/dispatching
        /// <summary>
        /// Handles stateChanged. BeginInvoke queues scriptStatusChanged on the window's dispatcher
        /// and returns without waiting for it.
        /// </summary>
        private void dispatch_scriptStatusChanged(ScriptTask scriptChanging, ScriptState oldState, ScriptState newState)
        {
            // Use the dispatcher to perform the action in our GUI thread.
            this.Dispatcher.BeginInvoke(new Action<ScriptTask, ScriptState, ScriptState>(this.scriptStatusChanged), scriptChanging, oldState, newState);
        }


        /// <summary>
        /// This function is what is dispatched to the gui thread by dispatch_scriptStatusChanged.
        /// It handles the actions which must peform in our GUI thread to avoid exceptions involving
        /// dynamically controlling GUI objects not owned by this thread.
        /// </summary>
        /// <param name="scriptChanging">The script which changed its state.</param>
        /// <param name="oldState">The script's old state.</param>
        /// <param name="newState">The script's new state.</param>
        private void scriptStatusChanged(ScriptTask scriptChanging, ScriptState oldState, ScriptState newState)
        {
            // if our script changed update the button
            if (selectedTask != null && scriptChanging.Equals(this.selectedTask.script))
                updateScriptControls(newState);

            // The error is reported with the device label of the matching LoadedScript; a script
            // no longer in the list produces no message.
            if (newState == ScriptState.ErrorFinishedExecuting)
            {
                foreach (LoadedScript running in this.loadedScripts)
                {
                    if (running.script == scriptChanging)
                    {
                        MessageBox.Show(this, "Error Executing Script on Dev " + running.deviceLabel + ": " + scriptChanging.getLastErrorReport(), "AntWare AutoAnt Error");
                        break;
                    }
                }
            }
            else if (newState == ScriptState.FinishedScript && this.checkBox_ScriptQueueMode.IsChecked == true)
            {
                // In queue mode a finished script hands over to the next entry in list order; the
                // last entry ends the queue.
                for (int i = 0; i < this.listBox_LoadedScripts.Items.Count; i++)
                {
                    if (((LoadedScript)listBox_LoadedScripts.Items[i]).script == scriptChanging)
                    {
                        // Example: with three entries, a finish at index 1 selects index 2 and
                        // starts it; a finish at index 2 makes i equal 3, which breaks out.
                        if (++i >= this.listBox_LoadedScripts.Items.Count) break;
                        // Setting SelectedIndex raises SelectionChanged, which updates
                        // selectedTask before startScript reads it.
                        this.listBox_LoadedScripts.SelectedIndex = i;
                        // Goes through startScript, so the next script is refused if its device is
                        // already running another one.
                        this.startScript(this.selectedTask);
                        break;
                    }
                }
            }
            this.listBox_LoadedScripts.Items.Refresh();
        }

        /// <summary>
        /// This helper function updates the start button's caption, according to the state of the currently selected script.
        /// </summary>
        /// <param name="newState">The new state of the script.</param>
        private void updateScriptControls(ScriptState newState)
        {
            // A state not listed here leaves the caption unchanged.
            switch (newState)
            {
                case ScriptState.PausedScript:
                    this.button_ScriptStartStop.Content = "Resume";
                    break;
                case ScriptState.NotStarted:
                    this.button_ScriptStartStop.Content = "Start";
                    break;
                case ScriptState.ExecutingScript:
                    this.button_ScriptStartStop.Content = "Pause";
                    break;
                case ScriptState.ErrorFinishedExecuting:
                    this.button_ScriptStartStop.Content = "Resume";
                    break;
                case ScriptState.FinishedScript:
                    this.button_ScriptStartStop.Content = "Start";
                    break;
            }//switch
        }

        #endregion

        /// <summary>
        /// Helper function to swap two elements of an array.
        /// </summary>
        /// <param name="theArray">The array to sway items from.</param>
        /// <param name="index1">The index of one item to swap.</param>
        /// <param name="index2">The index of the other item to swap.</param>
        private static void Swap(List<LoadedScript> theArray, int index1, int index2)
        {
            // Check if the index numbers are in range, if they are not, jet out with an exception.
            if (index1 >= theArray.Count || index2 >= theArray.Count || index1 < 0 || index2 < 0)
            {
                // Thrown for any index outside 0 to Count-1, including the -1 of no selection; the
                // queue buttons catch it so the list stays untouched.
                throw new ArgumentOutOfRangeException("One of the indices is out of bounds.");
            }

            // Use a temporary variable to hold one of the items while we're swapping
            LoadedScript hold = theArray[index1];
            theArray[index1] = theArray[index2];
            theArray[index2] = hold;
        }

        #region  script io
        /// <summary>
        /// Each non-empty line reads "[usbnum,]path", and any text after '*' is a comment; the
        /// scripts are loaded in file order and appended to loadedScripts.
        /// </summary>
        private void button_ScriptQueueLoad_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".antsbat";
            dlg.Filter = "ANT Script Batch (.antsbat)|*.antsbat";

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                String currLine;
                int comPos, antNum;
                // Opened outside the try block; the finally block closes it.
                StreamReader batchFile = new StreamReader(dlg.FileName);
                try
                {
                    ANT_DevicePanel dev;
                    while (!batchFile.EndOfStream) // if file has more lines...
                    {
                        // read the next line
                        currLine = batchFile.ReadLine();

                        // get rid of comments
                        comPos = currLine.IndexOf('*');
                        // Example: "2, C:\a.ants * note" becomes "2, C:\a.ants " and is then
                        // trimmed.
                        if (comPos >= 0) currLine = currLine.Remove(comPos);

                        // make lowercase + trimmed for convenience
                        currLine = currLine.ToLower().Trim();

                        if (currLine.Length == 0) continue;

                        // if the string contains a comma, get the usb num
                        antNum = -1;
                        comPos = currLine.IndexOf(',');
                        // Requiring comPos > 0 means a leading comma is not read as a device
                        // number; antNum then stays -1 and the whole line is taken as the path.
                        // Example: "3,c:\s.ants" gives antNum 3 and the path "c:\s.ants".
                        if (comPos > 0)
                        {
                            // int.Parse throws FormatException for a non-numeric prefix, and the
                            // catch below reports it.
                            antNum = int.Parse(currLine.Remove(comPos));
                            currLine = currLine.Substring(comPos + 1).Trim();
                        }

                        // 'currLine' should now be a valid file path
                        if (!File.Exists(currLine)) throw new Exception("Script file does not exist: " + currLine);
                        // The check runs after ToLower, so ".ANTS" passes as well.
                        if (!currLine.EndsWith(".ants")) throw new Exception("Script file is not an '.ants' file: " + currLine);

                        // With a USB number, dev is the panel with that opened device number, or
                        // null if none matches; without a number the first panel is used, and with
                        // no panels Children[0] throws.
                        if (antNum >= 0)
                        {
                            dev = null;
                            // find a device from the usb num
                            foreach (ANT_DevicePanel d in this.hParentWindow.stackPanel_DeviceList.Children)
                            {
                                if (d.ant_device.getOpenedUSBDeviceNum() == antNum)
                                {
                                    dev = d;
                                    break;
                                }
                            }//foreach
                        }
                        else
                            dev = (ANT_DevicePanel)this.hParentWindow.stackPanel_DeviceList.Children[0];

                        // With dev null, loadScript fails on device.ant_device and the exception
                        // is reported below; scripts from the earlier lines stay loaded.
                        loadScript(dev, currLine);
                    }//while
                    if (this.listBox_LoadedScripts.Items.Count > 0)
                        this.listBox_LoadedScripts.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Failed to read script batch file: " + ex.Message, "AntWare AutoAnt Error");
                }
                finally
                {
                    batchFile.Close();
                    // Refreshes in finally so that scripts loaded before a failure still appear.
                    this.listBox_LoadedScripts.Items.Refresh();
                }

            }
        }

        /// <summary>
        /// Writes a batch in the format the loader reads: two '*' comment lines, then one
        /// "usbnum,path" line for each loaded script in list order.
        /// </summary>
        private void button_ScriptQueueSave_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".antsbat"; // Default file extension
            dlg.Filter = "ANT Script Batch (.antsbat)|*.antsbat";

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();
            
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                StreamWriter fileToSaveTo = new StreamWriter(dlg.FileName);
                fileToSaveTo.WriteLine("*ANT Script batch exported by ANTWareII");
                fileToSaveTo.WriteLine("*Format: [usbnum,]scriptPath");

                foreach (LoadedScript scr in this.loadedScripts)
                {
                    // The USB number is always written, so on reload each script is bound to the
                    // device with the same opened USB number.
                    fileToSaveTo.WriteLine(scr.script.runningDevice.getOpenedUSBDeviceNum() + "," + scr.script.scriptFile);
                }

                fileToSaveTo.Close();
            }
        }
        #endregion

        #region script output
        /// <summary>
        /// Pairs a ScriptTask with its device label and keeps its output text in its own buffer,
        /// alongside a static buffer of all scripts' output for the unfiltered view.
        /// </summary>
        class LoadedScript
        {
            public readonly ScriptTask script;
            public readonly String deviceLabel;
            public StringBuilder output;
            /// <summary>
            /// Static, so it is shared by every LoadedScript and outlives a single window.
            /// </summary>
            public static StringBuilder conglomerateOutput = new StringBuilder();
            Action<LoadedScript, String> progPrinter;

            public LoadedScript(ScriptTask script, String deviceLabel, Action<LoadedScript, string> progPrinter)
            {
                this.script = script;
                this.output = new StringBuilder();
                this.deviceLabel = deviceLabel;
                script.progressReport += this.outputReceiver;
                this.progPrinter = progPrinter;
            }

            /// <summary>
            /// Handles progressReport: it formats "label: text\n", appends it to both buffers under
            /// their locks, then passes the same line to progPrinter after the locks are released.
            /// </summary>
            private void outputReceiver(ScriptTask scriptReporting, string progressReport)
            {
                string displ = String.Format("{0}: {1}\n", this.deviceLabel, progressReport);
                lock (this.output)
                {
                    if (SettingsWindow.currentSettings.limitFeedbackDisplay == Profiles.SettingsProfile.feedbackLimits.LimitBufTo50000
                        || SettingsWindow.currentSettings.limitFeedbackDisplay == Profiles.SettingsProfile.feedbackLimits.ToTextbox)
                    {
                        // When the setting limits the buffer, a buffer over 50000 characters loses
                        // its oldest 10000 before the append. Example: a length of 50010 drops to
                        // 40010 and then grows by the new line.
                        if (this.output.Length > 50000) this.output.Remove(0, 10000);
                    }
                    this.output.Append(displ);
                }
                lock (conglomerateOutput)
                {
                    if (SettingsWindow.currentSettings.limitFeedbackDisplay == Profiles.SettingsProfile.feedbackLimits.LimitBufTo50000
                        || SettingsWindow.currentSettings.limitFeedbackDisplay == Profiles.SettingsProfile.feedbackLimits.ToTextbox)
                    {
                        if (conglomerateOutput.Length > 50000) conglomerateOutput.Remove(0, 10000);
                    }
                    conglomerateOutput.Append(displ);
                }

                this.progPrinter(this, displ);
            }

            public override string ToString()
            {
                StringBuilder displayname = new StringBuilder(48);

                // A path longer than 37 characters keeps only its last 34, prefixed by "...", for
                // 37 in all. Example: a 50-character path shows "..." plus characters 16 to 49.
                if (this.script.scriptFile.Length > 37)
                {
                    displayname.Append("...");
                    displayname.Append(this.script.scriptFile.Substring(this.script.scriptFile.Length - 34));
                }
                else
                    displayname.Append(this.script.scriptFile);

                displayname.AppendFormat("-Dev:{0,-2}", this.deviceLabel);

                // Pads the name part to 44 characters and right-aligns the state in 8, so the
                // entries line up.
                return String.Format("{0,-44}--- {1,8}", displayname.ToString(), this.script.getState());
            }

            internal void ClearOutput()
            {
                lock (this.output) { this.output.Clear(); }
            }

            public static string getConglomerateOutput()
            {
                lock (conglomerateOutput) { return conglomerateOutput.ToString(); }
            }

            public static void ClearConglomerateOutput()
            {
                lock (conglomerateOutput) { conglomerateOutput.Clear(); }
            }
        }

        private void printProgressLine(LoadedScript scriptReporting, String progressReport)
        {
            // With the select-only filter on, only the selected script's lines are printed; other
            // scripts' lines still build up in their buffers and show once that script is
            // selected.
            if (!this.printSelectedOnlyRef || scriptReporting.Equals(this.selectedTask))
                this.FeedbackDisplay_ScriptOutputDisplay.print(progressReport);
        }

        private void checkBox_SelectOutputOnly_Checked(object sender, RoutedEventArgs e)
        {
            // Switching to the filtered view replaces the display with the selected script's
            // buffer, or with blank text when nothing is selected.
            this.printSelectedOnlyRef = true;
            if (this.selectedTask != null)
                lock (this.selectedTask.output) { this.FeedbackDisplay_ScriptOutputDisplay.setText(this.selectedTask.output.ToString()); }
            else
                this.FeedbackDisplay_ScriptOutputDisplay.setText("");
        }

        private void checkBox_SelectOutputOnly_Unchecked(object sender, RoutedEventArgs e)
        {
            this.printSelectedOnlyRef = false;
            // Switching back shows the shared buffer with the output of all scripts.
            this.FeedbackDisplay_ScriptOutputDisplay.setText(LoadedScript.getConglomerateOutput());
        }

        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            // The filtered view clears only the selected script's buffer and leaves the shared
            // buffer; the unfiltered view clears every script's buffer and the shared one.
            if (this.checkBox_SelectOutputOnly.IsChecked == true)
            {
                if (this.selectedTask != null)
                    this.selectedTask.ClearOutput();
            }
            else
            {
                foreach (LoadedScript script in this.listBox_LoadedScripts.Items)
                    script.ClearOutput();

                LoadedScript.ClearConglomerateOutput();
            }
            this.FeedbackDisplay_ScriptOutputDisplay.setText("");
        }
        #endregion

        /// <summary>
        /// Asks for a log path each time the box is checked; cancelling clears logFilePath and
        /// unchecks the box, so button_LoadScript_Click does not see the box checked without a
        /// path.
        /// </summary>
        private void checkBox_LogOutput_Checked(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog logSaveDialog = new Microsoft.Win32.SaveFileDialog();
            logSaveDialog.OverwritePrompt = true;
            logSaveDialog.Title = "Select Log File Name and Destination";
            // The default name uses the current time and date, with ':' and '/' replaced by '-'
            // because those characters are not allowed in file names.
            logSaveDialog.FileName = String.Format("antsLog_{0}_{1}.txt", DateTime.Now.ToShortTimeString().Replace(':', '-'), DateTime.Now.ToShortDateString().Replace('/', '-'));
            logSaveDialog.DefaultExt = ".txt"; // Default file extension
            logSaveDialog.Filter = "Text Log File (.txt)|*.txt";

            // Show save file dialog box
            Nullable<bool> result = logSaveDialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                this.logFilePath = logSaveDialog.FileName;
            }
            else
            {
                this.logFilePath = null;
                // Setting IsChecked to false raises Unchecked, not Checked, so the dialog does not
                // open again.
                this.checkBox_LogOutput.IsChecked = false;
            }
        }


    }//class
}//namespace
