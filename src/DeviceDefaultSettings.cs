/*
 * Holds one model's default volumes, keyed by the pair of audio mode and sound channel. Setting a
 * pair again overwrites it, and GetDefaultVolume reports whether the pair was set, giving 0 when
 * it was not.
 */
using System.Collections.Generic;
using IpPbx.Client.AudioDevices.SDK;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// The default settings of one device model.
	/// </summary>
	public class DeviceDefaultSettings
	{
		private readonly Dictionary<KeyValuePair<AudioMode, SoundChannel>, ushort> defaultVolumes = new Dictionary<KeyValuePair<AudioMode, SoundChannel>, ushort>();

		public string FriendlyName { get; set; }

		public void SetDefaultVolume(AudioMode am, SoundChannel sc, ushort volume)
		{
			defaultVolumes[new KeyValuePair<AudioMode, SoundChannel>(am, sc)] = volume;
		}

		public bool GetDefaultVolume(AudioMode am, SoundChannel sc, out ushort volume)
		{
			return defaultVolumes.TryGetValue(new KeyValuePair<AudioMode, SoundChannel>(am, sc), out volume);
		}
	}
}
