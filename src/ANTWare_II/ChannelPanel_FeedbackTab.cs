using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ANT_Managed_Library;
using System.Windows.Threading;

namespace ANTWare_II
{
    /// <summary>
    /// A master class for all inter-tab feedback and error reporting.
    /// </summary>
    public partial class FeedbackPanel : Window
    {
        private ANT_ChannelPanel panelAttachedTo;
        private string device_channel_label;

        #region Initialization
        /// <summary>
        /// Primary Constructor. Needs the channel label to set its title.
        /// </summary>
        /// <param name="associatedChannelTab">Channel tab this panel reports for</param>
        /// <param name="device_channel_label">Label used as the prefix of the window title</param>
        public FeedbackPanel(ANT_ChannelPanel associatedChannelTab, string device_channel_label)
        {
            InitializeComponent();
            // The title is built as label + "--" + status.
            this.device_channel_label = device_channel_label + "--";
            this.panelAttachedTo = associatedChannelTab;
            // The Open button runs the parent's handler directly.
            button_Open.Click += associatedChannelTab.button_Open_Click;
            messagePanel.attachToChannel(associatedChannelTab);
        }

        #endregion End Initialization

        #region Event-Handlers
        /// <summary>
        /// Calls parent function to remove ref to self on close
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // This stops the parent from forwarding output to a closed window.
            this.panelAttachedTo.removeRemote(this);
        }

        /// <summary>
        /// Updates the status text at the top of the window
        /// </summary>
        /// <param name="newStatus"></param>
        public void setStatusLabel(string newStatus)
        {
            this.Title = device_channel_label + newStatus;
        }

        /// <summary>
        /// Changes the panels height dynamically
        /// </summary>
        private void expander_SimpleControls_Expanded(object sender, RoutedEventArgs e)
        {
            // Expand and collapse must stay paired so both heights return to their earlier values.
            this.MinHeight += 175;
            this.Height += 175;
        }

        /// <summary>
        /// Changes the panels height dynamically
        /// </summary>
        private void expander_SimpleControls_Collapsed(object sender, RoutedEventArgs e)
        {
            this.MinHeight -= 175;
            this.Height -= 175;
        }

        /// <summary>
        /// Simply fires the parent's version of this event
        /// </summary>
        private void button_RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            this.panelAttachedTo.button_RefreshStatus_Click(sender, e);
        }
        #endregion End Event-Handlers
    }
    /// <summary>
    /// An object that floats free from the window.
    /// Displays all inter-tab feedback and error reporting.
    /// Contains a cloned version of one from the parent window.
    /// </summary>
    public partial class FeedbackDisplay : UserControl
    {
        public const int numLinesInChannelTab = 24;     //#lines before text box scrolling begins

        private delegate void dTextBoxAppendText(string toAppend);      //Basic delegate types
        private delegate void dScrollToEnd();                           //Calls during AppendText

        private Delegate displayAppendText = null;                //Type of the print_REMOTE function calling AppendText
        private bool ScrollToEndEnabled;                    //Remote checkbox in display is checked


        #region Initialization
        /// <summary>
        /// Calls the build function for the components above.
        /// </summary>
        public FeedbackDisplay()
        {
            InitializeComponent();
            // The cast needs a two-state checkbox, because a null IsChecked would throw here.
            this.ScrollToEndEnabled = (bool)checkBox_ScrollLock.IsChecked;
            textBox_FeedbackDisplay.TextChanged += textBox_FeedbackDisplay_TextChanged;
            // Appends are routed through this delegate so print can hand them to the dispatcher.
            displayAppendText = new dTextBoxAppendText(textBox_FeedbackDisplay.AppendText);
        }
        #endregion End Initialization

        #region Event-Handlers (Public)
        /// <summary>
        /// Used in place of a ScrollToEnd event under the theory the user may want to disable 
        /// auto scrolling and read feedback.
        /// </summary>
        public void print(string toDisplay)
        {
            // BeginInvoke queues the append on this control's UI thread and returns at once, so
            // print can be called from any thread. Background priority lets pending input and
            // layout run first.
            Dispatcher.BeginInvoke(displayAppendText,
                    System.Windows.Threading.DispatcherPriority.Background, new object[] { toDisplay });
        }

        /// <summary>
        /// Replaces the text of the display.
        /// </summary>
        public void setText(string newText)
        {
            textBox_FeedbackDisplay.Text = newText;
        }
        #endregion End Event-Handlers (Public)

        #region Event-Handlers (Private)
        /// <summary>
        /// Crops text boxes after they exceed their maximun line limits.
        /// </summary>
        private void textBox_FeedbackDisplay_TextChanged(object sender, TextChangedEventArgs e)
        {
            // In this mode the box is only cropped and never auto-scrolled.
            if (SettingsWindow.currentSettings.limitFeedbackDisplay == Profiles.SettingsProfile.feedbackLimits.ToTextbox)
            {
                int removablechars = this.textBox_FeedbackDisplay.LineCount - numLinesInChannelTab;
                if (removablechars > 0)
                    this.textBox_FeedbackDisplay.Text = this.textBox_FeedbackDisplay.Text.Substring(
                            this.textBox_FeedbackDisplay.GetCharacterIndexFromLineIndex(removablechars));
            }
            else if (this.ScrollToEndEnabled && this.textBox_FeedbackDisplay.IsVisible)
            {
                this.textBox_FeedbackDisplay.ScrollToEnd();
            }
        }

        /// <summary>
        /// Clears the text field of the feedback display.
        /// </summary>
        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            textBox_FeedbackDisplay.Text = "";
        }
        #endregion End Event-Handlers (Private)

        #region Passbacks
        /// <summary>
        /// Clones the text written to a target temrinal and the checkbox state
        /// </summary>
        /// <param name="original"></param>
        public void cloneAnotherDisplay(FeedbackDisplay original)
        {
            this.textBox_FeedbackDisplay.Text = original.textBox_FeedbackDisplay.Text;
            this.checkBox_ScrollLock.IsChecked = original.checkBox_ScrollLock.IsChecked;
            // This uses this display's own flag, which only the checkbox handler updates.
            if (this.ScrollToEndEnabled)
                this.textBox_FeedbackDisplay.ScrollToEnd();
        }
        #endregion
        
        private void checkBox_ScrollLock_CheckChanged(object sender, RoutedEventArgs e)
        {
            this.ScrollToEndEnabled = (bool)checkBox_ScrollLock.IsChecked;
        }
    }
}
