namespace FirmwareUpdater
{
    /// <summary>
    /// A page that handles the main window's back button itself.
    /// </summary>
    public interface INavigable
    {
        /// <summary>
        /// Called when the back button is clicked; returns true when the page has handled it.
        /// </summary>
        bool OnBackClicked();
    }
}
