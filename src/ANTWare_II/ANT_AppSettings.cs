/*
 This file contains implementation for the variouse "settings" windows
 such as StatusWindow, GraphDisplay, and SettingsWindow

*/

using System.Windows.Forms;
using System.Threading;
using System;
using System.Drawing; 
using System.Windows;
using System.Windows.Controls;

using ANTWare_II.Profiles;

namespace ANTWare_II
{
    /// <summary>
    /// Shows a per-device packet status summary in a text box, redrawn every 8 seconds by a
    /// background thread. Its buttons forward to the parent channel panel.
    /// </summary>
    public class Status : System.Windows.Forms.Form
    {
        private System.Windows.Forms.RichTextBox statusTextBox;
        private System.Windows.Forms.Button reset_status;
        private System.Windows.Forms.Button reset_Peak_button;
        private System.Windows.Forms.Button skrivLogg;
        private System.Windows.Forms.Button nullstill_logg;
        private System.Windows.Forms.Button Reset_ekv; 

        /// <summary>
        /// Latest per-device values from mottaStatus. AddText reads 0 as no data, 1 as no loss, and
        /// n &gt; 1 as n - 1 packets lost.
        /// </summary>
        private int[] status_pakker; // Definerer en variable av type int med plass til numberOfDevices elementer.
        /// <summary>
        /// Set to 1 once a device has reported a positive value, and cleared only by
        /// reset_status_Click. It makes a zero reading show "Tilkobling til sensor tapt" instead of
        /// "Ingen sensor koblet til".
        /// </summary>
        private int[] tidligere_status;
        private String status;
        /// <summary>
        /// Running sum of status_pakker[i] - 1 over every refresh where the value is positive.
        /// </summary>
        private int[] totalt_antall_mistede_pakker;   
        /// <summary>
        /// Running sum of the arrays passed to mottaPakker. It is the divisor of the percentage
        /// shown by AddText.
        /// </summary>
        private int[] totalt_antall_mottatte_pakker;

        /// <summary>
        /// Per-device marker that AddText moves between 0, 1 and 2 and the reset button sets back
        /// to 0.
        /// </summary>
        private int[] start_telling;

        public ANT_ChannelPanel parent;

        /// <summary>
        /// Every per-device array is sized from this only in the constructor, and all the loops use
        /// it as their bound, so it must not grow afterwards.
        /// </summary>
        public int numberOfDevices = 0;
        private int antall = 0;
        private int status_pakker_ = 0;
        private int tidligere_status_ = 0;
        int forhold_ = 0;

        /// <summary>
        /// InitializeComponent and the array allocations come before the thread starts because the
        /// loop touches statusTextBox and the arrays.
        /// </summary>
        public Status(int numberOfDevices)
        {
            this.numberOfDevices = numberOfDevices;            
            InitializeComponent();
            status_pakker = new Int32[numberOfDevices];
            tidligere_status = new Int32[numberOfDevices];
            totalt_antall_mistede_pakker = new Int32[numberOfDevices];            
            totalt_antall_mottatte_pakker = new Int32[numberOfDevices];

            start_telling = new Int32[numberOfDevices];
            addTextRunner = new Thread(new ThreadStart(AddTextThreadLoop));
            addTextRunner.Start();
        }

        /// <summary>
        /// The button handlers call methods on parent, so this must run before any of them is
        /// clicked.
        /// </summary>
        public void assignParent(ANT_ChannelPanel parent)
        {
            this.parent = parent;
        }

