// Stand-in for the Jabra .NET SDK, which no package registry serves: only the members that the
// plug-in calls, written from those calls.
using System;

namespace JabraSDK
{
	public enum ButtonId
	{
		Hook,
		USBSpeakAll,
		Mute,
		Flash,
		ConnectionChanged
	}

	public enum StateId
	{
		AudioActive,
		DeviceConnection,
		AudioLink,
		Hook,
		BatteryCritical
	}

	public enum HidState
	{
		Advanced
	}

	public class ButtonInputEventArgs : EventArgs
	{
		public ButtonInputEventArgs(ButtonId button, bool? value)
		{
			Button = button;
			Value = value;
		}

		public ButtonId Button { get; }

		public bool? Value { get; }
	}

	public class StateChangeEventArgs : EventArgs
	{
		public StateChangeEventArgs(StateId state, bool value)
		{
			State = state;
			Value = value;
		}

		public StateId State { get; }

		public bool Value { get; }
	}

	public class LeftEarbudStatusEventArgs : EventArgs
	{
		public bool Value { get; }
	}

	public interface IBluetoothAdapter
	{
		string GetConnectedDeviceName { get; }
	}

	public interface IDevice
	{
		string Name { get; }

		string AudioDeviceName { get; }

		ushort ProductId { get; }

		string FirmwareVersion { get; }

		string ParentInstanceId { get; }

		bool IsCallerIdSupported { get; }

		bool IsAudioLinkSupported { get; }

		bool IsGnHidStdHidSupported { get; }

		event EventHandler<StateChangeEventArgs> StateChanged;

		event EventHandler<LeftEarbudStatusEventArgs> LeftEarbudStatus;

		void SetCallerId(string callerId);

		void SetRinger(bool ringing);

		void SetHookState(bool hookOff);

		void SetMicrophoneMuted(bool muted);

		void SetAudioLinkState(bool open);

		void SetHidWorkingState(HidState state);
	}
}
