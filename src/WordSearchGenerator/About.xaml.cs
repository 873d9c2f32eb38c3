using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using Microsoft.Win32;

namespace WordSearchGenerator
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Stays null until the owner assigns Updater; the update button handler reads it without a
        /// null check.
        /// </summary>
        private AppUpdater.SimpleAppUpdater _Updater = null;
        /// <summary>
        /// Once true, the update button installs instead of checking, so a second click never
        /// re-queries.
        /// </summary>
        private bool _UpdateChecked = false; // prevent constant re-checking for updates

		//-----------------------------------------------------------------------
		// Constructor and member properties
		//-----------------------------------------------------------------------
        public About()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it sets visibility on named elements that
            // only exist once the XAML is loaded.
            CheckDotnetVersion();
        }

        public AppUpdater.SimpleAppUpdater Updater
        {
            get { return _Updater; }
            set
            {
                // Assigning null clears the updater but leaves any version text already shown.
                _Updater = value;
                if (_Updater != null)
                {
                    this.VersionText.Text = string.Format("This is version {0} of the application.", _Updater.AppCurrentVersion);
                    this.VersionText.Visibility = Visibility.Visible;
                }
            }
        }
        //-----------------------------------------------------------------------
        #region On-Load Initialization

        /// <summary>
        /// Check if Dot net 3.5 is installed and show/hide
        /// links appropraietly
        /// </summary>
        private void CheckDotnetVersion()
        {
            string dotnetVersionsPath = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5"; // curent version
            RegistryKey dotNetVersionKey;
            
            // Get key for dotnet version 3.5 install
            dotNetVersionKey = Registry.LocalMachine.OpenSubKey(dotnetVersionsPath);

            // Check if there is no version key
            if (dotNetVersionKey == null)
            { 
                // Show the install prerequisites
                textBlockPrereq.Visibility = Visibility.Visible;
                textBlockEnjoy.Visibility = Visibility.Collapsed;
                // Collapsed here, but a later Updater assignment makes it visible again even when
                // the prerequisite is missing.
                VersionText.Visibility = Visibility.Collapsed;

                // Hidden rather than Collapsed keeps the button's layout space so the OK button
                // does not shift.
                btnUpdate.Visibility = Visibility.Hidden; // Hide the update button, user want clicker it (use layout space even though not visible)
            }
            else
            {   // Found .Net 3.5 installed (whether of not actually installed)
                dotNetVersionKey.Close();
                // Show the normal about box
                textBlockPrereq.Visibility = Visibility.Collapsed;
                textBlockEnjoy.Visibility = Visibility.Visible;

                btnUpdate.Visibility = Visibility.Visible; // Show the update button
            }
        }
        #endregion

        //-----------------------------------------------------------------------
        #region UI event handlers

        // A URL link was clicked
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Both hyperlinks share this handler; the cast guards against a sender of another
            // type.
            Hyperlink link = sender as Hyperlink;
            if (link != null)
                Process.Start(link.NavigateUri.ToString());
        }

        // Check for updates button was clcked
        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Only the first click checks; later clicks act on that result.
            if (this._UpdateChecked)
            {   // update was checked, and installing it is required
                if (this.Updater.UpdateIsAvailable) 
                    this.Updater.UpdateApp();
            }
            else
            {   // Haven't checked for updates yet
                // The check runs synchronously on the UI thread, so the wait cursor is all the
                // feedback the user gets until it returns.
                Cursor currentCursor = this.Cursor;
                this.Cursor = Cursors.Wait;    // Supress the mouse cursor and show in progress indicator

                // Check if a UPDATE is available
                if (_Updater.UpdateIsAvailable)
                {
                    textBlockUpdate.Text =
                        string.Format("An update to version {0} of this application, published {1}, is available.",
                                      _Updater.AppLatestPublishedVersion,
                                      _Updater.AppLatestPublishTimestamp.ToString("MMMM dd, yyyy"));

                    btnUpdate.Content = "Get Update";
                    btnUpdate.ToolTip = "Click to download and install the available Update";
                }
                else // No Updates available (present, or new install)
                {
                    textBlockUpdate.Text = "No later update is available.";
                    // The latest version and date are added only when the check succeeded, since
                    // they may be unset after a failed check.
                    if (_Updater.CheckSucceeded) textBlockUpdate.Text +=
                        string.Format("The latest published version is {0} from {1}.",
                                      _Updater.AppLatestPublishedVersion,
                                      _Updater.AppLatestPublishTimestamp.ToString("MMMM dd, yyyy"));
                    
                    btnUpdate.Content = "No Update";
                    btnUpdate.ToolTip = "No Update is available.  You have the latest version.";

                    // The button stays enabled; clicking it again does nothing because no update
                    // is available.
                    btnUpdate.Opacity = 0.3; // make disabled look
                }
                 // Set even when the check failed, so a failed check is not retried while this
                 // dialog is open.
                 this._UpdateChecked = true;

                 this.Cursor = currentCursor; // Restore cursor
            }
        }

        // OK button clcked
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
