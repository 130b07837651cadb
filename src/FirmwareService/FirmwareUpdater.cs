using System;
using System.IO.Compression;
using FirmwareUpdater.Windows;

namespace FirmwareUpdater.FirmwareService
{
	public delegate void DeviceFoundEventHandler(object sender, DeviceFoundEventArgs e);
	public delegate void FirmwareUpdateProgressEventHandler(object sender, FirmwareUpdateProgressEventArgs e);
	public delegate void FirmwareUpdateDoneEventHandler(object sender, FirmwareUpdateDoneEventArgs e);

	/// <summary>
	/// Represents the event arguments for when a device is found, and passes along the number of devices found.
	/// </summary>
	public class DeviceFoundEventArgs : EventArgs
	{
		public DeviceFoundEventArgs(int deviceCount)
		{
			DevicesCount = deviceCount;
		}

		/// <summary>
		/// Number of devices found.
		/// </summary>
		public int DevicesCount { get; }
	}

	/// <summary>
	/// Represents the firmware update process.
	/// </summary>
	public class FirmwareUpdateProgressEventArgs : EventArgs
	{
		public FirmwareUpdateProgressEventArgs(DeviceEntry deviceEntry, float percentage, string message, bool failed)
		{
			Device = deviceEntry;
			Percentage = percentage;
			Message = message;
			Failed = failed;
		}

		public FirmwareUpdateProgressEventArgs(DeviceEntry deviceEntry, string message, bool failed)
			: this(deviceEntry, 0f, message, failed)
		{
		}

		public FirmwareUpdateProgressEventArgs(DeviceEntry deviceEntry, string message)
			: this(deviceEntry, 0f, message, false)
		{
		}

		public FirmwareUpdateProgressEventArgs(DeviceEntry deviceEntry, float percentage, string message)
			: this(deviceEntry, percentage, message, false)
		{
		}

		/// <summary>
		/// Device being updated.
		/// </summary>
		public DeviceEntry Device { get; }

		/// <summary>
		/// Progress of the firmware update.
		/// </summary>
		public float Percentage { get; }

		/// <summary>
		/// Progress message.
		/// </summary>
		public string Message { get; }

		public bool Failed { get; }
	}

	/// <summary>
	/// Represents when update for firmware is done
	/// </summary>
	public class FirmwareUpdateDoneEventArgs : EventArgs
	{
		public FirmwareUpdateDoneEventArgs(DeviceEntry deviceEntry)
		{
			Device = deviceEntry;
		}

		/// <summary>
		/// Done firmware update for one device.
		/// </summary>
		public DeviceEntry Device { get; }
	}
}
