using System.Windows;

namespace FirmwareUpdater
{
    public partial class App : Application
    {
    }
}
