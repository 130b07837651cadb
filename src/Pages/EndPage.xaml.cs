/*
 * Shows the result of an update run: the header text comes from resources chosen by the state, the
 * message is shown as given, and two clickable elements either close the main window or unwind the
 * navigation history.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FirmwareUpdater.Pages
{
    /// <summary>
    /// Description for EndPage.
    /// </summary>
    public partial class EndPage : Page
    {
        public enum UpdateFinalState
        {
            FAILED = 0,
            SUCCEEDED = 1
        }

        public EndPage(UpdateFinalState state, string message)
        {
            InitializeComponent();

            // Any state other than SUCCEEDED, including FAILED, gets the failure header.
            if (state == UpdateFinalState.SUCCEEDED)
            {
                HeaderTextBlock.Text = Properties.Resources.EndPage_HeaderSuccess;
                MessageLabel.Text = message;
            }
            else
            {
                HeaderTextBlock.Text = Properties.Resources.EndPage_HeaderFail;
                MessageLabel.Text = message;
            }

            NavBackBtn.MouseUp += NavBackBtn_MouseUp;
            NavExitBtn.MouseUp += NavExitBtn_MouseUp;
        }

        private void NavExitBtn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }

        private void NavBackBtn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each pass goes back one entry and removes the newest back entry while an earlier
            // page remains.
            while (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                NavigationService.RemoveBackEntry();
            }
        }
    }
}
