/*
 * Updates the firmware of a queue of devices one after another and then shows EndPage. Loading the
 * page calls UpdateNextDevice, which takes the list head, runs UpdateFirmware for it on a worker
 * task and removes it from the list. UpdateFirmware downloads a web path to the temp folder if
 * needed, subscribes to the progress and done events of the shared service for the device type,
 * and starts that service. Each done handler unsubscribes and calls UpdateNextDevice again, so the
 * chain ends on the success page once the list is empty. A failed progress report or a failed
 * download jumps to the failure page instead.
 */
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.Esp32;
using FirmwareUpdater.FirmwareService.USART;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace FirmwareUpdater.Pages
{
    /// <summary>
    /// Interaction logic for InstallationPage.xaml
    /// </summary>
    public partial class InstallationPage : Page
    {
        /// <summary>
        /// Pairs a device with the firmware source to write, either a local file path or a string
        /// starting with "http" that UpdateFirmware downloads first.
        /// </summary>
        public class DeviceFirmwareData
        {
            public Device Device;
            public string FirmwareFilePath;

            public DeviceFirmwareData(Device device, string firmwareFilePath)
            {
                Device = device;
                FirmwareFilePath = firmwareFilePath;
            }
        }

        public enum InterfaceOptions
        {
            ShowDownload = 0,
            ShowProgress = 1,
        }

        /// <summary>
        /// Work queue consumed from the front: UpdateNextDevice removes each entry as it starts it,
        /// so the list shrinks to empty as devices finish.
        /// </summary>
        public List<DeviceFirmwareData> SelectedFirmwareList;
        /// <summary>
        /// Path of the last downloaded firmware file; null until the first download, and replaced
        /// for each device that needs a download.
        /// </summary>
        private string m_TempFilePath;

        public InstallationPage(List<DeviceFirmwareData> list)
        {
            InitializeComponent();

            SelectedFirmwareList = list ?? throw new ArgumentNullException("list");

            Loaded += InstallationPage_Loaded;
            Unloaded += InstallationPage_Unloaded;
            UpdateProgressBar.ValueChanged += UpdateProgressBar_ValueChanged;

            DeviceNameLabel.Content = "";
        }

        private void UpdateFirmware(DeviceFirmwareData data)
        {
            if (data is null)
                throw new ArgumentNullException("data");

            // UpdateFirmware runs on a worker task started by UpdateNextDevice, so control changes
            // go through the dispatcher.
            Dispatcher.InvokeIfNecessary(() =>
            {
                DeviceNameLabel.Content = string.Format("Updating device: {0}", data.Device.Name);
            });

            string path = data.FirmwareFilePath;

            // The prefix test matches both http and https URLs.
            if (path.StartsWith("http"))
            {
                UpdateUi(InterfaceOptions.ShowDownload);
                // Only one download is kept at a time: the previous device's file is removed
                // before the path is overwritten.
                DeleteTempFile(); // The previous device's download
                // The URL's last segment is appended to the temp folder, so a URL ending in
                // /fw/a.dfu gives a.dfu inside the temp folder.
                m_TempFilePath = Path.GetTempPath() + Path.GetFileName(path);
                try
                {
                    WebService.SaveFileFromUrl(path, m_TempFilePath);
                    path = m_TempFilePath;
                }
                catch (Exception)
                {
                    // A download failure ends the whole run on the failure page, and devices left
                    // in the list are not attempted.
                    ProceedToNextPage(EndPage.UpdateFinalState.FAILED,
                        "Cannot download firmware\nPlease check Internet connection");
                    return;
                }
            }

            // An empty or whitespace path, whether from the list or after a download, goes to the
            // failure page.
            if (!string.IsNullOrWhiteSpace(path))
            {
                UpdateUi(InterfaceOptions.ShowProgress);
                var device = data.Device;
                switch (device.DeviceType)
                {
                    case DeviceType.STM32_DFU:
                        // Handlers are attached just before each start and detached in the done or
                        // failed handler. The services are shared instances, so leaving them
                        // attached would let a later device's events fire these handlers twice and
                        // call UpdateNextDevice more than once.
                        DfuFirmwareService.Instance.OnFirmwareUpdateProgress += DfuFirmwareService_OnFirmwareUpdateProgress;
                        DfuFirmwareService.Instance.OnFirmwareUpdateDone += DfuFirmwareService_OnFirmwareUpdateDone;
                        DfuFirmwareService.Instance.UpdateFirmware(device.DeviceEntry, path, false);
                        break;
                    case DeviceType.ESP32:
                        EspFirmwareService.Instance.OnFirmwareUpdateProgress += EspFirmwareService_OnFirmwareUpdateProgress;
                        EspFirmwareService.Instance.OnFirmwareUpdateDone += EspFirmwareService_OnFirmwareUpdateDone;
                        EspFirmwareService.Instance.UpdateFirmware(device.DeviceEntry, path);
                        break;
                    case DeviceType.STM32_USART:
                        UsartFirmwareService.Instance.OnFirmwareUpdateProgress += UsartFirmwareService_OnFirmwareUpdateProgress;
                        UsartFirmwareService.Instance.OnFirmwareUpdateDone += UsartFirmwareService_OnFirmwareUpdateDone;
                        UsartFirmwareService.Instance.UpdateFirmware(device.DeviceEntry, path);
                        break;
                    // A device type without a matching service ends the run on the failure page,
                    // skipping the devices left in the list.
                    default:
                        ProceedToNextPage(EndPage.UpdateFinalState.FAILED, "Device upgrade is not supported");
                        return;
                }
            }
            else
            {
                ProceedToNextPage(EndPage.UpdateFinalState.FAILED, "File not found");
            }
        }

        private void UpdateUi(InterfaceOptions options)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                switch (options)
                {
                    case InterfaceOptions.ShowDownload:
                        UpdateProgressBar.IsIndeterminate = true;
                        UpdateDescriptionLabel.Content = "Downloading firmware…";
                        UpdatePercentLabel.Visibility = Visibility.Hidden;
                        break;
                    case InterfaceOptions.ShowProgress:
                        UpdateProgressBar.IsIndeterminate = false;
                        UpdateDescriptionLabel.Content = "";
                        UpdatePercentLabel.Visibility = Visibility.Visible;
                        break;
                }
            });
        }

        /// <summary>
        /// Reached from Loaded for the first device and from each done handler afterwards, both on
        /// the UI thread.
        /// </summary>
        private void UpdateNextDevice()
        {
            if (SelectedFirmwareList.Count > 0)
            {
                var data = SelectedFirmwareList[0];
                // The head entry is captured in data before the list changes, and the update runs
                // on a worker task so the download and the service call do not block the page.
                Task.Run(() =>
                {
                    UpdateFirmware(data);
                });
                // Remove deletes the first matching reference, which is the head entry just taken.
                SelectedFirmwareList.Remove(data);
            }
            else
            {
                // An empty list, including one that is empty from the start, means every device
                // finished, so the run leads to the success page.
                ProceedToNextPage(EndPage.UpdateFinalState.SUCCEEDED, "Updating completed.\nNow restart device");
            }
        }

        private void ProceedToNextPage(EndPage.UpdateFinalState state, string message)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                NavigationService.Navigate(new EndPage(state, message));
            });
        }

        private void DeleteTempFile()
        {
            if (!string.IsNullOrWhiteSpace(m_TempFilePath))
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(m_TempFilePath);
            }
        }

        /// <summary>
        /// Must run on the UI thread, so callers wrap it in the dispatcher. The float is truncated,
        /// so 42.7 sets the bar to 42, and the bar's ValueChanged handler then shows 42%.
        /// </summary>
        private void UpdateProgress(float percentage, string message)
        {
            UpdateDescriptionLabel.Content = message;
            UpdateProgressBar.Value = (int)percentage;
        }

        #region Event handlers

        private void InstallationPage_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateNextDevice();
        }

        private void InstallationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the last download when the page goes away, however the run ended.
            DeleteTempFile();
        }

        private delegate void UpdateUiEventHandler();

        private void UpdateProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdatePercentLabel.Content = ((int)UpdateProgressBar.Value).ToString() + "%";
        }

        private void DfuFirmwareService_OnFirmwareUpdateDone(object sender, FirmwareUpdateDoneEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                DfuFirmwareService.Instance.OnFirmwareUpdateProgress -= DfuFirmwareService_OnFirmwareUpdateProgress;
                DfuFirmwareService.Instance.OnFirmwareUpdateDone -= DfuFirmwareService_OnFirmwareUpdateDone;

                UpdateNextDevice();
            });
        }

        private void DfuFirmwareService_OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                UpdateProgress(e.Percentage, e.Message);

                // On a failure report the handlers are detached so no later done event continues
                // the chain, and the run ends on the failure page with the service's message.
                if (e.Failed)
                {
                    DfuFirmwareService.Instance.OnFirmwareUpdateProgress -= DfuFirmwareService_OnFirmwareUpdateProgress;
                    DfuFirmwareService.Instance.OnFirmwareUpdateDone -= DfuFirmwareService_OnFirmwareUpdateDone;
                    NavigationService.Navigate(new EndPage(EndPage.UpdateFinalState.FAILED, e.Message));
                }
            });
        }

        private void EspFirmwareService_OnFirmwareUpdateDone(object sender, FirmwareUpdateDoneEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                EspFirmwareService.Instance.OnFirmwareUpdateProgress -= EspFirmwareService_OnFirmwareUpdateProgress;
                EspFirmwareService.Instance.OnFirmwareUpdateDone -= EspFirmwareService_OnFirmwareUpdateDone;

                UpdateNextDevice();
            });
        }

        private void EspFirmwareService_OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                UpdateProgress(e.Percentage, e.Message);

                if (e.Failed)
                {
                    EspFirmwareService.Instance.OnFirmwareUpdateProgress -= EspFirmwareService_OnFirmwareUpdateProgress;
                    EspFirmwareService.Instance.OnFirmwareUpdateDone -= EspFirmwareService_OnFirmwareUpdateDone;
                    NavigationService.Navigate(new EndPage(EndPage.UpdateFinalState.FAILED, e.Message));
                }
            });
        }

        private void UsartFirmwareService_OnFirmwareUpdateDone(object sender, FirmwareUpdateDoneEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                UsartFirmwareService.Instance.OnFirmwareUpdateProgress -= UsartFirmwareService_OnFirmwareUpdateProgress;
                UsartFirmwareService.Instance.OnFirmwareUpdateDone -= UsartFirmwareService_OnFirmwareUpdateDone;

                UpdateNextDevice();
            });
        }

        private void UsartFirmwareService_OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(() =>
            {
                UpdateProgress(e.Percentage, e.Message);

                if (e.Failed)
                {
                    UsartFirmwareService.Instance.OnFirmwareUpdateProgress -= UsartFirmwareService_OnFirmwareUpdateProgress;
                    UsartFirmwareService.Instance.OnFirmwareUpdateDone -= UsartFirmwareService_OnFirmwareUpdateDone;
                    NavigationService.Navigate(new EndPage(EndPage.UpdateFinalState.FAILED, e.Message));
                }
            });
        }
        #endregion
    }
}
