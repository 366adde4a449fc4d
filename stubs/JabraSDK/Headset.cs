// Stand-in for a Jabra headset: its identity and capabilities are set by whoever plays the
// device, the Set... calls leave their state readable, and RaiseStateChanged reports a state
// change as the headset would.
using System;

namespace JabraSDK
{
	public class Headset : IDevice, IBluetoothAdapter
	{
		public event EventHandler<StateChangeEventArgs> StateChanged;

		public event EventHandler<LeftEarbudStatusEventArgs> LeftEarbudStatus
		{
			add { }
			remove { }
		}

		public string Name { get; set; }

		public string AudioDeviceName { get; set; }

		public ushort ProductId { get; set; }

		public string FirmwareVersion { get; set; }

		public string ParentInstanceId { get; set; }

		public string GetConnectedDeviceName { get; set; }

		public bool IsCallerIdSupported { get; set; }

		public bool IsAudioLinkSupported { get; set; }

		public bool IsGnHidStdHidSupported { get; set; }

		public bool HookOff { get; private set; }

		public bool Ringing { get; private set; }

		public bool MicrophoneMuted { get; private set; }

		public bool AudioLinkOpen { get; private set; }

		public string CallerId { get; private set; }

		public HidState? HidWorkingState { get; private set; }

		public void SetCallerId(string callerId)
		{
			CallerId = callerId;
		}

		public void SetRinger(bool ringing)
		{
			Ringing = ringing;
		}

		public void SetHookState(bool hookOff)
		{
			HookOff = hookOff;
		}

		public void SetMicrophoneMuted(bool muted)
		{
			MicrophoneMuted = muted;
		}

		public void SetAudioLinkState(bool open)
		{
			AudioLinkOpen = open;
		}

		public void SetHidWorkingState(HidState state)
		{
			HidWorkingState = state;
		}

		public void RaiseStateChanged(StateId state, bool value)
		{
			StateChanged?.Invoke(this, new StateChangeEventArgs(state, value));
		}
	}
}
