/*
 * Checks for a newer release when the window opens. The constructor records the running assembly's
 * version and starts an asynchronous download of a version text, and the completion callback
 * compares the two and writes the outcome to a label. awaitingResponse, set under a lock, lets
 * closing the window cancel a download still in flight.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Controls;
using System.Windows;

namespace ANTWare_II
{
    /// <summary>
    /// Interaction logic for VersionPanel.xaml
    /// </summary>
    public partial class VersionPanel : Window
    {
        private static string VERSION_URL = "http://www.updates.example/images/Resources/antware_version.txt";
        
        // Vars for version checking
        private String currentVersion;
        private Boolean awaitingResponse;
        private WebClient webClient;

        public VersionPanel()
        {
            InitializeComponent();
            this.awaitingResponse = false;
            this.currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            // Check for Updates
            this.checkVersion(VersionPanel.VERSION_URL);
        }

        protected override void OnClosed(EventArgs e)
        {
            lock (this)
            {
                if (this.awaitingResponse)
                {
                    webClient.CancelAsync();
                }
            }
            base.OnClosed(e);
        }

        private void checkVersion(string versionUrl)
        {
            // Create URL To Compare Agaist
            webClient = new WebClient();
            Uri url = new Uri(versionUrl);

            //Get Default Proxy
            webClient.UseDefaultCredentials = true;
            // The proxy is given the same credentials as the request itself.
            webClient.Proxy.Credentials = webClient.Credentials;

            // Get Current Version
            webClient.DownloadStringCompleted += new
                DownloadStringCompletedEventHandler(downloadVersionCallback);

            // Start Asynchronous Request To Download Version
            lock (this)
            {
                // The flag is set inside the lock that OnClosed takes, so a close cannot fall
                // between starting the download and recording it.
                webClient.DownloadStringAsync(url);
                this.awaitingResponse = true;
            }
        }

        private void downloadVersionCallback(Object sender, DownloadStringCompletedEventArgs e)
        {
            this.awaitingResponse = false;
            // Any error or cancellation ends in the failure message instead of a comparison.
            if (!e.Cancelled && e.Error == null)
            {
                String urlVersion = e.Result.Trim();
                if (compareWithVersion(urlVersion))
                {
                    label_update.Content = "ANTware II is up to date!"
                        + Environment.NewLine
                        + "Current version: v" + currentVersion;
                }
                else
                {
                    label_update.Content = "New version available: v"
                        + urlVersion + Environment.NewLine
                        + "Visit www.updates.example to download.";
                }
            }
            else
            {
                label_update.Content = "Unable to check for updates";
            }
        }

        private bool compareWithVersion(String urlVersion)
        {
            Version publishedVersion;
            // True only when the text parses and is not above the current version: with current
            // 2.1.0, a published 2.1 or 2.0.5 counts as up to date and 2.2 does not. Unparsable
            // text returns false.
            if (Version.TryParse(urlVersion, out publishedVersion) && publishedVersion <= new Version(currentVersion))
                return true;
            else
                return false;
        }
    }
}
