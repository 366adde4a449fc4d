using System;

namespace IpPbx.Client.AudioDevices.SDK
{
	public enum AudioMode
	{
		IP_PBX_AUDIO_MODE_HEADSET = 0,
		IP_PBX_AUDIO_MODE_HANDFREE = 1
	}

	/// <summary>
	/// One bit per AudioMode: the bit of a mode is 1 shifted left by the mode's value.
	/// </summary>
	[Flags]
	public enum AudioModeField
	{
		IP_PBX_AUDIO_MODE_FIELD_HEADSET = 1 << (int)AudioMode.IP_PBX_AUDIO_MODE_HEADSET,
		IP_PBX_AUDIO_MODE_FIELD_HANDFREE = 1 << (int)AudioMode.IP_PBX_AUDIO_MODE_HANDFREE
	}

	public enum SoundChannel
	{
		IP_PBX_SOUND_CHANNEL_INPUT,
		IP_PBX_SOUND_CHANNEL_OUTPUT,
		IP_PBX_SOUND_CHANNEL_SPEAKER,
		IP_PBX_SOUND_CHANNEL_RINGER
	}
}
