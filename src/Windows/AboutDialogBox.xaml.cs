using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using System.Reflection;

namespace FirmwareUpdater.Windows
{
    public partial class AboutDialogBox : Window
    {
        /// <summary>
        /// Set only while a dialog is open; Show returns false while it is set.
        /// </summary>
        private static AboutDialogBox s_AboutDialogBox;

        public AboutDialogBox( )
        {
            InitializeComponent();

            //  Get version and copyright data from the assembly info
            string strTitle = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title;
            string strCompanyName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute))).Company;
            string strCopyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute))).Copyright;
            string strVersion = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute))).Version;
            // Set the label data
            TitleLabel.Content = strTitle;
            CompanyLabel.Content = strCompanyName;
            VersionLabel.Content = "Version: " + strVersion;
            CopyrightLabel.Content = strCopyright;
        }

        //Macro to Close the Window
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the shared instance rather than this; ShowDialog in Show then returns.
            s_AboutDialogBox.Close();
            s_AboutDialogBox = null;
        }

        //Macro to move the form onto the screen by dragging
        private void Label_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Begin dragging the window
            this.DragMove();
        }


        private void MsgBoxCloseButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            s_AboutDialogBox.Close();
            s_AboutDialogBox = null;
        }

        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Process.Start hands the full URI to the shell's default handler for mailto or https
            // links; Handled stops the Hyperlink navigating itself.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }


        public static bool Show()
        {
            //  If the message box is not already open
            if (s_AboutDialogBox == null)
            {
                //  Open the message box
                s_AboutDialogBox = new AboutDialogBox();
                s_AboutDialogBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // CenterOwner places the window only if Owner is set before ShowDialog.
                s_AboutDialogBox.Owner = Application.Current.MainWindow;
                s_AboutDialogBox.ShowDialog();
                // Reached only after the window closes, so a later Show can open a fresh one.
                s_AboutDialogBox = null;

                return true;
            }

            return false;
        }
    }
}
