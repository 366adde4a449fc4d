/*
 * Declares the client events twice: as delegates for AudioDevice's events, and as a COM dispatch
 * interface whose DispIds 1 to 5 fix each event's dispatch number. Flags travel as int, not bool.
 */
using System.Runtime.InteropServices;

namespace IpPbx.Client.AudioDevices.SDK
{
	public delegate void OnHookEventHandler(int hookOff, AudioMode am);
	public delegate void OnMuteEventHandler(int muted);
	public delegate void OnDetachedEventHandler();
	public delegate void OnRejectCallEventHandler();
	public delegate void OnAudioEnabledEventHandler(int enabled);

	/// <summary>
	/// The events an audio device sends to the client.
	/// </summary>
	[ComVisible(true)]
	[Guid("1A0C69BF-A9F4-4C01-B91B-92AD897AE545")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _IAudioDeviceEvents
	{
		[DispId(1)]
		void OnHook(int hookOff, AudioMode am);

		[DispId(2)]
		void OnMute(int muted);

		[DispId(3)]
		void OnDetached();

		[DispId(4)]
		void OnRejectCall();

		[DispId(5)]
		void OnAudioEnabled(int enabled);
	}
}
