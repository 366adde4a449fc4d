// Example host: it plays the client's part for the plug-in, with the stand-in device service as
// the USB bus and the headset's user. One command a line from standard input, until quit.
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Client.AudioDevices.SDK;
using IpPbx.Client.Devices.Audio;
using IpPbx.Client.Devices.Audio.Plugins;
using JabraSDK;

namespace JabraExample
{
	/// <summary>
	/// A sound device that the host makes up for the capture and playback commands. Each instance
	/// gets a new GUID, and ModuleName puts a fixed prefix before that GUID in braces.
	/// </summary>
	internal class SoundDevice : IAudioVolumeControl
	{
		public SoundDevice(string friendlyName)
		{
			FriendlyName = friendlyName;
		}

		public Guid GUID { get; } = Guid.NewGuid();

		public string ModuleName
		{
			get { return "{0.0.0.00000000}." + GUID.ToString("B"); }
		}

		public string FriendlyName { get; }

		public ushort Volume { get; set; }
	}

	internal static class Program
	{
		private const string Usage = @"commands:
  attach <product id> <name> [<connected bluetooth name>]
  unplug
  press hook|speakall|mute|flash|connection on|off
  state audioactive|audiolink|hook on|off
  hook|link|mute|ring|focus on|off
  caller <text>
  info
  capture|playback <friendly name>
  channel input|output|speaker|ringer [<volume>]
  quit";

		/// <summary>
		/// Maps the word after press to the button that the device service reports; an unknown word
		/// makes the command fail.
		/// </summary>
		private static readonly Dictionary<string, ButtonId> Buttons = new Dictionary<string, ButtonId>
		{
			{ "hook", ButtonId.Hook }, { "speakall", ButtonId.USBSpeakAll }, { "mute", ButtonId.Mute },
			{ "flash", ButtonId.Flash }, { "connection", ButtonId.ConnectionChanged }
		};

		private static readonly Dictionary<string, StateId> States = new Dictionary<string, StateId>
		{
			{ "audioactive", StateId.AudioActive }, { "audiolink", StateId.AudioLink }, { "hook", StateId.Hook }
		};

		private static readonly Dictionary<string, SoundChannel> Channels = new Dictionary<string, SoundChannel>
		{
			{ "input", SoundChannel.IP_PBX_SOUND_CHANNEL_INPUT }, { "output", SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT },
			{ "speaker", SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER }, { "ringer", SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER }
		};

		/// <summary>
		/// Both lists are handed by reference to each attached device in Attach, so the device also
		/// sees sound devices added later.
		/// </summary>
		private static readonly List<IAudioVolumeControl> CaptureDevices = new List<IAudioVolumeControl>();

		private static readonly List<IAudioVolumeControl> PlaybackDevices = new List<IAudioVolumeControl>();

		private static readonly DeviceService Service = new DeviceService();

		/// <summary>
		/// Set by attach and cleared by unplug; while it is null, every command except attach,
		/// capture and playback fails.
		/// </summary>
		private static Headset headset;

		/// <summary>
		/// The device attached last. Unplug leaves it set, but the switch that uses it is only
		/// reached while headset is set.
		/// </summary>
		private static JabraGenericAudioDevice device;

		private static void Main()
		{
			// The plug-in subscribes to Service when it is built. Leaving the using block, at quit
			// or at the end of input, unsubscribes it and disposes each device it still holds.
			using (var plugin = new JabraAudioDevicePlugin(Service))
			{
				// Must be hooked before the first attach command, because adding a headset raises
				// DeviceAdded at once and the plug-in announces the device from inside that call.
				plugin.DeviceAttached += Attach;
				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				{
					// A null separator splits on any whitespace and drops empty entries, so "
					// mute   on" gives the two words mute and on.
					var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (!Run(words))
						Console.WriteLine(Usage);
					else if (headset != null)
						Console.WriteLine("headset: hook {0}, ringer {1}, mute {2}, audio link {3}, caller id \"{4}\"",
							OnOff(headset.HookOff), OnOff(headset.Ringing), OnOff(headset.MicrophoneMuted), OnOff(headset.AudioLinkOpen), headset.CallerId);
				}
			}
		}

		private static string OnOff(bool value)
		{
			return value ? "on" : "off";
		}

