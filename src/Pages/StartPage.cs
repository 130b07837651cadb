/*
 * Start screen that confirms the update service is reachable, downloads the shared device list
 * held by Utility.Instance, and shows one button per distinctly named device. After the page loads
 * and a short delay, StartCheckingProcedure runs on the UI thread. If no list exists yet, it runs
 * CheckConnection on a background task, and every UI change from there is sent back through the
 * Dispatcher. RefreshDevicesList clears the shared list and runs the whole check again. The button
 * grid is re-laid out whenever its width changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FirmwareUpdater.Controls;
using FirmwareUpdater.Windows;

namespace FirmwareUpdater.Pages
{
	/// <summary>
	/// Interaction logic for StartPage.xaml
	/// </summary>
	public partial class StartPage : Page
	{
		#region Constructor

		public StartPage()
		{
			InitializeComponent();

			Loaded += StartPage_Loaded;

			// The error layout's refresh button reruns the full check.
			ErrorButtonRefresh.Click += (sender, e) => StartCheckingProcedure();
			DeviceListLayout.SizeChanged += MainLayout_SizeChanged;
		}

		#endregion

		private void MainLayout_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				Adjust_DeviceListLayout();
			}
		}

		private void StartPage_Loaded(object sender, RoutedEventArgs e)
		{
			// Delay a little to allow page animation to finish
			Task.Delay(500).ContinueWith(t => this.Dispatcher.Invoke(StartCheckingProcedure));
		}

		/// <summary>
		/// Does nothing when a device list is already loaded. Otherwise it shows the checking state
		/// and moves the network work off the UI thread.
		/// </summary>
		private void StartCheckingProcedure()
		{
			if (Utility.Instance.DevicesList == null || Utility.Instance.DevicesList.Count == 0)
			{
				ErrorLayout.Visibility = Visibility.Collapsed;
				CheckConnectionLayout.Visibility = Visibility.Visible;
				CheckConnectionLabel.Text = Properties.Resources.StartPage_CheckingConnection;
				NoDeviceLabel.Visibility = Visibility.Collapsed;

				Task.Run(() => CheckConnection());
			}
		}

		private void CheckConnection()
		{
			// Retry up to 5 times
			int retryCount = 0;
			bool connected = false;
			// Makes up to five attempts, sleeping 2000 ms after each failure, including the last.
			// If every attempt fails, that is five probes plus 10 seconds of sleep.
			while (!connected && retryCount < 5)
			{
				connected = WebService.CheckConnection("https://updates.example", 3000);

				if (!connected)
				{
					Thread.Sleep(2000);
				}

				retryCount++;
			}

			// On check connection fail
			Action onFail = () =>
			{
				// Runs on the UI thread: hides the checking indicator, shows the error layout with
				// its refresh button, and shows an error dialog.
				CheckConnectionLayout.Visibility = Visibility.Collapsed;
				ErrorLayout.Visibility = Visibility.Visible;
				MessageDialogBox.Show(Properties.Resources.MsgBox_ConnectionError, MessageDialogBox.MessageBoxType.Error);
			};

			if (connected)
			{
				try
				{
					// This code runs on a background thread, so the label must be updated through
					// the Dispatcher.
					this.Dispatcher.Invoke(() => CheckConnectionLabel.Text = "Downloading devices list…");

					// Download devices list
					Utility.Instance.UpdateDevicesList();

					// Devices list, or none, when UpdateDevicesList() did not throw
					Action callback = () =>
					{
						// Runs on the UI thread once the download returns without throwing, even
						// if the list turns out empty; RefreshLayout then shows either the buttons
						// or the no-device label.
						CheckConnectionLayout.Visibility = Visibility.Collapsed;
						ErrorLayout.Visibility = Visibility.Collapsed;
						NoDeviceLabel.Visibility = Visibility.Collapsed;
						RefreshLayout();
					};

					this.Dispatcher.InvokeIfNecessary(callback);
				}
				catch // Fail to parse device content
				{
					// Any exception from the download leads to the same failure UI as a failed
					// connection.
					this.Dispatcher.InvokeIfNecessary(onFail);
				}
			}
			else // Fail to connect
			{
				this.Dispatcher.InvokeIfNecessary(onFail);
			}
		}

		private void RefreshLayout()
		{
			// Update list
			DeviceListLayout.Children.Clear();
			// Duplicates are skipped by Name, so the first element with a given name gets the
			// button.
			if (Utility.Instance.DevicesList?.Count > 0)
			{
				// Devices
				NoDeviceLabel.Visibility = Visibility.Collapsed;

				List<string> addedDevices = new List<string>();
				foreach (DeviceElement deviceElement in Utility.Instance.DevicesList)
				{
					if (!addedDevices.Contains(deviceElement.Name))
					{
						addedDevices.Add(deviceElement.Name);

						var btn = new DeviceButton(deviceElement);
						// Each button captures its own deviceElement and opens the instruction
						// page for it.
						btn.MouseUp += (sender, e) => { NavigationService.Navigate(new InstructionPage(deviceElement)); };
						DeviceListLayout.Children.Add(btn);
					}
				}

				Adjust_DeviceListLayout();
			}
			else
			{
				// No device
				NoDeviceLabel.Visibility = Visibility.Visible;
			}
		}

		// Adjust Device list dynamically
		private void Adjust_DeviceListLayout()
		{
			// No device
			if (DeviceListLayout.Children.Count == 0)
			{
				return;
			}

			// Each button's width is padded by a 48 margin. Columns = min(7, button count, max(1,
			// floor(width / padded widest))). For example, width 1000 and widest 152 give 1000 /
			// 200 = 5 columns, and 12 buttons fill 3 rows.
			double maxWidth = 0;
			foreach (UIElement uiElement in DeviceListLayout.Children)
			{
				if (uiElement.DesiredSize.Width == 0)
				{
					uiElement.Measure(DeviceListLayout.RenderSize);
				}

				maxWidth = Math.Max(maxWidth, uiElement.DesiredSize.Width);
			}

			double gridMargin = 48;
			maxWidth += gridMargin;

			const int c_ColumnMax = 7;
			int calculatedColumnCount = Math.Min(c_ColumnMax, DeviceListLayout.Children.Count);
			int columnCount = Math.Min(calculatedColumnCount, Math.Max(1, (int)Math.Floor(DeviceListLayout.RenderSize.Width / maxWidth)));

			if (columnCount != DeviceListLayout.ColumnDefinitions.Count)
			{
				int columnChange = columnCount - DeviceListLayout.ColumnDefinitions.Count;

				if (columnChange > 0)
				{
					for (int i = 0; i < columnChange; i++)
					{
						var colDef = new ColumnDefinition();
						colDef.Width = new GridLength(1.0, GridUnitType.Star);
						DeviceListLayout.ColumnDefinitions.Add(colDef);
					}
				}
				else
				{
					DeviceListLayout.ColumnDefinitions.RemoveRange(0, Math.Abs(columnChange));
				}
			}

			int rowCount = DeviceListLayout.Children.Count / columnCount;
			if (DeviceListLayout.Children.Count % columnCount != 0)
			{
				rowCount++;
			}

			if (rowCount != DeviceListLayout.RowDefinitions.Count)
			{
				int rowChange = rowCount - DeviceListLayout.RowDefinitions.Count;

				if (rowChange > 0)
				{
					for (int i = 0; i < rowChange; i++)
					{
						var rowDef = new RowDefinition();
						DeviceListLayout.RowDefinitions.Add(rowDef);
					}
				}
				else
				{
					DeviceListLayout.RowDefinitions.RemoveRange(0, Math.Abs(rowChange));
				}
			}

			int column = 0, row = 0;
			foreach (UIElement uiElement in DeviceListLayout.Children)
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
		/// Clearing the shared list first makes StartCheckingProcedure download again.
		/// RefreshLayout empties the grid and shows the no-device label in the meantime.
		/// </summary>
		public void RefreshDevicesList()
		{
			Utility.Instance.DevicesList?.Clear();
			RefreshLayout();
			StartCheckingProcedure();
		}
	}
}
