using System.Windows;

namespace FirmwareUpdater.Windows
{
    /// <summary>
    /// A modal message box in the program's look.
    /// </summary>
    public partial class MessageDialogBox : Window
    {
        /// <summary>
        /// Error and Information have one OK button; Download asks with a Download and a Cancel button.
        /// </summary>
        public enum MessageBoxType
        {
            Error,
            Information,
            Download
        }

        public MessageDialogBox(string title, string text, MessageBoxType type)
        {
            InitializeComponent();

            Title = title;
            MsgBoxTitle.Text = title;
            MsgBoxText.Text = text;
            if (type == MessageBoxType.Download)
            {
                MsgBoxOkButton.Content = Properties.Resources.MsgBox_Btn_Download;
                MsgBoxCancelButton.Visibility = Visibility.Visible;
            }
        }

        private void MsgBoxOkButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog; ShowDialog returns true.
            DialogResult = true;
        }

        //Macro to move the form onto the screen by dragging
        private void Label_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Shows the text with the type's name as title; call it on the UI thread.
        /// </summary>
        public static bool Show(string text, MessageBoxType type)
        {
            return Show(type.ToString(), text, type);
        }

        /// <summary>
        /// Shows the dialog over the main window until it is closed; call it on the UI thread.
        /// Returns true when the OK (or Download) button closed it.
        /// </summary>
        public static bool Show(string title, string text, MessageBoxType type)
        {
            var messageBox = new MessageDialogBox(title, text, type);
            messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            messageBox.Owner = Application.Current.MainWindow;
            return messageBox.ShowDialog() == true;
        }
    }
}
