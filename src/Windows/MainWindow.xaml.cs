using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using FirmwareUpdater.Pages;

namespace FirmwareUpdater.Windows
{
    /// <summary>
    /// The program's window: the menu, the back button and the frame that holds the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainFrame.Navigate(new StartPage());
        }

        /// <summary>
        /// Lets an INavigable page handle the back button; otherwise goes back in the frame.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainFrame.Content is INavigable navigable)
            {
                navigable.OnBackClicked();
            }
            else if (MainFrame.CanGoBack)
            {
                MainFrame.GoBack();
            }
        }

        private void RefreshList_Click(object sender, RoutedEventArgs e)
        {
            (MainFrame.Content as StartPage)?.RefreshDevicesList();
        }

        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => CheckUpdates());
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutDialogBox.Show();
        }

        /// <summary>
        /// Runs on a background task: compares the newest published version of the program with this one
        /// and, if the user agrees, downloads the installer into the temp folder and starts it.
        /// </summary>
        private void CheckUpdates()
        {
            try
            {
                string newestVersion = Utility.FindNewestSoftwareUpdaterAppVersion(WebService.GetAppSoftwareList());
                string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (Utility.CompareVersions(newestVersion, currentVersion) <= 0)
                {
                    Dispatcher.Invoke(() => MessageDialogBox.Show(Properties.Resources.MsgBox_CheckUpdate_NoUpdate,
                        MessageDialogBox.MessageBoxType.Information));
                    return;
                }

                bool download = Dispatcher.Invoke(() => MessageDialogBox.Show(Properties.Resources.MsgBox_CheckUpdate_Title,
                    string.Format(Properties.Resources.MsgBox_CheckUpdate_Text, newestVersion),
                    MessageDialogBox.MessageBoxType.Download));
                if (!download)
                {
                    return;
                }

                string installerPath = Path.GetTempPath() + SettingsInternal.InstallerName;
                WebService.SaveFileFromUrl(SettingsInternal.InstallerUrl + "/" + SettingsInternal.InstallerName, installerPath);
                Dispatcher.Invoke(() => MessageDialogBox.Show(Properties.Resources.MsgBox_InstallerDownloadDone_Title,
                    Properties.Resources.MsgBox_InstallerDownloadDone_Text,
                    MessageDialogBox.MessageBoxType.Information));
                Process.Start(installerPath);
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() => MessageDialogBox.Show(Properties.Resources.MsgBox_SoftwareNotFound_Title,
                    Properties.Resources.MsgBox_ConnectionError,
                    MessageDialogBox.MessageBoxType.Error));
            }
        }
    }
}
