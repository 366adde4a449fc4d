/*
 * Holds what every client audio device shares: the five client events, raised by subclasses
 * through the Fire helpers, the capture and playback lists that the client assigns, and volume
 * routing. SetVolume picks, for input, the first capture device that the subclass's
 * IsChannelUsedByDevice claims, and for output the first such playback device. It then sets that
 * device's Volume; other channels, or lists with no claimed entry, change nothing. Dispose follows
 * the usual pattern, leaving Dispose(bool) for subclasses. The trace helpers pass messages to
 * AudioDeviceTracer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Client.AudioDevices.SDK;

namespace IpPbx.Client.Devices.Audio
{
	/// <summary>
	/// Base of the client's audio devices. The client hands each device the system's sound devices
	/// and listens to the events named after _IAudioDeviceEvents.
	/// </summary>
	public abstract class AudioDevice : IDisposable
	{
		public event OnHookEventHandler OnHook;

		public event OnMuteEventHandler OnMute;

		public event OnDetachedEventHandler OnDetached;

		public event OnRejectCallEventHandler OnRejectCall;

		public event OnAudioEnabledEventHandler OnAudioEnabled;

		/// <summary>
		/// The client may replace either list; the list it assigns is shared rather than copied, so
		/// later changes to it are seen here.
		/// </summary>
		public List<IAudioVolumeControl> CaptureDevices { get; set; } = new List<IAudioVolumeControl>();

		public List<IAudioVolumeControl> PlaybackDevices { get; set; } = new List<IAudioVolumeControl>();

		public abstract string FirmwareVersion { get; }

		public abstract uint ProductID { get; }

		public abstract AudioModeField PreferredAudioModes { get; }

		public abstract AudioModeField SupportedAudioModes { get; }

		public abstract string FriendlyName { get; }

		public abstract void SetDisplayCallerInfo(string bstrCallerInfo);

		public abstract void SetHookedOff(bool hookedOff);

		public abstract void SetAudioLink(bool open);

		public abstract void SetMuted(bool muted);

		public abstract UInt16 GetDefaultVolume(AudioMode am, SoundChannel sc);

		public abstract bool IsSoundChannelSupported(AudioMode am, SoundChannel sc);

		public abstract String GetSoundChannelID(SoundChannel sc);

		public abstract void SetRinger(bool ringing, bool isRingingDevice);

		public abstract bool IsChannelUsedByDevice(IAudioVolumeControl ctrl);

		public virtual void SetVolume(SoundChannel sc, ushort volume)
		{
			IAudioVolumeControl volumeControl = null;
			if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_INPUT)
				volumeControl = GetCaptureDeviceDescription();
			else if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT)
				volumeControl = GetSpeakerDeviceDescription();

			if (volumeControl != null)
				volumeControl.Volume = volume;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty here, so only subclasses that override it release anything.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		protected IAudioVolumeControl GetCaptureDeviceDescription()
		{
			// Null when the list is empty or no entry is claimed, in which case SetVolume does
			// nothing.
			return CaptureDevices.FirstOrDefault(IsChannelUsedByDevice);
		}

		protected IAudioVolumeControl GetSpeakerDeviceDescription()
		{
			return PlaybackDevices.FirstOrDefault(IsChannelUsedByDevice);
		}

		protected bool IsAudiomodeSupported(AudioMode am)
		{
			// A mode's bit is 1 shifted by the mode's value. Hand-free, value 1, tests bit 2, so a
			// device supporting only the headset field, 1, gives 1 & 2 = 0 and false.
			return (SupportedAudioModes & (AudioModeField)(1 << (int)am)) != 0;
		}

		protected static string FormatGuidForLineMgr(Guid guid)
		{
			// Braced GUID with hyphens, in upper case.
			return guid.ToString("B").ToUpperInvariant();
		}

		protected void FireOnHook(int hookOff, AudioMode am)
		{
			OnHook?.Invoke(hookOff, am);
		}

		protected void FireOnMute(int muted)
		{
			OnMute?.Invoke(muted);
		}

		protected void FireOnDetached()
		{
			OnDetached?.Invoke();
		}

		protected void FireOnRejectCall()
		{
			OnRejectCall?.Invoke();
		}

		protected void FireOnAudioEnabled(int enabled)
		{
			OnAudioEnabled?.Invoke(enabled);
		}

		protected void Trace(string message)
		{
			AudioDeviceTracer.Trace(message, AudioDeviceTracer.TraceType.Info);
		}

		protected void TraceException(Exception e)
		{
			AudioDeviceTracer.TraceException(e);
		}

		protected void HandleGeneralException(Exception e)
		{
			TraceException(e);
		}
	}
}
