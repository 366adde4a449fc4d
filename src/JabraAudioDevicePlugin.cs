/*
 * Keeps one JabraGenericAudioDevice per headset that the device service reports. The constructor
 * subscribes to the service's added, removed and button events. Each added headset gets a new
 * device, which is stored under the headset and announced through DeviceAttached. Button input
 * goes to the device stored for the sending headset, and removal takes the device out, signals
 * detach and disposes it. The map is only read or changed under the lock, while calls into devices
 * and the event run outside it. Dispose unsubscribes first, then disposes each device still held
 * without signalling detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JabraSDK;

namespace IpPbx.Client.Devices.Audio.Plugins
{
	/// <summary>
	/// The class the client loads: it makes a JabraGenericAudioDevice for each headset that the
	/// SDK's device service reports, hands it to the client through DeviceAttached, passes it the
	/// headset's button input and detaches it when the headset is removed.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("A9051B77-EBDB-4BD3-9C8D-4BFD27BFFDF4")]
	[ComVisible(true)]
	public class JabraAudioDevicePlugin : IDisposable
	{
		private readonly object devicesSyncObject = new object();

		private readonly Dictionary<IDevice, JabraGenericAudioDevice> devices = new Dictionary<IDevice, JabraGenericAudioDevice>();

		private readonly DeviceService deviceService;

		public JabraAudioDevicePlugin(DeviceService aDeviceService)
		{
			deviceService = aDeviceService;
			deviceService.DeviceAdded += HandleDeviceAdded;
			deviceService.DeviceRemoved += HandleDeviceRemoved;
			deviceService.TranslatedButtonInput += HandleTranslatedButtonInput;
		}

		public event Action<AudioDevice> DeviceAttached;

		public void Dispose()
		{
			deviceService.DeviceAdded -= HandleDeviceAdded;
			deviceService.DeviceRemoved -= HandleDeviceRemoved;
			deviceService.TranslatedButtonInput -= HandleTranslatedButtonInput;

			List<JabraGenericAudioDevice> heldDevices;
			lock (devicesSyncObject)
			{
				heldDevices = devices.Values.ToList();
				devices.Clear();
			}
			// Disposed outside the lock, after the map is already cleared.
			heldDevices.ForEach(d => d.Dispose());
		}

		private void HandleDeviceAdded(object sender, IDevice aDevice)
		{
			var audioDevice = new JabraGenericAudioDevice(aDevice);
			lock (devicesSyncObject)
			{
				// Adding the same headset again replaces the stored device without disposing the
				// earlier one.
				devices[aDevice] = audioDevice;
			}
			DeviceAttached?.Invoke(audioDevice);
		}

		private void HandleDeviceRemoved(object sender, IDevice aDevice)
		{
			JabraGenericAudioDevice audioDevice;
			lock (devicesSyncObject)
			{
				// A headset that is not held, such as one already removed, is ignored.
				if (!devices.TryGetValue(aDevice, out audioDevice))
					return;
				devices.Remove(aDevice);
			}
			audioDevice.SignalDetachEvent();
			audioDevice.Dispose();
		}

		private void HandleTranslatedButtonInput(object sender, ButtonInputEventArgs buttonInputEventArgs)
		{
			// The service passes the headset as sender; any other sender, or a headset that is not
			// held, drops the input.
			var aDevice = sender as IDevice;
			JabraGenericAudioDevice audioDevice;
			lock (devicesSyncObject)
			{
				if (aDevice == null || !devices.TryGetValue(aDevice, out audioDevice))
					return;
			}
			audioDevice.SignalTranslatedButtonInputEvent(sender, buttonInputEventArgs);
		}
	}
}
