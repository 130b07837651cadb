/*
 * Walks the user through a device's instruction steps and waits until every device it names is
 * connected, then enables the Next button that opens the ChoicePage. The devices come from the
 * DeviceElement given to the constructor: one for a Device, or one per subdevice of a DeviceGroup.
 * Each device is searched for through the DFU, ESP32 or USART firmware service, chosen by its
 * DeviceType. Search results arrive as service events, are moved to the dispatcher, matched by VID
 * and PID in UpdateDevices, and confirmed in CheckFoundDevices, which for STM32 DFU devices reads
 * an OTP block and compares the stored name. Searches start on Loaded, repeat two seconds after a
 * finished DFU or ESP32 search leaves devices undetected, and repeat after Windows reports a
 * device-node change; Unloaded unhooks everything and nulls m_DeviceElement, which pending work
 * checks before acting.
 */
using FirmwareUpdater.Controls;
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.FirmwareService.DFU;
using FirmwareUpdater.FirmwareService.Esp32;
using FirmwareUpdater.FirmwareService.USART;
using FirmwareUpdater.Windows;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FirmwareUpdater.Pages
{
    /// <summary>
    /// Interaction logic for InstructionPage.xaml
    /// </summary>
    public partial class InstructionPage : Page, INavigable
    {
        private DeviceInfo m_DeviceInfo = new DeviceInfo();

        /// <summary>
        /// Tracks one expected device. IsDetected means a connected DeviceEntry with the same VID
        /// and PID has been assigned to it. IsChecked means it passed confirmation: the OTP name
        /// match for STM32 DFU devices, or automatically for every other type.
        /// </summary>
        private class DeviceCheck
        {
            public Device Device;
            public bool IsDetected;
            public bool IsChecked;

            public DeviceCheck(Device device)
            {
                this.Device = device;
            }
        }
        /// <summary>
        /// Filled once by InitList and never resized afterwards. RestartLooking resets its flags
        /// and UpdateDevices may swap a Device in place.
        /// </summary>
        List<DeviceCheck> m_DevicesList = new List<DeviceCheck>();

        DeviceElement m_DeviceElement;
        /// <summary>
        /// There is one flag per firmware service, not per device. While a service's search is
        /// running, further requests to that service are ignored, whatever device they name.
        /// </summary>
        bool m_IsDfuLooking = false;
        bool m_IsEspLooking = false;
        bool m_IsUsartLooking = false;

        bool m_IsMsgDialogShown;
        
        CancellationTokenSource m_SearchingTokenSource;
        HwndSource m_HwndSource;

        
        public InstructionPage(DeviceElement deviceElement)
        {
            InitializeComponent();
            // The null check comes first because InitList and LoadInstructions both read the
            // element.
            m_DeviceElement = deviceElement ?? throw new ArgumentNullException("deviceElement");
            m_IsMsgDialogShown = false;

            // The list must exist before Loaded fires, because the Loaded handler starts searching
            // over it.
            InitList();
            Loaded += InstructionPage_Loaded;
            Unloaded += InstructionPage_Unloaded;

            LoadInstructions(deviceElement);
        }

        /// <summary>
        /// A DeviceElement that is neither a Device nor a DeviceGroup leaves the list empty. No
        /// search then starts, and AreAllDevicesDetected reports true for the empty list.
        /// </summary>
        private void InitList()
        {
            var device = m_DeviceElement as Device;
            if (device != null)
            {
                m_DevicesList.Add(new DeviceCheck(device));
            }
            else
            {
                DeviceGroup deviceGroup = m_DeviceElement as DeviceGroup;
                if (deviceGroup != null)
                {
                    foreach (Device dev in deviceGroup.SubdevicesList)
                    {
                        m_DevicesList.Add(new DeviceCheck(dev));
                    }
                }
            }
        }

        /// <summary>
        /// Releases the instruction images, then keeps going back and removing the back entry for
        /// as long as CanGoBack holds. Returning true reports the click as handled.
        /// </summary>
        public bool OnBackClicked()
        {
            Clear();
            while (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                NavigationService.RemoveBackEntry();
            }
            return true;
        }

        private void StartLookingForAllDevices()
        {
           foreach(var check in m_DevicesList)
            {
                StartLookingForDevice(check.Device);
            }
        }

        /// <summary>
        /// Types other than the three supported ones show an error dialog and start no search.
        /// </summary>
        private void StartLookingForDevice(Device device)
        {
            switch (device.DeviceType)
            {
                case DeviceType.STM32_DFU:
                    StartLookingFor_DfuDevice();
                    break;

                case DeviceType.ESP32:
                    StartLookingFor_Esp32Device(device);
                    break;

                case DeviceType.STM32_USART:
                    StartLookingFor_UsartDevice(device);
                    break;

                default: MessageDialogBox.Show(FirmwareUpdater.Properties.Resources.MsgBox_DeviceNotSupported_Title,
                         FirmwareUpdater.Properties.Resources.MsgBox_DeviceNotSupported_Text,
                         MessageDialogBox.MessageBoxType.Error);
                    break;
            }
        }

        private void StartLookingFor_DfuDevice()
        {
            if (!m_IsDfuLooking)
            {
                m_IsDfuLooking = true;
                // LookForDevices runs on a long-running task so the UI thread stays free. The
                // handler is subscribed inside the task, just before the search that raises it.
                Task.Factory.StartNew(() =>
                {
                    DfuFirmwareService.Instance.OnDevicesFound += DfuFirmwareService_OnDevicesFound;
                    DfuFirmwareService.Instance.LookForDevices();
                    // The flag is cleared before RestartLooking so its all-idle check can pass
                    // once this search is over.
                    m_IsDfuLooking = false;
                    RestartLooking();
                },
                TaskCreationOptions.LongRunning);
            }
        }
        private void StartLookingFor_Esp32Device(Device device)
        {
            if (!m_IsEspLooking)
            {
                m_IsEspLooking = true;
                Task.Factory.StartNew(() =>
                {
                    EspFirmwareService.Instance.OnDevicesFound += EspFirmwareService_OnDevicesFound;
                    EspFirmwareService.Instance.LookForDevices(device.VID, device.PID);
                    m_IsEspLooking = false;
                    RestartLooking();
                },
                TaskCreationOptions.LongRunning);
            }
        }
        /// <summary>
        /// Unlike the DFU and ESP32 paths, this task does not call RestartLooking when the search
        /// returns. The finally block still clears the flag if LookForDevices throws.
        /// </summary>
        private void StartLookingFor_UsartDevice(Device device)
        {
            if(!m_IsUsartLooking)
            {
                m_IsUsartLooking = true;
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        UsartFirmwareService.Instance.OnDevicesFound += UsartFirmwareService_OnDevicesFound;
                        UsartFirmwareService.Instance.LookForDevices(device.VID, device.PID); // Throws if a port cannot be opened
                    }
                    finally
                    {
                        m_IsUsartLooking = false;
                    }
                },
                TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Reads 52 bytes from the OTP sector with the highest start address. For example, with OTP
        /// sectors at 0x100 and 0x200, the one at 0x200 is used. 52 is the size of the layout
        /// parsed in DfuFirmwareService_OnFakeOtpDownloadDone: 8 + 8 + 4 + 32. When there is no
        /// sector list or no OTP sector, nothing is read, and the device stays unchecked.
        /// </summary>
        private void DownloadFakeOtp(Device device)
        {
            var sectors = DfuFirmwareService.Instance.GetSectorList(device.DeviceEntry);
            if (sectors?.Count > 0)
            {
                DfuFirmwareService.MappingSector otpSector = null;
                foreach (var sector in sectors)
                {
                    if (sector.Type == MemorySectorType.OTP)
                    {
                        if (otpSector == null)
                        {
                            otpSector = sector;
                        }
                        else if (sector.StartAddress > otpSector.StartAddress)
                        {
                            otpSector = sector;
                        }
                    }
                }
                if (otpSector != null)
                {
                    // The handler removes itself on its first call, so each read gets a fresh
                    // subscription here.
                    DfuFirmwareService.Instance.OnDataDownloadDone += DfuFirmwareService_OnFakeOtpDownloadDone;
                    DfuFirmwareService.Instance.DownloadData(device.DeviceEntry, otpSector.StartAddress, 52);
                }
            }
        }
        /// <summary>
        /// Adds one InstructionItemLayout per step, numbered from 1, each inserted before
        /// MainLayout's last child so that child stays at the end. With three steps the items are
        /// numbered 1, 2 and 3, and only item 3 has its vertical bar hidden. With no steps nothing
        /// is added, and the null-conditional call does nothing.
        /// </summary>
        private void LoadInstructions(DeviceElement deviceElement)
        {
            InstructionItemLayout instructionItemLayout = null;
            for (int i = 0; i < deviceElement.InstructionSteps.Count; i++)
            {
                List<InstructionStep> instructionsList = new List<InstructionStep>();
                instructionsList.Add(deviceElement.InstructionSteps[i]);
                instructionItemLayout = new InstructionItemLayout(i + 1, instructionsList);
                MainLayout.Children.Insert(MainLayout.Children.Count - 1, instructionItemLayout);
            }
            instructionItemLayout?.setVerticalBarVisibility(Visibility.Hidden);
        }

        /// <summary>
        /// Clears the Source of every Image directly inside MainLayout before the page is left,
        /// then forces a layout pass.
        /// </summary>
        private void Clear()
        {
            for (int j = 0; j < this.MainLayout.Children.Count; j++)
            {
                if (this.MainLayout.Children[j] is System.Windows.Controls.Image)
                {
                    ((System.Windows.Controls.Image)this.MainLayout.Children[j]).Source = null;
                }
            }
            this.UpdateLayout();
        }

        private void ProceedToNextPage()
        {
            NextButton.Click -= NextButton_Click; // Once, however often the devices are found
            NextButton.Click += NextButton_Click;
            ActivateNextButton();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            MoveToChoicePage();
        }

        private void MoveToChoicePage()
        {
            var page = new ChoicePage(m_DeviceElement);
            NavigationService.Navigate(page);
        }
        private void MoveToFirmwarePage()
        {
            var page = new FirmwarePage(m_DeviceElement);
            NavigationService.Navigate(page);
        }
       
        /// <summary>
        /// Runs once every device in the list is both detected and checked.
        /// </summary>
        private void ActivateNextButton()
        {
            NextButton.IsEnabled = true;
            InstructionScrollViewer.ScrollToBottom();
        }
       
        /// <summary>
        /// Runs after each search result and after each matching OTP read. It confirms devices in
        /// list order and stops at the first unchecked STM32 DFU device to start its OTP read. The
        /// read's handler marks that device and calls back here, so a group with two DFU devices is
        /// confirmed one after the other. Devices of other types are marked checked on the way.
        /// </summary>
        private void CheckFoundDevices()
        {
            if (!AreAllDevicesDetected())
            {
                return;
            }

            foreach(var check in m_DevicesList)
            {
                if (!check.IsChecked)
                {
                    if (check.Device.DeviceType == DeviceType.STM32_DFU)
                    {
                        DownloadFakeOtp(check.Device);
                        return;
                    }
                    else
                    {
                        check.IsChecked = true;
                    }
                }
            }

            ProceedToNextPage();
        }
        private bool AreAllDevicesDetected()
        {
            bool result = true;

            foreach(var check in m_DevicesList)
            {
                if(!check.IsDetected)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Schedules a full new search two seconds later, but only when some device is still
        /// undetected and none of the three services is searching. When it runs, every device's
        /// flags are reset, including those already found, so the whole list is searched again.
        /// </summary>
        private void RestartLooking()
        {
            if (!AreAllDevicesDetected()  && !m_IsDfuLooking && !m_IsEspLooking && !m_IsUsartLooking)
            {
                Task.Delay(2000).ContinueWith(t => Dispatcher.InvokeIfNecessary(() => {
                    // Not once the page is unloaded
                    if (m_DeviceElement == null || AreAllDevicesDetected())
                    {
                        return;
                    }

                    foreach(var check in m_DevicesList)
                    {
                        check.IsDetected = false;
                        check.IsChecked = false;
                    }

                    StartLookingForAllDevices();
                }));
            }
        }
        /// <summary>
        /// For each connected entry, the first still-undetected device with equal VID and PID,
        /// whose current DeviceEntry is not that same entry, takes the entry. The else branch runs
        /// for every device that does not match. When the page was built for a single Device, it
        /// also looks in Utility.Instance.DevicesList for another Device with the same Name. If
        /// that one's VID and PID fit the entry, it replaces the expected device and becomes
        /// m_DeviceElement, which ChoicePage then receives.
        /// </summary>
        private void UpdateDevices(List<DeviceEntry> connectedDevicesList)
        {
            foreach(var itemFound in connectedDevicesList)
            {
                foreach (var check in m_DevicesList)
                {
                    if (!check.IsDetected
                        && check.Device.DeviceEntry != itemFound
                        && check.Device.PID == itemFound.PID
                        && check.Device.VID == itemFound.VID)
                    {
                        check.IsDetected = true;
                        check.Device.DeviceEntry = itemFound;
                        break;
                    }
                    else
                    {
                        //Try to search in other devices
                        if (m_DeviceElement is Device)
                        {
                            var device = Utility.Instance.DevicesList.Find(x => x is Device
                            && (x as Device) != m_DeviceElement
                            && ((x as Device).Name.Equals(m_DeviceElement.Name))) as Device;
                            if (device != null)
                            {
                                if(!check.IsDetected && device.VID == itemFound.VID && device.PID == itemFound.PID)
                                {
                                    check.Device = device;
                                    check.Device.DeviceEntry = itemFound;
                                    check.IsDetected = true;
                                    m_DeviceElement = device;
                                }
                            }
                        }

                    }
                }
             }
        }
        
        private IntPtr WndProc_DeviceChanged(IntPtr hWindow, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only DBT_DEVNODES_CHANGED starts a new search. Other device-change messages are
            // ignored.
            if (msg == 0x0219/*WM_DEVICECHANGE*/)
            {
                if (wParam.ToInt32() == 0x0007/*DBT_DEVNODES_CHANGED*/)
                {
                    // Debounces bursts of notifications. Each new notification cancels the pending
                    // delay, so only the last one in a two-second burst runs
                    // StartLookingForAllDevices.
                    if (m_SearchingTokenSource != null)
                    {
                        m_SearchingTokenSource.Cancel();
                    }

                    var searchingTokenSource = m_SearchingTokenSource = new CancellationTokenSource();
                    CancellationToken cancelToken = searchingTokenSource.Token;
                    cancelToken.ThrowIfCancellationRequested();

                    // Passing the token to ContinueWith means a cancelled delay skips the
                    // continuation entirely.
                    Task.Delay(2000, cancelToken).ContinueWith(t => {
                        if (!cancelToken.IsCancellationRequested)
                        {
                            StartLookingForAllDevices();
                        }
                        // Only this search's source: a newer one may have taken its place
                        if (Interlocked.CompareExchange(ref m_SearchingTokenSource, null, searchingTokenSource) == searchingTokenSource)
                        {
                            searchingTokenSource.Dispose();
                        }
                        
                    },cancelToken);
                    
                }
            }

            // Returning zero without setting handled leaves the message to any other hooks and the
            // window's own processing.
            return IntPtr.Zero;
        }

        private void InstructionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The source is kept in a field for Unloaded, as the comment there explains.
            m_HwndSource = HwndSource.FromHwnd(new WindowInteropHelper(Window.GetWindow(this)).Handle);
            m_HwndSource.AddHook(WndProc_DeviceChanged);
            StartLookingForAllDevices();
        }

        private void InstructionPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow finds no window once the page has left the frame, hence the kept source.
            m_HwndSource.RemoveHook(WndProc_DeviceChanged);
            DfuFirmwareService.Instance.OnDevicesFound -= DfuFirmwareService_OnDevicesFound;
            // Clearing LookingForDevices and unsubscribing means a search still running after the
            // page is gone does not reach this page's handlers.
            DfuFirmwareService.Instance.LookingForDevices = false;

            EspFirmwareService.Instance.OnDevicesFound -= EspFirmwareService_OnDevicesFound;
            EspFirmwareService.Instance.LookingForDevices = false;

            UsartFirmwareService.Instance.OnDevicesFound -= UsartFirmwareService_OnDevicesFound;
            UsartFirmwareService.Instance.LookingForDevices = false;

            // A null element is the marker that RestartLooking and the found handlers check, so
            // queued work does nothing to an unloaded page.
            m_DeviceElement = null;
        }

        /// <summary>
        /// The flag is set before Show and cleared after it returns. This stops a second not-found
        /// dialog from opening while the first is still open.
        /// </summary>
        private void ShowErrorMsgDialog_DeviceNotFound()
        {
            if(!m_IsMsgDialogShown)
            {
                m_IsMsgDialogShown = true;
                MessageDialogBox.Show(FirmwareUpdater.Properties.Resources.MsgBox_DeviceNotFound_Title,
                         FirmwareUpdater.Properties.Resources.MsgBox_DeviceNotFound_Text,
                         MessageDialogBox.MessageBoxType.Error);
                m_IsMsgDialogShown = false;
            }
        }
        /// <summary>
        /// Runs on the service's thread, so the work is queued to the dispatcher. The handler
        /// unsubscribes on its first call, so one search delivers at most one result here. A result
        /// with no devices shows the not-found dialog.
        /// </summary>
        private void DfuFirmwareService_OnDevicesFound(object sender, DeviceFoundEventArgs e)
        {
            Dispatcher.BeginInvokeIfNecessary(new Action(() =>
            {
                DfuFirmwareService.Instance.OnDevicesFound -= DfuFirmwareService_OnDevicesFound;
                if (m_DeviceElement != null && e.DevicesCount > 0)
                {
                    UpdateDevices(FirmwareUpdater.FirmwareService.DfuFirmwareService.Instance.ConnectedDevices);
                    CheckFoundDevices();
                }
                else
                {
                    ShowErrorMsgDialog_DeviceNotFound();
                }
            }));
        }
        private void EspFirmwareService_OnDevicesFound(object sender, DeviceFoundEventArgs e)
        {
            Dispatcher.BeginInvokeIfNecessary(new Action(() =>
            {
                EspFirmwareService.Instance.OnDevicesFound -= EspFirmwareService_OnDevicesFound;
                if (m_DeviceElement != null && e.DevicesCount > 0)
                {
                    UpdateDevices(FirmwareUpdater.FirmwareService.Esp32.EspFirmwareService.Instance.ConnectedDevices);
                    CheckFoundDevices();
                }
                else
                {
                    ShowErrorMsgDialog_DeviceNotFound();
                }
            }));
        }
        private void UsartFirmwareService_OnDevicesFound(object sender, DeviceFoundEventArgs e)
        {
            Dispatcher.BeginInvokeIfNecessary(new Action(() =>
            {
                UsartFirmwareService.Instance.OnDevicesFound -= UsartFirmwareService_OnDevicesFound;
                if (m_DeviceElement != null && e.DevicesCount > 0)
                {
                    UpdateDevices(FirmwareUpdater.FirmwareService.USART.UsartFirmwareService.Instance.ConnectedDevices);
                    CheckFoundDevices();
                }
                else
                {
                    ShowErrorMsgDialog_DeviceNotFound();
                }
            }));
        }

        /// <summary>
        /// Parses the 52-byte block read by DownloadFakeOtp. The name is at bytes 0–7, the hardware
        /// code at 8–15, four version bytes at 16–19 and the hash at 20–51. The block belongs to
        /// the expected device whose DeviceEntry equals e.Device; if several match, the last one
        /// wins, and if none does, nothing happens. A null Data also ends the handler here.
        /// </summary>
        private void DfuFirmwareService_OnFakeOtpDownloadDone(object sender, DataDownloadDoneEventArgs e)
        {
            Dispatcher.InvokeIfNecessary(new Action(() =>
            {
                DfuFirmwareService.Instance.OnDataDownloadDone -= DfuFirmwareService_OnFakeOtpDownloadDone;
                if (e.Data != null)
                {
                    Device device = null;
                    foreach (var check in m_DevicesList)
                    {
                        if (check.Device.DeviceEntry.Equals(e.Device))
                        {
                            device = check.Device;
                        }
                    }

                    if(device == null)
                    {
                        return;
                    }

                    //Read Fake Otp structure for this device
                    int offset = 0;
                    byte size = 8;
                    // NUL padding becomes spaces and is trimmed, so a name of two letters followed
                    // by six NUL bytes reads as just those two letters.
                    string name = Encoding.ASCII.GetString(e.Data, offset, size).Replace('\0', ' ').Trim();
                    offset += size;

                    size = 8;
                    string hardwareCode = Encoding.ASCII.GetString(e.Data, offset, size).Replace('\0', ' ').Trim();
                    offset += size;

                    byte hardwareVersion = e.Data[offset++];
                    byte hardwareRevision = e.Data[offset++];
                    byte firmwareVersion = e.Data[offset++];
                    byte firmwareRevision = e.Data[offset++];

                    size = 32;
                    string firmwareHash = Encoding.ASCII.GetString(e.Data, offset, size).Replace('\0', ' ').Trim();
                    offset += size;

                    // Both names have dashes removed and are lower-cased before comparing, so
                    // "AB-12" in the OTP matches a device named "ab12". The aliases are tried in
                    // the same way. If neither the name nor any alias matches, IsChecked stays
                    // false, CheckFoundDevices is not called again from here, and the Next button
                    // stays disabled.
                    string deviceName = device.Name.Replace("-", "").ToLowerInvariant();
                    string otpName = name.Replace("-", "").ToLowerInvariant();
                    bool result = false;
                    if (otpName.Equals(deviceName))
                    {
                        result = true;
                    }
                    else if(device.Aliases.Count > 0)
                    {
                        foreach(var alias in device.Aliases)
                        {
                            string aliasName = alias.Replace("-", "").ToLowerInvariant();
                            if(otpName.Equals(aliasName))
                            {
                                result = true;
                                break;
                            }
                        }
                    }


                    if (result)
                    {
                        int itemIndex = m_DevicesList.FindIndex(x => x.Device.Equals(device));
                        if(itemIndex > -1)
                        {
                            m_DevicesList[itemIndex].IsChecked = true;
                            // Queued instead of called directly, so the next device's OTP read,
                            // which subscribes this handler again, starts only after the current
                            // callback has returned.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                CheckFoundDevices();
                            }));
                        }
                    }
                }
            }));
        }

    }
}
