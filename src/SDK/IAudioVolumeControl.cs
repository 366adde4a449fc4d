using System;

namespace IpPbx.Client.AudioDevices.SDK
{
	/// <summary>
	/// A sound device of the system as the client knows it.
	/// </summary>
	public interface IAudioVolumeControl
	{
		Guid GUID { get; }

		/// <summary>
		/// The audio endpoint id.
		/// </summary>
		string ModuleName { get; }

		string FriendlyName { get; }

		ushort Volume { get; set; }
	}
}