        //needed in order to refresh status window textbox without crashing
        //due to "textbox not associated with handle" error
        private Thread addTextRunner;
        public delegate void AddTextDelegate();
        /// <summary>
        /// Runs for the life of the form. Every 8000 ms it refreshes the text box by passing
        /// AddText to Invoke, which blocks this thread until the UI thread has run it. When
        /// InvokeRequired is false, as it is before the control's handle exists, AddText runs on
        /// this thread directly.
        /// </summary>
        private void AddTextThreadLoop()
        {
            while (true)
            {
                Thread.Sleep(8000);
                if (statusTextBox.InvokeRequired)
                {
                    AddTextDelegate del = AddText;
                    if (statusTextBox != null)
                    {   if(del != null)
                            this.Invoke(del);
                        else
                            System.Windows.Forms.MessageBox.Show("d = null");
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("this.statusTextBox = null");
                    }
                }
                else
                {
                    AddText();
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole text box from the per-device arrays and also adds to the running
        /// totals, so each call counts whatever status_pakker holds at that moment again. Example:
        /// a value of 3 adds 2 lost packets, and with 3 lost of 40 received the ratio is 100 - 300
        /// / 40 = 100 - 7 = 93% under integer division.
        /// </summary>
        public void AddText() 
        {
            antall++;
            statusTextBox.Clear();
            Color farge = new Color();
            for (int i = 0; i < numberOfDevices; i++)
            {                
                status_pakker_ = status_pakker[i];
                tidligere_status_ = tidligere_status[i];
                // A marker of 1 left by the previous refresh advances to 2 before this refresh
                // classifies the device.
                if(start_telling[i] == 1)
                {
                    start_telling[i] = 2;
                }

                // Only positive values count. A value of 1 adds nothing to the lost total, and n
                // adds n - 1.
                if (status_pakker_ > 0)
                {
                    tidligere_status[i] = 1;
                    totalt_antall_mistede_pakker[i] = totalt_antall_mistede_pakker[i] + status_pakker_ - 1;
                }


                // Classification: 0 means no sensor, or lost connection if the device was seen
                // before (black or red); above 5 is many lost; exactly 1 is none lost; anything
                // else, including negative values, is some lost.
                if (status_pakker_ == 0)
                {
                    status = "Ingen sensor koblet til";
                    farge = Color.Black;
                    if (tidligere_status_ == 1)
                    {
                        status = "Tilkobling til sensor tapt";
                        farge = Color.Red;
                    }
                    start_telling[i] = 0;
                }
                else if (status_pakker_ > 5)//Mer enn 50 % pakker tapps pga skjerming og hastighet
                {
                    status = "Mange pakker tapt";
                    farge = Color.LightSalmon;
                }
                else if (status_pakker_ == 1)
                {
                    status = "Ingen pakker tapt";
                    farge = Color.Green;
                    start_telling[i] = 1;
                }
                else
                {
                    status = "Noen pakker tapt";
                    farge = Color.LightGreen;
                }
                // Reset for each device so that one with nothing received shows 0% instead of the
                // previous device's ratio.
                forhold_ = 0;

                // Skips the division when nothing has been received yet.
                if (totalt_antall_mottatte_pakker[i] != 0)
                {
                    forhold_ = 100 - ((totalt_antall_mistede_pakker[i] * 100) / totalt_antall_mottatte_pakker[i]);
                }
                AppendTextColor("Enhet nr: " + (i + 1) + " \thar statusen: " + status_pakker[i] + " og tidligere status: " + tidligere_status[i] + " gir: ", Color.Black);
                AppendTextColor(status + "\r\n" , farge);
                AppendTextColor("\t\tAntall mistede pakker totalt er: " + totalt_antall_mistede_pakker[i] + "\r\n", Color.Black);
                AppendTextColor("\t\tAntall mottatte pakker er: " + totalt_antall_mottatte_pakker[i] + "\r\n", Color.Black);
                AppendTextColor("\t\tDette gir et forhold p\x00e5: " + forhold_ + "%\r\n", Color.Blue);
            }
        }
        /// <summary>
        /// Keeps the caller's array itself, not a copy. Later writes by the caller show up at the
        /// next refresh, and reset_status_Click writes zeros into that same array.
        /// </summary>
        public void mottaStatus(int[] status_pakker) 
        { 
            this.status_pakker = status_pakker;
        }
        /// <summary>
        /// Adds each incoming count to the running total instead of replacing it. The argument
        /// needs at least numberOfDevices elements.
        /// </summary>
        public void mottaPakker(int[] totalt_antall_mottatte_pakker)
        {
            for (int i = 0; i < numberOfDevices; i++)
            {
                this.totalt_antall_mottatte_pakker[i] = totalt_antall_mottatte_pakker[i] + this.totalt_antall_mottatte_pakker[i];
            }            
        }
        public void oppdater() { }

        /// <summary>
        /// Collapsing the selection at the end limits the colour to the appended text. Restoring
        /// ForeColor afterwards stops later text from taking the same colour.
        /// </summary>
        public void AppendTextColor(string text, Color color)
        {
            statusTextBox.SelectionStart = statusTextBox.TextLength;
            statusTextBox.SelectionLength = 0;

            statusTextBox.SelectionColor = color;
            statusTextBox.AppendText(text);
            statusTextBox.SelectionColor = statusTextBox.ForeColor;
        }

        /// <summary>
        /// Zeroes every counter and redraws at once instead of waiting for the next 8-second tick.
        /// </summary>
        private void reset_status_Click(object sender, System.EventArgs e)
        {
            for (int i = 0; i < numberOfDevices; i++)
            {
                status_pakker[i] = 0;
                totalt_antall_mistede_pakker[i] = 0;
                tidligere_status[i] = 0;
                start_telling[i] = 0;            
                totalt_antall_mottatte_pakker[i] = 0;
            }
            AddText();
        }
        private void reset_Peak_button_Click(object sender, System.EventArgs e)
        {
            parent.reset_peak();
        }
        /// <summary>
        /// Makes the same call as nullstill_logg_Click except that the first argument is true.
        /// </summary>
        private void skrivLogg_Click(object sender, System.EventArgs e)
        {
            parent.skriv_logg(true, true);
        }
        private void nullstill_logg_Click(object sender, System.EventArgs e)
        {
            parent.skriv_logg(false, true);
        }
        private void Reset_ekv_Click(object sender, System.EventArgs e)
        {
            parent.reset_ekv();
        }
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The background loop never ends on its own, so it is aborted after the form's resources
        /// are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            addTextRunner.Abort();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.statusTextBox = new System.Windows.Forms.RichTextBox();
            
            this.reset_status = new System.Windows.Forms.Button();
            this.reset_Peak_button = new System.Windows.Forms.Button();
            this.skrivLogg = new System.Windows.Forms.Button();
            this.nullstill_logg = new System.Windows.Forms.Button();
            this.Reset_ekv = new System.Windows.Forms.Button();

            this.SuspendLayout();

            
            this.statusTextBox.Location = new System.Drawing.Point(12, 12);
            this.statusTextBox.Name = "statusTextBox";
            this.statusTextBox.Size = new System.Drawing.Size(464, 238);
            this.statusTextBox.TabIndex = 2;
            this.statusTextBox.Text = "";

            this.reset_status.Location = new System.Drawing.Point(128, 256);
            this.reset_status.Name = "reset_status";
            this.reset_status.Size = new System.Drawing.Size(75, 23);
            this.reset_status.TabIndex = 3;
            this.reset_status.Text = "Reset status";
            this.reset_status.UseVisualStyleBackColor = true;
            this.reset_status.Click += new System.EventHandler(this.reset_status_Click);

            this.reset_Peak_button.Location = new System.Drawing.Point(12, 256);
            this.reset_Peak_button.Name = "reset_Peak_button";
            this.reset_Peak_button.Size = new System.Drawing.Size(110, 23);
            this.reset_Peak_button.TabIndex = 4;
            this.reset_Peak_button.Text = "Reset Peak-verdi";
            this.reset_Peak_button.UseVisualStyleBackColor = true;
            this.reset_Peak_button.Click += new System.EventHandler(this.reset_Peak_button_Click);

            this.skrivLogg.Location = new System.Drawing.Point(290, 256);
            this.skrivLogg.Name = "skrivLogg";
            this.skrivLogg.Size = new System.Drawing.Size(100, 23);
            this.skrivLogg.TabIndex = 5;
            this.skrivLogg.Text = "Skriv data til logg";
            this.skrivLogg.UseVisualStyleBackColor = true;
            this.skrivLogg.Click += new System.EventHandler(this.skrivLogg_Click);

            this.nullstill_logg.Location = new System.Drawing.Point(396, 256);
            this.nullstill_logg.Name = "nullstill_logg";
            this.nullstill_logg.Size = new System.Drawing.Size(86, 23);
            this.nullstill_logg.TabIndex = 6;
            this.nullstill_logg.Text = "Overskriv logg";
            this.nullstill_logg.UseVisualStyleBackColor = true;
            this.nullstill_logg.Click += new System.EventHandler(this.nullstill_logg_Click);

            this.Reset_ekv.Location = new System.Drawing.Point(209, 256);
            this.Reset_ekv.Name = "Reset_ekv";
            this.Reset_ekv.Size = new System.Drawing.Size(75, 23);
            this.Reset_ekv.TabIndex = 7;
            this.Reset_ekv.Text = "Reset ekv";
            this.Reset_ekv.UseVisualStyleBackColor = true;
            this.Reset_ekv.Click += new System.EventHandler(this.Reset_ekv_Click);
            // 
            // Status
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(488, 293);


            this.Controls.Add(this.Reset_ekv);
            this.Controls.Add(this.nullstill_logg);
            this.Controls.Add(this.skrivLogg);
            this.Controls.Add(this.reset_Peak_button);
            this.Controls.Add(this.reset_status);

            this.Controls.Add(this.statusTextBox);
            this.Name = "Status";
            this.Text = "Status";
            this.ResumeLayout(false);

        }

        #endregion
    }


    /* 
     *
     *  This class implements the settings window
     *
    */

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Source of the device list that the auto-open and expander handlers walk.
        /// </summary>
        MainWindow hMainWindow;
        /// <summary>
        /// Shared by every instance. It must be set with loadSettings before a window is built,
        /// because the constructor's refreshView reads it.
        /// </summary>
        public static SettingsProfile currentSettings;

        public SettingsWindow(MainWindow mainWindow)
        {
            InitializeComponent();

            hMainWindow = mainWindow;

            // Runs before the handlers are attached below, so setting IsChecked here fires none of
            // them.
            refreshView();

            checkBox_AutoOpen.Checked +=    new RoutedEventHandler(checkBox_AutoOpen_CheckChanged); //registering event handlers
            checkBox_AutoOpen.Unchecked +=  new RoutedEventHandler(checkBox_AutoOpen_CheckChanged);
            checkBox_AutoReset.Checked +=   new RoutedEventHandler(checkBox_AutoReset_CheckChanged);
            checkBox_AutoReset.Unchecked += new RoutedEventHandler(checkBox_AutoReset_CheckChanged);
            radioButton_FdbkOptions_None.Checked +=     new RoutedEventHandler(radioButton_FdbkOptions_Changed);
            radioButton_FdbkOptions_ToTextbox.Checked +=new RoutedEventHandler(radioButton_FdbkOptions_Changed);
            checkBox_AllExpandersOpen.Checked +=        new RoutedEventHandler(checkBox_AllExpandersOpen_CheckChanged);
            checkBox_AllExpandersOpen.Unchecked +=      new RoutedEventHandler(checkBox_AllExpandersOpen_CheckChanged);
            checkBox_saveNloadDevProfiles.Checked +=    new RoutedEventHandler(checkBox_saveNloadDevProfiles_CheckChanged);
            checkBox_saveNloadDevProfiles.Unchecked +=  new RoutedEventHandler(checkBox_saveNloadDevProfiles_CheckChanged);
        }
        
        /// <summary>
        /// LimitBufTo50000, or any value other than the two radio options, leaves both radio
        /// buttons as they were.
        /// </summary>
        public void refreshView() //refresh GUI from the current settings
        {
            checkBox_AutoOpen.IsChecked = currentSettings.autoOpenEnabled;
            checkBox_AutoReset.IsChecked = currentSettings.autoResetEnabled;

            if (currentSettings.limitFeedbackDisplay == SettingsProfile.feedbackLimits.NoLimits)
                radioButton_FdbkOptions_None.IsChecked = true;
            else if (currentSettings.limitFeedbackDisplay == SettingsProfile.feedbackLimits.ToTextbox)
                radioButton_FdbkOptions_ToTextbox.IsChecked = true;

            checkBox_AllExpandersOpen.IsChecked = currentSettings.expandersOpenByDefault;
            checkBox_saveNloadDevProfiles.IsChecked = currentSettings.saveNload_LastDeviceProfiles;
        }

        //used to set current settings as obtained from the SettingsProfile class.
        public static void loadSettings(SettingsProfile settingsToLoad)
        {
            // Replaces the shared object and copies autoResetEnabled into the library's static
            // flag so the two agree.
            currentSettings = settingsToLoad;
            ANT_Managed_Library.ANT_Common.autoResetIsEnabled = currentSettings.autoResetEnabled;
        }

        private void radioButton_FdbkOptions_Changed(object sender, RoutedEventArgs e) 
        {
            // Only Checked is hooked, so this runs when a radio button becomes selected. If
            // neither is checked, the setting keeps its value.
            if (radioButton_FdbkOptions_None.IsChecked == true)
                currentSettings.limitFeedbackDisplay = SettingsProfile.feedbackLimits.NoLimits;
            else if (radioButton_FdbkOptions_ToTextbox.IsChecked == true)
                currentSettings.limitFeedbackDisplay = SettingsProfile.feedbackLimits.ToTextbox;
        }   

        private void checkBox_AutoOpen_CheckChanged(object sender, RoutedEventArgs e)
        {
            //assign user selected value to setting
            currentSettings.autoOpenEnabled = (Boolean)checkBox_AutoOpen.IsChecked;

            //iterate thru all channel panels, and assign autoOpenEnabled variable in each channel
            foreach (ANT_DevicePanel curDevice in hMainWindow.stackPanel_DeviceList.Children)
            {
                // Devices without channel panels are skipped. Every child of the stack panel is
                // cast to ANT_DevicePanel, so the panel may hold nothing else.
                if (curDevice.channelsCreated)
                {
                    foreach (ANT_ChannelPanel curChannel in curDevice.channelPanels)
                    {
                        curChannel.changeAutoOpenState(currentSettings.autoOpenEnabled);
                    }
                }
            }
        }

        private void checkBox_AutoReset_CheckChanged(object sender, RoutedEventArgs e)
        {
            // The stored setting and the library flag are written together, as loadSettings does.
            currentSettings.autoResetEnabled = (Boolean)checkBox_AutoReset.IsChecked;
            ANT_Managed_Library.ANT_Common.autoResetIsEnabled = (Boolean)checkBox_AutoReset.IsChecked;
        }

        private void checkBox_AllExpandersOpen_CheckChanged(object sender, RoutedEventArgs e)
        {
            currentSettings.expandersOpenByDefault = (Boolean)checkBox_AllExpandersOpen.IsChecked;

            // Only turning the option on opens expanders. Turning it off just stores the flag and
            // leaves open expanders open.
            if (currentSettings.expandersOpenByDefault)
            {
                foreach (ANT_DevicePanel curDevice in hMainWindow.stackPanel_DeviceList.Children)
                {
                    curDevice.expander_DeviceDisplay.IsExpanded = true;
                    if (curDevice.channelsCreated)
                    {
                        foreach (ANT_ChannelPanel curChannel in curDevice.channelPanels)
                        {
                            curChannel.expander_chAsg.IsExpanded = true;
                            curChannel.expander_chID.IsExpanded = true;
                        }
                    }
                }
            }
        }

        private void button_resetToDefault_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            if (System.Windows.MessageBox.Show("Are you sure you want to reset to default settings?", "Reset to Default",
                System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                loadSettings(new SettingsProfile()); //creates new settings containing all defaults
                // The handlers are attached by now, so refreshing the controls fires them. They
                // write the default values back and reapply the auto-open state to every channel.
                refreshView();
            }
        }

        private void checkBox_saveNloadDevProfiles_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Only stores the flag in the shared settings.
            currentSettings.saveNload_LastDeviceProfiles = (Boolean)checkBox_saveNloadDevProfiles.IsChecked;
        }
    }

    /// <summary>
    /// Interaction logic for GraphDisplay.xaml
    /// </summary>
    public partial class GraphDisplay : Window
    {

        public GraphDisplay()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        public void print(string tekst)
        {

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

    }


}
