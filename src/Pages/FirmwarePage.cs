/*
 * Lets the user choose which devices of a single device or a device group to update, and which
 * firmware each one gets, then passes the chosen device and firmware-URL pairs to the installation
 * page. The constructor wraps each device in a DeviceData and builds one checkbox per device, and
 * toggling a checkbox rebuilds m_SelectedDevicesList. The page has two modes. Simple mode lists
 * the default firmware's changelog for every selected device. Advanced mode shows a device combo
 * box whose selection sets SelectedDevice, which refills the firmware combo box, whose selection
 * in turn sets that device's SelectedFirmware and redraws the changelog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FirmwareUpdater.Windows;

namespace FirmwareUpdater.Pages
{
	/// <summary>
	/// Interaction logic for FirmwarePage.xaml
	/// </summary>
	public partial class FirmwarePage : Page, INavigable
	{
		/// <summary>
		/// The device or group this page was opened for; the constructor rejects null, so it is
		/// never null afterwards.
		/// </summary>
		private DeviceElement m_DeviceElement;
		private DeviceData m_SelectedDevice;

		/// <summary>
		/// Every assignment, including null or the same value, refills the firmware combo box
		/// through ReloadFirmwareList.
		/// </summary>
		private DeviceData SelectedDevice
		{
			get => m_SelectedDevice;

			set
			{
				m_SelectedDevice = value;
				ReloadFirmwareList();
			}
		}

		private bool m_IsAdvancedMode;

		/// <summary>
		/// In advanced mode, the multi-device checkbox area is shown only when there is more than
		/// one device; with one device it stays collapsed. The setter always ends by reloading the
		/// device list for the new mode.
		/// </summary>
		private bool IsAdvancedMode
		{
			get { return m_IsAdvancedMode; }
			set
			{
				m_IsAdvancedMode = value;

				Visibility vis = m_IsAdvancedMode ? Visibility.Visible : Visibility.Collapsed;

				SelectMultiDevicesLabel.Visibility = m_DeviceDataList.Count > 1 ? vis : Visibility.Collapsed;
				SelectDevicesGrid.Visibility = SelectMultiDevicesLabel.Visibility;
				ComboBoxGrid.Visibility = vis;

				ReloadDeviceList();
			}
		}

		/// <summary>
		/// Holds every device once, in construction order. m_SelectedDevicesList holds the checked
		/// subset in the same order and is the device combo box's ItemsSource, so combo box indices
		/// map straight into it.
		/// </summary>
		private List<DeviceData> m_DeviceDataList = new List<DeviceData>();
		private List<DeviceData> m_SelectedDevicesList = new List<DeviceData>();

		public FirmwarePage(DeviceElement deviceElement)
		{
			InitializeComponent();
			m_DeviceElement = deviceElement ?? throw new ArgumentNullException(nameof(deviceElement));

			Loaded += FirmwarePage_Loaded;
			MainLayout.SizeChanged += MainLayout_SizeChanged;

			UpdateButton.Click += UpdateButton_Click;
			CancelButton.Click += CancelButton_Click;
			CancelButton.Visibility = Visibility.Collapsed;

			ShowAdvancedButton.Click += ShowAdvancedButton_Click;

			AvailableDevicesComboBox.SelectionChanged += AvailableDevicesComboBox_SelectionChanged;
			AvailableFirmwareComboBox.SelectionChanged += AvailableFirmwareComboBox_SelectionChanged;

			// InitList must run first, because the checkboxes are built from m_DeviceDataList.
			InitList();
			InitDeviceCheckBoxList();
		}

		private void InitList()
		{
			// Any other DeviceElement subtype leaves the list empty, so the update button ends up
			// disabled.
			if (m_DeviceElement is Device device)
			{
				m_DeviceDataList.Add(new DeviceData(device));
			}
			else if (m_DeviceElement is DeviceGroup group)
			{
				foreach (Device dev in group.SubdevicesList)
				{
					m_DeviceDataList.Add(new DeviceData(dev));
				}
			}

			// Every device starts out selected, which matches DeviceData.IsSelected defaulting to
			// true and each checkbox starting checked.
			m_SelectedDevicesList.AddRange(m_DeviceDataList);
		}

		private void InitDeviceCheckBoxList()
		{
			// Checkboxes are placed row by row using the grid's current column count. For example,
			// with 3 columns and 5 devices the positions are (0,0), (0,1), (0,2), (1,0), (1,1).
			int columnCount = SelectDevicesGrid.ColumnDefinitions.Count;
			int row = 0, column = 0;

			foreach (DeviceData deviceData in m_DeviceDataList)
			{
				CheckBox cb = new CheckBox();
				cb.Content = deviceData.Device.Name;
				cb.Style = FindResource("CheckBoxStyle") as Style;
				// IsChecked is set before the handlers are attached, so this initial value raises
				// no Checked event.
				cb.IsChecked = true;

				// Each lambda captures that iteration's own deviceData, so a checkbox only toggles
				// its own device.
				cb.Unchecked += (sender, e) =>
				{
					deviceData.IsSelected = false;
					ReloadSelectedDevicesList();
				};

				cb.Checked += (sender, e) =>
				{
					deviceData.IsSelected = true;
					ReloadSelectedDevicesList();
				};

				cb.SetValue(Grid.RowProperty, row);
				cb.SetValue(Grid.ColumnProperty, column);
				SelectDevicesGrid.Children.Add(cb);

				column++;
				column = column % columnCount;
				if (column == 0)
				{
					row++;
				}
			}
		}

		/// <summary>
		/// Pops and removes every back entry until the history is empty, then always returns true.
		/// </summary>
		public bool OnBackClicked()
		{
			while (NavigationService.CanGoBack)
			{
				NavigationService.GoBack();
				NavigationService.RemoveBackEntry();
			}

			return true;
		}

		/// <summary>
		/// Rebuilds the selection from scratch in m_DeviceDataList order, then refreshes the combo
		/// box or the changelog for the current mode.
		/// </summary>
		private void ReloadSelectedDevicesList()
		{
			m_SelectedDevicesList.Clear();

			foreach (DeviceData deviceData in m_DeviceDataList)
			{
				if (deviceData.IsSelected)
				{
					m_SelectedDevicesList.Add(deviceData);
				}
			}

			ReloadDeviceList();
		}

		private void ReloadDeviceList()
		{
			if (m_IsAdvancedMode)
			{
				if (m_SelectedDevicesList?.Count > 0)
				{
					// For some reason need to always force a refresh
					AvailableDevicesComboBox.ItemsSource = null;
					// Setting SelectedIndex to 0 raises SelectionChanged, which sets
					// SelectedDevice and so also refills the firmware combo box.
					AvailableDevicesComboBox.ItemsSource = m_SelectedDevicesList;
					AvailableDevicesComboBox.SelectedIndex = 0;
				}
				else if (m_SelectedDevicesList?.Count == 0)
				{
					AvailableDevicesComboBox.ItemsSource = null;
					AvailableDevicesComboBox.SelectedIndex = -1;
				}

				// With exactly one device, the device-picking controls are hidden and that device
				// is selected directly.
				if (m_DeviceDataList?.Count == 1)
				{
					SelectMultiDevicesLabel.Visibility = Visibility.Collapsed;
					SelectDevicesGrid.Visibility = Visibility.Collapsed;
					SelectDeviceLabel.Visibility = Visibility.Collapsed;
					AvailableDevicesComboBox.Visibility = Visibility.Collapsed;
					ArrowLabel.Visibility = Visibility.Collapsed;
					SelectedDevice = m_DeviceDataList[0];
				}
			}
			else
			{
				// In simple mode, the changelog shows one block per selected device, using that
				// device's SelectedFirmware.
				ChangeLogListLayout.Children.Clear();

				foreach (DeviceData deviceData in m_SelectedDevicesList)
				{
					AddChangeLogEntry(deviceData.Device, deviceData.SelectedFirmware);
				}
			}

			// The update button is enabled only while at least one device is selected.
			UpdateButton.IsEnabled = m_SelectedDevicesList.Count > 0;
		}

		private void ReloadFirmwareList()
		{
			if (SelectedDevice != null)
			{
				// FindIndex gives -1 when SelectedFirmware is null or not in the list, which
				// leaves the firmware combo box with no selection. Assigning SelectedIndex raises
				// that combo box's SelectionChanged, which redraws the changelog.
				int selectedIndex =  SelectedDevice.FirmwareDataList.FindIndex(x => x.Firmware == SelectedDevice.SelectedFirmware);
				AvailableFirmwareComboBox.ItemsSource = SelectedDevice.FirmwareDataList;
				AvailableFirmwareComboBox.SelectedIndex = selectedIndex;
			}
			else
			{
				AvailableFirmwareComboBox.ItemsSource = null;
				AvailableFirmwareComboBox.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Used on firmware selection changes: shows only the current device's chosen firmware, or
		/// nothing when either is null.
		/// </summary>
		private void ReloadChangeLogList()
		{
			ChangeLogListLayout.Children.Clear();

			if (m_SelectedDevice != null)
			{
				if (m_SelectedDevice.SelectedFirmware != null)
				{
					AddChangeLogEntry(m_SelectedDevice.Device, m_SelectedDevice.SelectedFirmware);
				}
			}
		}

		/// <summary>
		/// The title is built from three format resources: the version and the device name are each
		/// formatted first, then both are inserted into the title format. Each change line follows
		/// as its own TextBlock with an arrow prefix.
		/// </summary>
		private void AddChangeLogEntry(Device device, Firmware firmware)
		{
			if (device != null && firmware != null)
			{
				string releaseVersion = (string.Format(Properties.Resources.FirmwarePage_WhatsNew_0, firmware.Version));
				string releaseName = (string.Format(Properties.Resources.FirmwarePage_WhatsNew_1, device.Name));
				string releaseTitle = (string.Format(Properties.Resources.FirmwarePage_WhatsNew, releaseVersion, releaseName));

				Label titleLabel = new Label();
				titleLabel.Style = FindResource("WhatsNewLabelStyle") as Style;
				titleLabel.Content = releaseTitle;
				ChangeLogListLayout.Children.Add(titleLabel);

				foreach (string firmwareChange in firmware.Changes)
				{
					TextBlock changeLogTitle = new TextBlock();
					changeLogTitle.Text += (" ▸ " + firmwareChange);
					changeLogTitle.Style = FindResource("ChangeLogItemStyle") as Style;
					ChangeLogListLayout.Children.Add(changeLogTitle);
				}
			}
		}

		/// <summary>
		/// Sizes the checkbox grid to fit its width. Columns = min(4, child count, max(1,
		/// floor(width / widest) - 1)). For example, width 700, widest 150 and 5 checkboxes give
		/// floor(4.67) - 1 = 3 columns and 2 rows. Surplus column or row definitions are removed
		/// from the front, then every child is repositioned row by row.
		/// </summary>
		private void AdjustSelectedDevicesGrid()
		{
			if (SelectDevicesGrid.Children.Count == 0)
			{
				return;
			}

			double maxWidth = 0;
			foreach (UIElement uiElement in SelectDevicesGrid.Children)
			{
				// A child that has not been laid out yet reports zero width, so it is measured
				// here to get a usable width.
				if (uiElement.DesiredSize.Width == 0)
				{
					uiElement.Measure(SelectDevicesGrid.RenderSize);
				}

				maxWidth = Math.Max(maxWidth, uiElement.DesiredSize.Width);
			}

			int calculatedColumnCount = Math.Min(4, SelectDevicesGrid.Children.Count);
			int columnCount = Math.Min(calculatedColumnCount, Math.Max(1, (int)Math.Floor(SelectDevicesGrid.RenderSize.Width / maxWidth) - 1));

			if (columnCount != SelectDevicesGrid.ColumnDefinitions.Count)
			{
				int columnChange = columnCount - SelectDevicesGrid.ColumnDefinitions.Count;

				if (columnChange > 0)
				{
					for (int i = 0; i < columnChange; i++)
					{
						var colDef = new ColumnDefinition();
						colDef.Width = new GridLength(1.0, GridUnitType.Star);
						SelectDevicesGrid.ColumnDefinitions.Add(colDef);
					}
				}
				else
				{
					SelectDevicesGrid.ColumnDefinitions.RemoveRange(0, Math.Abs(columnChange));
				}
			}

			int rowCount = SelectDevicesGrid.Children.Count / columnCount;
			if (SelectDevicesGrid.Children.Count % columnCount != 0)
			{
				rowCount++;
			}

			if (rowCount != SelectDevicesGrid.RowDefinitions.Count)
			{
				int rowChange = rowCount - SelectDevicesGrid.RowDefinitions.Count;

				if (rowChange > 0)
				{
					for (int i = 0; i < rowChange; i++)
					{
						var rowDef = new RowDefinition();
						SelectDevicesGrid.RowDefinitions.Add(rowDef);
					}
				}
				else
				{
					SelectDevicesGrid.RowDefinitions.RemoveRange(0, Math.Abs(rowChange));
				}
			}

			int column = 0, row = 0;
			foreach (UIElement uiElement in SelectDevicesGrid.Children)
			{
				uiElement.SetValue(Grid.ColumnProperty, column);
				uiElement.SetValue(Grid.RowProperty, row);

				column++;
				column = column % columnCount;
				if (column == 0)
				{
					row++;
				}
			}
		}

		/// <summary>
		/// Per-device view state. The default firmware is the latest entry whose Status is exactly
		/// "stable", falling back to the whole list when there are none. The label switch below
		/// lowercases Status before matching.
		/// </summary>
		private class DeviceData
		{
			public string Name;
			public Device Device;
			public List<FirmwareData> FirmwareDataList;
			public Firmware SelectedFirmware;
			public bool IsSelected = true;

			public DeviceData(Device device)
			{
				Device = device;

				Name = device.Name;

				List<Firmware> validFirmware = device.FirmwareList.FindAll(item => item.Status == "stable");
				if (validFirmware.Count == 0)
				{
					validFirmware = device.FirmwareList;
				}
				SelectedFirmware = Utility.FindLatestFirmware(validFirmware);

				FirmwareDataList = new List<FirmwareData>(device.FirmwareList.Count);
				foreach (Firmware firmware in device.FirmwareList)
				{
					var fd = new FirmwareData(firmware);

					switch (firmware.Status.ToLower())
					{
						case "alpha":
							fd.Name += " (alpha)";
							break;
						case "beta":
							fd.Name += " (beta)";
							break;
						case "dev":
						case "develop":
							fd.Name += " (dev)";
							break;
						case "debug":
							fd.Name += " (debug)";
							break;
						default:
							break;
					}

					// The default firmware gets the current-release suffix; every other entry gets
					// its date in dd.MM.yyyy form.
					if (firmware == SelectedFirmware)
					{
						fd.Name += " " + Properties.Resources.FirmwarePage_CurrentReleaseSuffix;
					}
					else
					{
						fd.Name += string.Format(" ({0})", firmware.Date.ToString("dd.MM.yyyy"));
					}

					FirmwareDataList.Add(fd);
				}
				FirmwareDataList.TrimExcess();
				// Passing y before x reverses the order CompareVersions gives.
				FirmwareDataList.Sort((x, y) => Utility.CompareVersions(y.Firmware.Version, x.Firmware.Version));
			}

			public override string ToString() => Device.Name;
		}

		/// <summary>
		/// Pairs a firmware with its display label; ToString returns that label, which is what the
		/// combo box shows.
		/// </summary>
		private class FirmwareData
		{
			public string Name;
			public Firmware Firmware;

			public FirmwareData(Firmware firmware)
			{
				Name = firmware.Version;
				Firmware = firmware;
			}

			public override string ToString() => Name;
		}

		#region Events

		private void FirmwarePage_Loaded(object sender, RoutedEventArgs e)
		{
			// Going through the setter applies the simple-mode visibility and fills the changelog
			// once the controls are loaded.
			IsAdvancedMode = false;
		}

		private void MainLayout_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				AdjustSelectedDevicesGrid();
			}
		}

		private void AvailableDevicesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The index maps into m_SelectedDevicesList, because that list is the combo box's
			// ItemsSource.
			int index = (sender as ComboBox).SelectedIndex;
			if (index != -1)
			{
				SelectedDevice = m_SelectedDevicesList[index];
			}
			else
			{
				SelectedDevice = null;
			}
		}

		private void AvailableFirmwareComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int index = (sender as ComboBox).SelectedIndex;
			if (index != -1)
			{
				// The index maps into SelectedDevice.FirmwareDataList, which is the firmware combo
				// box's ItemsSource.
				SelectedDevice.SelectedFirmware = (SelectedDevice.FirmwareDataList[index])?.Firmware;
			}
			else if (SelectedDevice != null)
			{
				SelectedDevice.SelectedFirmware = null;
			}

			ReloadChangeLogList();
		}

		private void ShowAdvancedButton_Click(object sender, RoutedEventArgs e)
		{
			ShowAdvancedButton.Visibility = Visibility.Collapsed;
			IsAdvancedMode = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// Clear back stack
			while (NavigationService.CanGoBack)
			{
				NavigationService.GoBack();
				NavigationService.RemoveBackEntry();
			}
		}

		/// <summary>
		/// Builds one entry per selected device, pairing it with its chosen firmware's FileUrl. It
		/// navigates only when at least one entry was built.
		/// </summary>
		private void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			List<InstallationPage.DeviceFirmwareData> deviceFirmwareDataList =
				new List<InstallationPage.DeviceFirmwareData>(m_SelectedDevicesList.Count);

			foreach (DeviceData deviceData in m_SelectedDevicesList)
			{
				if (deviceData.IsSelected)
				{
					deviceFirmwareDataList.Add(new InstallationPage.DeviceFirmwareData(deviceData.Device, deviceData.SelectedFirmware.FileUrl));
				}
			}

			if (deviceFirmwareDataList.Count > 0)
			{
				InstallationPage installPage = new InstallationPage(deviceFirmwareDataList);
				NavigationService.Navigate(installPage);
			}
		}

		#endregion
	}
}