		/// <summary>
		/// The plug-in only announces devices that it builds as JabraGenericAudioDevice, so the
		/// cast holds; the device's own lists are replaced by the host's.
		/// </summary>
		private static void Attach(AudioDevice audioDevice)
		{
			device = (JabraGenericAudioDevice)audioDevice;
			device.CaptureDevices = CaptureDevices;
			device.PlaybackDevices = PlaybackDevices;
			device.OnHook += (hookOff, am) => Console.WriteLine("OnHook {0} {1}", hookOff, am);
			device.OnMute += muted => Console.WriteLine("OnMute {0}", muted);
			device.OnDetached += () => Console.WriteLine("OnDetached");
			device.OnRejectCall += () => Console.WriteLine("OnRejectCall");
			device.OnAudioEnabled += enabled => Console.WriteLine("OnAudioEnabled {0}", enabled);
			Console.WriteLine("attached: {0}", device.FriendlyName);
		}

		private static bool Run(string[] words)
		{
			if (words.Length == 0)
				return false;

			var rest = String.Join(" ", words.Skip(1));
			// Only an exact last word "on" counts as on, so "hook off" and "caller Bob" both leave
			// isOn false.
			var isOn = words.Last() == "on";
			// Needs a word before on or off, so a line that is just "on" is not an on/off command.
			var hasOnOff = words.Length > 1 && (isOn || words.Last() == "off");
			ushort number;
			// The product id must parse as a ushort, 0 to 65535, and the name is a single word
			// used as both names. Any further words make up the connected Bluetooth name, which is
			// an empty string when there are none.
			if (words[0] == "attach" && words.Length > 2 && UInt16.TryParse(words[1], out number))
			{
				headset = new Headset { ProductId = number, Name = words[2], AudioDeviceName = words[2], FirmwareVersion = "1.0",
					GetConnectedDeviceName = String.Join(" ", words.Skip(3)), IsCallerIdSupported = true, IsAudioLinkSupported = true };
				Service.AddDevice(headset);
				return true;
			}
			if ((words[0] == "capture" || words[0] == "playback") && rest.Length > 0)
			{
				var soundDevice = new SoundDevice(rest);
				(words[0] == "capture" ? CaptureDevices : PlaybackDevices).Add(soundDevice);
				Console.WriteLine("claimed by the headset: {0}", device != null && device.IsChannelUsedByDevice(soundDevice));
				return true;
			}
			// The on/off commands fail unless their last word is on or off; for example, "mute
			// yes" prints the usage.
			if (headset == null || (!hasOnOff && new[] { "press", "state", "hook", "link", "mute", "ring", "focus" }.Contains(words[0])))
				return false;

			switch (words[0])
			{
				case "unplug":
					// The plug-in then signals detach on the device and disposes it.
					Service.RemoveDevice(headset);
					headset = null;
					return true;
				case "press":
					if (!Buttons.ContainsKey(words[1]))
						return false;
					// The headset is passed as the sender, which is how the plug-in finds the
					// device to hand the press to.
					Service.PressButton(headset, Buttons[words[1]], isOn);
					return true;
				case "state":
					if (!States.ContainsKey(words[1]))
						return false;
					headset.RaiseStateChanged(States[words[1]], isOn);
					return true;
				case "hook":
					device.SetHookedOff(isOn);
					return true;
				case "link":
					device.SetAudioLink(isOn);
					return true;
				case "mute":
					device.SetMuted(isOn);
					return true;
				case "ring":
					device.SetRinger(isOn, true);
					return true;
				case "focus":
					device.IsInFocus = isOn;
					return true;
				case "caller":
					device.SetDisplayCallerInfo(rest);
					return true;
				case "info":
					Console.WriteLine("FriendlyName: {0}, ProductID: {1}, FirmwareVersion: {2}, audio modes: {3} (preferred: {4})",
						device.FriendlyName, device.ProductID, device.FirmwareVersion, device.SupportedAudioModes, device.PreferredAudioModes);
					return true;
				case "channel":
					SoundChannel channel;
					if (words.Length < 2 || !Channels.TryGetValue(words[1], out channel))
						return false;
					// A missing, non-numeric or too large volume is skipped, and the channel is
					// still reported.
					if (words.Length > 2 && UInt16.TryParse(words[2], out number))
						device.SetVolume(channel, number);
					Console.WriteLine("supported: {0}, id: {1}, default volume: {2}", device.IsSoundChannelSupported(device.DefaultFormFactor, channel),
						device.GetSoundChannelID(channel), device.GetDefaultVolume(device.DefaultFormFactor, channel));
					CaptureDevices.Concat(PlaybackDevices).ToList().ForEach(s => Console.WriteLine("  {0} {1}: volume {2}", s.FriendlyName, s.GUID.ToString("B").ToUpperInvariant(), s.Volume));
					return true;
			}
			return false;
		}
	}
}
