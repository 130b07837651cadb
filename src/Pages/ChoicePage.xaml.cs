/*
 * Offers two routes for the chosen device element: picking a local .dfu file, which goes straight
 * to InstallationPage with a one-entry list, or opening FirmwarePage for the element. The
 * constructor assigns DeviceElement before the click handlers are wired, and that assignment
 * refreshes the view, so a DeviceGroup starts with the local-file button disabled.
 */
using FirmwareUpdater.FirmwareService;
using FirmwareUpdater.Properties;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace FirmwareUpdater.Pages
{
    /// <summary>
    /// Interaction logic for ChoicePage.xaml
    /// </summary>
    public partial class ChoicePage : Page, INavigable
    {
        private DeviceElement m_DeviceElement;
        /// <summary>
        /// The setter calls RefreshView on every assignment; RefreshView only acts for a
        /// DeviceGroup, where it disables the custom firmware button.
        /// </summary>
        private DeviceElement DeviceElement
        {
            get { return m_DeviceElement; }
            set
            {
                m_DeviceElement = value;
                RefreshView();
            }
        }

        public ChoicePage(DeviceElement deviceElement)
        {
            InitializeComponent();
            DeviceElement = deviceElement ?? throw new ArgumentNullException("deviceElement");

            CustomFirmwareButton.Click += CustomFirmwareButton_Click;
            FirmwareUpdateButton.Click += FirmwareUpdateButton_Click;
        }

        public bool OnBackClicked()
        {
            // Each pass steps back one page and drops the newest back entry, repeating while the
            // journal reports an earlier page; the method returns true in every case.
            while (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                NavigationService.RemoveBackEntry();
            }

            return true;
        }

        private void RefreshView()
        {
            if (m_DeviceElement is DeviceGroup)
                CustomFirmwareButton.IsEnabled = false;
        }

        private void CustomFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Select firmware file";
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "DFU files (*.dfu)|*.dfu";
            // Only a confirmed OK builds the installation list; cancelling leaves this page as it
            // is.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var dataList = new List<InstallationPage.DeviceFirmwareData>()
                {
                    new InstallationPage.DeviceFirmwareData(DeviceElement as Device, openFileDialog.FileName)
                };
                var installation = new InstallationPage(dataList);
                NavigationService.Navigate(installation);
            }
        }

        private void FirmwareUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var firmwarePage = new FirmwarePage(DeviceElement);
            NavigationService.Navigate(firmwarePage);
        }
    }
}
