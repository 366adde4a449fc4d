using System;
using IpPbx.Client.AudioDevices.SDK;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// The client's view of the device state. The properties hold what the client last set; the
	/// Set... methods take the device's reports and raise an event only for a report that differs
	/// from that state, so echoes of the client's own commands are not sent back to it.
	/// </summary>
	public class CLMGRDeviceStateProxy
	{
		public event Action<bool, AudioMode> OnHook;

		public event Action<bool> OnMuted;

		public bool HookedOff { get; set; }

		public bool AudioLinkOpen { get; set; }

		public bool Muted { get; set; }

		public void SetHookedOff(bool hookedOff, AudioMode am)
		{
			if (HookedOff == hookedOff)
				return;

			HookedOff = hookedOff;
			OnHook?.Invoke(hookedOff, am);
		}

		public void SetAudioLink(bool open, AudioMode am)
		{
			if (AudioLinkOpen == open)
				return;

			// An opened audio link is off hook to the client.
			AudioLinkOpen = open;
			HookedOff = open;
			OnHook?.Invoke(open, am);
		}

		public void SetMuted(bool muted)
		{
			if (Muted == muted)
				return;

			Muted = muted;
			OnMuted?.Invoke(muted);
		}
	}
}
