// Stand-in for the Jabra SDK's device service: it reports headsets added and removed and their
// translated button input, and lets a program play the USB bus and the headset's user.
using System;

namespace JabraSDK
{
	public class DeviceService
	{
		public event EventHandler<IDevice> DeviceAdded;

		public event EventHandler<IDevice> DeviceRemoved;

		public event EventHandler<ButtonInputEventArgs> TranslatedButtonInput;

		public void AddDevice(IDevice device)
		{
			DeviceAdded?.Invoke(this, device);
		}

		public void RemoveDevice(IDevice device)
		{
			DeviceRemoved?.Invoke(this, device);
		}

		public void PressButton(IDevice device, ButtonId button, bool? value)
		{
			TranslatedButtonInput?.Invoke(device, new ButtonInputEventArgs(button, value));
		}
	}
}
