/*
 * Edits message filters one channel at a time. A combo box picks one of the given channel panels,
 * and every control reads and writes that panel's FilterProfile through selectedFilter. Choosing a
 * channel loads its on/off state, inclusive and exclusive lists, content mode and repeat setting
 * into the controls. The handlers then write each user change back into that same profile, while a
 * static switch enables or disables the whole filter grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ANTWare_II.MessageFiltering
{
    /// <summary>
    /// Interaction logic for MsgFilterControl.xaml
    /// </summary>
    public partial class MsgFilterControl : Window
    {
        /// <summary>
        /// Static, so the enabled state outlasts this window and is shared by every instance.
        /// </summary>
        public static bool filtersEnabled = false;

        /// <summary>
        /// The combo box index doubles as the index into knownChannels, which holds because the
        /// constructor adds one item per panel in list order.
        /// </summary>
        private ANTWare_II.Profiles.FilterProfile selectedFilter
        {
            get { return knownChannels[comboBox_ChannelSelection.SelectedIndex].currentFilters; }
            set { knownChannels[comboBox_ChannelSelection.SelectedIndex].currentFilters = value; }
        }
        private List<ANT_ChannelPanel> knownChannels;
        private bool showingChannel = false; //set while the selected channel's state is shown, so the check box's handlers leave its filters alone

        public MsgFilterControl(List<ANT_ChannelPanel> currentChannels)
        {
            InitializeComponent();
            this.knownChannels = currentChannels;

            // With no channels the switch is forced off and its check box locked, so the filter
            // grid stays disabled.
            if (currentChannels.Count < 1)
            {
                MessageBox.Show("No channels detected, Filters disabled", "Filtering Error");
                filtersEnabled = false;
                this.checkBox_EnableFilters.IsEnabled = false;
            }

            this.checkBox_EnableFilters.IsChecked = filtersEnabled;
            this.grid_ControlsDisplay.IsEnabled = filtersEnabled;

            foreach (ANT_ChannelPanel panel in knownChannels)
                comboBox_ChannelSelection.Items.Add(panel.ToString());
            // Selecting the first entry fires SelectionChanged, where a channel's settings are
            // copied into the controls.
            comboBox_ChannelSelection.SelectedIndex = 0;

            this.radioButton_Exclusive.IsChecked = true;
        }

        private void checkBox_EnableFilters_Checked(object sender, RoutedEventArgs e)
        {
            filtersEnabled = checkBox_EnableFilters.IsChecked.Value;
            this.grid_ControlsDisplay.IsEnabled = filtersEnabled;
        }

        private void checkBox_EnableFilters_Unchecked(object sender, RoutedEventArgs e)
        {
            filtersEnabled = checkBox_EnableFilters.IsChecked.Value;
            this.grid_ControlsDisplay.IsEnabled = filtersEnabled;
        }

        private void checkBox_ExcludeRepeats_Checked(object sender, RoutedEventArgs e)
        {
            if (showingChannel) return;
            // Each check adds a new repeat filter that starts with no remembered message.
            FilterOutRepeats repFilter = new FilterOutRepeats();
            repFilter.lastMessage = null;
            selectedFilter.EnabledFilters.filterCollection.Add(repFilter);
        }

        private void checkBox_ExcludeRepeats_Unchecked(object sender, RoutedEventArgs e)
        {
            if (showingChannel) return;
            // Removes only the first repeat filter found; the break matters because changing a
            // List during foreach makes the next iteration throw.
            foreach (FilterBase filt in selectedFilter.EnabledFilters.filterCollection)
                if (filt is FilterOutRepeats)
                {
                    selectedFilter.EnabledFilters.filterCollection.Remove(filt);
                    break;
                }
        }

        private void button_AddCustomFilter_Click(object sender, RoutedEventArgs e)
        {
            if (radioButton_Exclusive.IsChecked.Value)
            {
                selectedFilter.ExclusiveFilters.filterCollection.Add(new ExclusiveFilter(textBox_CustomFilter.Text));
                // Items.Refresh is needed because a plain List bound as ItemsSource sends no
                // change notifications.
                this.listBox_ExclusiveFilters.Items.Refresh();
            }
            else
            {
                selectedFilter.InclusiveFilters.filterCollection.Add(new InclusiveFilter(textBox_CustomFilter.Text));
                this.listBox_InclusiveFilters.Items.Refresh();
            }
        }

        private void button_RemoveInclusive_Click(object sender, RoutedEventArgs e)
        {
            if (this.listBox_InclusiveFilters.SelectedItem != null)
            {
                // SelectedItem is the FilterBase itself, since the list box is bound directly to
                // the filter list.
                selectedFilter.InclusiveFilters.filterCollection.Remove((FilterBase)this.listBox_InclusiveFilters.SelectedItem);
                this.listBox_InclusiveFilters.Items.Refresh();
            }
        }

        private void button_RemoveExclusive_Click(object sender, RoutedEventArgs e)
        {
            if (this.listBox_ExclusiveFilters.SelectedItem != null)
            {
                selectedFilter.ExclusiveFilters.filterCollection.Remove((FilterBase)this.listBox_ExclusiveFilters.SelectedItem);
                this.listBox_ExclusiveFilters.Items.Refresh();
            }
        }

        /// <summary>
        /// Shared by three radio buttons: readable text maps to true, bytes to false, and any other
        /// sender (the entire message) to null.
        /// </summary>
        private void radioButton_MsgContents_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == this.radioButton_ShowOnlyReadable)
                selectedFilter.msgContents = true;
            else if (sender == this.radioButton_ShowOnlyBytes)
                selectedFilter.msgContents = false;
            else
                selectedFilter.msgContents = null;
        }

        /// <summary>
        /// On and off only toggle the profile flag and the grid, and the channel's filter lists
        /// stay intact either way.
        /// </summary>
        private void radioButton_On_Checked(object sender, RoutedEventArgs e)
        {
            this.grid_filterDisplay.IsEnabled = true;
            selectedFilter.IsEnabled = true;
        }

        private void radioButton_Off_Checked(object sender, RoutedEventArgs e)
        {
            this.grid_filterDisplay.IsEnabled = false;
            selectedFilter.IsEnabled = false;
        }

        private void comboBox_ChannelSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting these radio buttons fires their Checked handlers, which write the same
            // loaded value back into the profile.
            if (selectedFilter.IsEnabled)
                this.radioButton_On.IsChecked = true;
            else
                this.radioButton_Off.IsChecked = true;

            // Rebinding points the list boxes at the selected channel's own lists, so later adds
            // and removes go there.
            this.listBox_InclusiveFilters.ItemsSource = selectedFilter.InclusiveFilters.filterCollection;
            this.listBox_ExclusiveFilters.ItemsSource = selectedFilter.ExclusiveFilters.filterCollection;

            if (selectedFilter.msgContents == null)
                this.radioButton_ShowEntire.IsChecked = true;
            else if (selectedFilter.msgContents == true)
                this.radioButton_ShowOnlyReadable.IsChecked = true;
            else if (selectedFilter.msgContents == false)
                this.radioButton_ShowOnlyBytes.IsChecked = true;


            // The guard is raised first because the check box's handlers would otherwise add or
            // remove a repeat filter while only showing state.
            showingChannel = true;
            // Cleared first, then set only if a repeat filter exists, so a channel without one
            // shows unchecked.
            this.checkBox_ExcludeRepeats.IsChecked = false;
            foreach (FilterBase filt in selectedFilter.EnabledFilters.filterCollection)
            {
                if (filt is FilterOutRepeats)
                {
                    this.checkBox_ExcludeRepeats.IsChecked = true;
                    break;
                }
            }
            showingChannel = false;
        }
    }
}
