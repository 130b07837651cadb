using System.Windows.Controls;

namespace FirmwareUpdater.Controls
{
    /// <summary>
    /// The start page's tile of a device or device group: its thumbnail and its name.
    /// The transparent background makes the whole tile take the clicks.
    /// </summary>
    public partial class DeviceButton : UserControl
    {
        public DeviceButton(DeviceElement deviceElement)
        {
            InitializeComponent();

            NameLabel.Text = deviceElement.Name;
            ImageLoader.Load(ThumbnailImage, deviceElement.ThumbnailUrl);
        }
    }
}
