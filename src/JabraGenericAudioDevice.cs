/*
 * Wraps a Jabra SDK device as an AudioDevice so the PBX client can drive its hook, mute, ringer,
 * audio link and caller display, and can receive its button and state changes back as COM events.
 * The constructor binds the SDK device, looks up per-model defaults from an XML file that is read
 * once per process, may switch to hands-free mode, and creates a CLMGRDeviceStateProxy whose
 * OnHook and OnMuted events are turned into COM events. Outgoing commands pass through Internal*
 * methods that lock deviceSyncObject and skip hardware writes once the device is detached.
 * IsChannelUsedByDevice decides whether an audio endpoint belongs to this device by walking its
 * PnP parents against a WMI-built table, falls back to matching names, and caches the answer for
 * each endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using IpPbx.Client.AudioDevices.SDK;
using IpPbx.Client.Devices.AudioDevice;
using JabraSDK;

namespace IpPbx.Client.Devices.Audio.Plugins
{
	/// <summary>
	/// No automatic class interface is generated; COM clients receive events through the
	/// _IAudioDeviceEvents source interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("B6FEECE3-ABA4-4ac1-8075-0ADBA91114AA")]
	[ComSourceInterfaces(typeof (_IAudioDeviceEvents))]
	[ComVisible(true)]
	public class JabraGenericAudioDevice : AudioDevice
	{

		/// <summary>
		/// InitializeDefaultSettings looks for this file in the same directory as the assembly.
		/// </summary>
		private const string DefaultSettingsFileName = "JabraDefaultDeviceSettings.xml";

		/// <summary>
		/// The JabraDevice getter and setter, InternalClose, SetRinger, SetDisplayCallerInfo and
		/// the Internal* setters take this lock before they touch the device field.
		/// </summary>
		private readonly object deviceSyncObject = new object();

		/// <summary>
		/// Maps an upper-cased PnP device id to its upper-cased service name. BuildPnpDeviceLookup
		/// fills it during construction, and IsChannelUsedByDevice reads it to find a USBCCGP
		/// composite parent.
		/// </summary>
		private readonly Dictionary<string, string> pnpDeviceLookup = new Dictionary<string, string>();

		/// <summary>
		/// Caches the IsChannelUsedByDevice answer for each audio endpoint id; nothing in this
		/// class removes entries.
		/// </summary>
		private readonly Dictionary<string, bool> channelBelongsLookup = new Dictionary<string, bool>();
		/// <summary>
		/// The current SDK device. It is null after a close, after a null assignment or after a
		/// failed set, so most callers check it once before the lock and again inside it.
		/// </summary>
		private IDevice device;

		/// <summary>
		/// Both PreferredAudioModes and SupportedAudioModes return this value. SwitchToHandsFree
		/// replaces the headset value with the hands-free value.
		/// </summary>
		private AudioModeField defaultAudioModes = AudioModeField.IP_PBX_AUDIO_MODE_FIELD_HEADSET;

		private AudioMode defaultFormFactor = AudioMode.IP_PBX_AUDIO_MODE_HEADSET;

		private bool disposed;

		/// <summary>
		/// Set by SignalDetachEvent and not reset anywhere here. Once it is true, writes to the
		/// hardware are skipped, but the proxy state is still updated.
		/// </summary>
		private bool detached;

		/// <summary>
		/// A null value means the logical ringer or speaker channel is unsupported. Otherwise
		/// GetSoundChannelID and SetVolume redirect the logical channel to this physical channel.
		/// </summary>
		private SoundChannel? ringingSoundChannel = SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT;

		/// <summary>
		/// Starts as null, so the speaker channel reports as unsupported until SwitchToHandsFree
		/// maps it to the output channel.
		/// </summary>
		private SoundChannel? speakerSoundChannel;

		/// <summary>
		/// While this is false, HandleButtonInput drops every button event.
		/// </summary>
		private bool isInFocus = true;

		/// <summary>
		/// Copied from the device in SetDevice. When it is false, InternalSetAudioLink treats
		/// opening and closing the audio link as going off-hook and on-hook.
		/// </summary>
		private bool isOpenCloseAudioLinkSupported;

		/// <summary>
		/// Loads the shared default settings once per process, before the first instance is
		/// created.
		/// </summary>
		static JabraGenericAudioDevice()
		{
			InitializeDefaultSettings();
		}

		/// <summary>
		/// Exceptions are passed to HandleGeneralException instead of being thrown. A failed setup
		/// can therefore leave DeviceStateProxy null, and the ?. calls on it then do nothing.
		/// </summary>
		public JabraGenericAudioDevice(IDevice aDevice)
		{
			try
			{
				InitFromJabraSdkDevice(aDevice);
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// Passes false, so the finalizer does not reset JabraDevice or close the SDK device.
		/// </summary>
		~JabraGenericAudioDevice()
		{
			Dispose(false);
		}

		/// <summary>
		/// Shared by all instances. It stays null when the file is missing or cannot be read, and
		/// then every instance keeps DefaultSettings null.
		/// </summary>
		protected static DefaultSettingsStore DefaultSettingsStore { get; set; }

		protected CLMGRDeviceStateProxy DeviceStateProxy { get; set; }

		public AudioModeField DefaultAudioModes
		{
			get { return defaultAudioModes; }
			set { defaultAudioModes = value; }
		}

		public SoundChannel? SpeakerSoundChannel
		{
			get { return speakerSoundChannel; }
			set { speakerSoundChannel = value; }
		}

		public SoundChannel? RingingSoundChannel
		{
			get { return ringingSoundChannel; }
			set { ringingSoundChannel = value; }
		}

		protected DeviceDefaultSettings DefaultSettings { get; set; }

		public AudioMode DefaultFormFactor
		{
			get { return defaultFormFactor; }
			set { defaultFormFactor = value; }
		}

		public bool IsInFocus
		{
			get { return isInFocus; }
			set { isInFocus = value; }
		}

		public IDevice JabraDevice
		{
			get
			{
				lock (deviceSyncObject)
				{
					return device;
				}
			}
			// Closes any current device first, which resets it and unsubscribes the handlers, and
			// then binds the new one; assigning null only clears the field. If anything throws,
			// the field ends up null.
			set
			{
				lock (deviceSyncObject)
				{
					try
					{
						if (device != null)
							InternalClose();

						if (value != null)
						{
							SetDevice(value);
						}
						else
						{
							device = null;
						}
					}
					catch (Exception e)
					{
						device = null;
						HandleGeneralException(e);
					}
				}
			}
		}

		public override string FirmwareVersion
		{
			get
			{
				try
				{
					if (JabraDevice == null)
						return string.Empty;
					Trace("FirmwareVersion: " + JabraDevice.FirmwareVersion + " with name " + JabraDevice.Name + " ");
					return JabraDevice.FirmwareVersion;
				}
				catch (Exception e)
				{
					HandleGeneralException(e);
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// ProductId is converted through its text form. If that text is not a valid UInt32 the
		/// result is 0, the same value returned when there is no device or an exception occurs.
		/// </summary>
		public override uint ProductID
		{
			get
			{
				uint result = 0;
				try
				{
					if (JabraDevice == null)
						return 0;

					Trace("ProductID: " + JabraDevice.ProductId);

					if (!UInt32.TryParse(JabraDevice.ProductId.ToString(), out result))
					{
						result = 0;
					}
				}
				catch (Exception e)
				{
					HandleGeneralException(e);
				}
				return result;
			}
		}

		public override AudioModeField PreferredAudioModes
		{
			get { return defaultAudioModes; }
		}

		public override AudioModeField SupportedAudioModes
		{
			get { return defaultAudioModes; }
		}

		/// <summary>
		/// Names are tried in this order: the configured FriendlyName from the defaults, the
		/// connected Bluetooth device name, AudioDeviceName, Name, and finally empty. If the cast
		/// to IBluetoothAdapter throws, the catch returns an empty name.
		/// </summary>
		public override string FriendlyName
		{
			get
			{
				if (JabraDevice == null)
					return string.Empty;

				try
				{
					if (DefaultSettings != null
					    && !string.IsNullOrEmpty(DefaultSettings.FriendlyName))
					{
						return DefaultSettings.FriendlyName;
					}

					string result = ((IBluetoothAdapter)JabraDevice).GetConnectedDeviceName;
					if (string.IsNullOrEmpty(result))
					{
						result = JabraDevice.AudioDeviceName ?? JabraDevice.Name ?? string.Empty;
					}

					return result;

				}
				catch (Exception e)
				{
					HandleGeneralException(e);
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// The detached flag is set before the event fires, so later commands already skip the
		/// hardware. Exceptions from event sinks are only traced.
		/// </summary>
		public void SignalDetachEvent()
		{
			try
			{
				detached = true;
				FireOnDetached();
			}
			catch (Exception e)
			{
				AudioDeviceTracer.Trace(String.Format("SignalDetachEvent: Ignoring exception from event sink when firing OnDetached. (Exception was {0}, Message: {1})", e.GetType(), e.Message), AudioDeviceTracer.TraceType.Error);
			}
		}

		public void SignalTranslatedButtonInputEvent(object sender, ButtonInputEventArgs buttonInputEventArgs)
		{
			try
			{
				HandleButtonInput(sender, buttonInputEventArgs);
			}
			catch (Exception e)
			{
				AudioDeviceTracer.Trace(String.Format("SignalTranslatedButtonInputEvent: Exception {0}, Message: {1})", e.GetType(), e.Message), AudioDeviceTracer.TraceType.Error);
			}
		}

		/// <summary>
		/// Runs only once because of the disposed flag. Setting JabraDevice to null runs
		/// InternalClose under the lock.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposed)
				return;

			Trace(" + DISPOSE (" + GetSafeDeviceName() + ")");

			if (disposing)
			{
				JabraDevice = null;
			}

			disposed = true;

			base.Dispose(disposing);
		}

		/// <summary>
		/// The first null check is taken without the lock as a shortcut. It is repeated under the
		/// lock because another thread may clear the device between the two checks.
		/// </summary>
		public override void SetDisplayCallerInfo(string bstrCallerInfo)
		{
			Trace("SetDisplayCallerInfo (" + bstrCallerInfo + ")");
			try
			{
				if (device == null)
					return;

				lock (deviceSyncObject)
				{
					if (device != null && device.IsCallerIdSupported && !detached)
					{
						device.SetCallerId(bstrCallerInfo);
					}
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		public override void SetHookedOff(bool hookedOff)
		{
			Trace(String.Format("SetHookedOff (hookedOff: {0})", hookedOff));
			InternalSetHookedOff(hookedOff, true);
		}

		public override void SetAudioLink(bool open)
		{
			Trace(String.Format("SetAudioLink (open: {0})", open));
			InternalSetAudioLink(open, true);
		}

		public override void SetMuted(bool muted)
		{
			Trace(String.Format("SetMuted (muted: {0})", muted));
			InternalSetMuted(muted, true);
		}

		/// <summary>
		/// Returns 50 when there are no per-model defaults, when the lookup finds no entry, or when
		/// it throws.
		/// </summary>
		public override UInt16 GetDefaultVolume(AudioMode am, SoundChannel sc)
		{
			Trace(String.Format("GetDefaultVolume (am: {0}, sc: {1})", am, sc));
			try
			{
				UInt16 defaultVolume;
				if (DefaultSettings != null && DefaultSettings.GetDefaultVolume(am, sc, out defaultVolume))
				{
					return defaultVolume;
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
			return 50;
		}

		/// <summary>
		/// Speaker and ringer support depend only on whether a mapping exists, whatever the audio
		/// mode. Input and output also need the mode to be supported. Example: a default headset
		/// instance asked about the speaker channel returns false.
		/// </summary>
		public override bool IsSoundChannelSupported(AudioMode am, SoundChannel sc)
		{
			var contextInfo = String.Format("IsSoundChannelSupported (am: {0}, sc: {1}, dev: {2})", am, sc, FriendlyName);
			try
			{
				if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER)
				{
					Trace(String.Format("{0}: returning {1}", contextInfo, speakerSoundChannel.HasValue));
					return speakerSoundChannel.HasValue;
				}

				if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER)
				{
					Trace(String.Format("{0}: returning {1}", contextInfo, ringingSoundChannel.HasValue));
					return ringingSoundChannel.HasValue;
				}

				if (IsAudiomodeSupported(am))
				{
					if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT || sc == SoundChannel.IP_PBX_SOUND_CHANNEL_INPUT)
					{
						Trace(contextInfo + ": returning true");
						return true;
					}
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}

			Trace(contextInfo + ": returning false");
			return false;
		}

		/// <summary>
		/// The logical speaker and ringer channels are first remapped to their physical channels.
		/// An unmapped speaker or ringer channel matches no case in the switch, so an empty string
		/// is returned.
		/// </summary>
		public override String GetSoundChannelID(SoundChannel sc)
		{
			Trace(String.Format("GetSoundChannelID (sc: {0})", sc));

			String result = String.Empty;

			if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER)
			{
				if (speakerSoundChannel.HasValue)
				{
					sc = speakerSoundChannel.Value;
				}
			}
			else if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER)
			{
				if (ringingSoundChannel.HasValue)
				{
					sc = ringingSoundChannel.Value;
				}
			}

			try
			{
				IAudioVolumeControl volumeControl = null;

				switch (sc)
				{
					case SoundChannel.IP_PBX_SOUND_CHANNEL_INPUT:
						volumeControl = GetCaptureDeviceDescription();
						break;

					case SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT:
						volumeControl = GetSpeakerDeviceDescription();
						break;
				}

				if (volumeControl != null)
				{
					result = FormatGuidForLineMgr(volumeControl.GUID);
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}

			Trace(String.Format("GetSoundChannelID (sc: {0}) returning <{1}>", sc, result));
			return result;
		}

		/// <summary>
		/// Applies the same speaker and ringer remapping as GetSoundChannelID before passing the
		/// call to the base class.
		/// </summary>
		public override void SetVolume(SoundChannel sc, ushort volume)
		{
			Trace(String.Format("Set Volume ({0}, {1})", sc, volume));
			if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER)
			{
				if (speakerSoundChannel.HasValue)
				{
					sc = speakerSoundChannel.Value;
				}
			}
			else if (sc == SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER)
			{
				if (ringingSoundChannel.HasValue)
				{
					sc = ringingSoundChannel.Value;
				}
			}
			base.SetVolume(sc, volume);

		}

		/// <summary>
		/// The ringer is set whatever the value of isRingingDevice; only a missing or detached
		/// device prevents it.
		/// </summary>
		public override void SetRinger(bool ringing, bool isRingingDevice)
		{
			Trace(String.Format("SetRinger (ringing: {0}, isRingingDevice: {1})", ringing, isRingingDevice));
			try
			{
				if (device == null)
					return;

				lock (deviceSyncObject)
				{
					if (!detached)
					{
						device?.SetRinger(ringing);
					}
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// Only the contained text is upper-cased. Callers pass an upper-cased container, so the
		/// match ignores case. Example: "JABRA LINK 380" contains "Link 380", which becomes "LINK
		/// 380", so the result is true.
		/// </summary>
		private bool ContainsName(string container, string contained)
		{
			if (String.IsNullOrEmpty(container) || String.IsNullOrEmpty(contained))
				return false;

			return container.Contains(contained.ToUpperInvariant());
		}

		public override bool IsChannelUsedByDevice(IAudioVolumeControl ctrl)
		{
			string devicePnPDevicePath;
			IDevice theDevice;
			// Copies the device and its ParentInstanceId under the lock; the slow PnP and WMI work
			// afterwards runs without the lock.
			lock (deviceSyncObject)
			{
				if (device == null)
				{
					Trace("IsChannelUsedByDevice: dev == null -> exiting.");
					return false;
				}

				devicePnPDevicePath = device.ParentInstanceId;
				theDevice = device;
			}

			string audioEndpointId = ctrl?.ModuleName;
			Trace("IsChannelUsedByDevice(Chan=" + ctrl?.FriendlyName + ", Dev=" + FriendlyName + "), AudioEndpointID=" + audioEndpointId);

			// A null control or an empty module name returns false, and this answer is not cached.
			if (String.IsNullOrEmpty(audioEndpointId))
			{
				Trace("   Empty module name, returning false");
				return false;
			}

			bool result;
			if (channelBelongsLookup.TryGetValue(audioEndpointId, out result))
			{
				Trace(String.Format("   Returning cached value {0} for channel {1}", result, audioEndpointId));
				return result;
			}

			bool match = false;

			string audioEndpointParentDeviceId = null;
			try
			{
				// Turns the endpoint id into the id of its parent device. A failure leaves the
				// value null, which leads to the name comparison below.
				audioEndpointParentDeviceId = MmDevice.GetAudioEndpointParentDeviceId(audioEndpointId);
			}
			catch (Exception e)
			{
				Trace(String.Format("   Attempt to determine the parent for the audio endpoint excepted: {0}", e));
			}
			
			if (String.IsNullOrEmpty(audioEndpointParentDeviceId))
			{
				Trace("   Can not find parent for audio endpoint");
			}
			else
			{
				Trace("   The Parent of the AudioEndpoint is " + audioEndpointParentDeviceId);
				string prevParentId = audioEndpointParentDeviceId;
				string usbDevicePath = null;
				string parentDeviceId;
				// Climbs the PnP tree one parent at a time. The loop ends when
				// GetParentDeviceIdFor fails, throws or finds no parent. It has no depth limit of its
				// own, so it relies on the tree ending.
				while (GetParentDeviceIdFor(prevParentId, out parentDeviceId))
				{
					string serviceName;
					if (pnpDeviceLookup.TryGetValue(parentDeviceId, out serviceName)
					    && "USBCCGP".Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
					{
						usbDevicePath = parentDeviceId;
						break;
					}

					prevParentId = parentDeviceId;
				}

				// When no USBCCGP ancestor is found, the highest ancestor reached is compared
				// instead.
				if (usbDevicePath == null)
				{
					usbDevicePath = prevParentId;
				}

				// The channel matches when that USB composite device, or the highest ancestor,
				// equals the SDK device's ParentInstanceId, ignoring case.
				match = usbDevicePath.Equals(devicePnPDevicePath, StringComparison.InvariantCultureIgnoreCase);
			}

			if (!match)
			{
				Trace("   Falling back to comparing by name");
				// ctrl is not null here, because a null ctrl would already have returned at the
				// empty module name check.
				string strToMatch = ctrl.FriendlyName?.ToUpperInvariant();
				// The device captured under the lock at the top is used, so a device closed or
				// swapped meanwhile cannot make this throw.
				match = ContainsName(strToMatch, theDevice.Name) ||
				        ContainsName(strToMatch, theDevice.AudioDeviceName) ||
				        ContainsName(strToMatch, theDevice.ProductId.ToString());
			}
			// Caches both true and false results, including results that came from the name
			// comparison.
			channelBelongsLookup[audioEndpointId] = match;
			Trace(String.Format("   Caching and returning value {0} for channel {1}", match, audioEndpointId));
			return match;
		}

		/// <summary>
		/// Ignores events whose sender is not an IDevice. A missing Value counts as pressed.
		/// </summary>
		protected virtual void HandleButtonInput(object sender, ButtonInputEventArgs buttonInputEventArgs)
		{
			var theDevice = sender as IDevice;
			if (theDevice == null)
				return;

			bool value = buttonInputEventArgs.Value.GetValueOrDefault(true);
			Trace(String.Format("({0}) ButtonInput: {1} => {2} (IsInFocus: {3})", theDevice.AudioDeviceName, buttonInputEventArgs.Button.ToString(), value, IsInFocus));
			if (!IsInFocus)
				return;

			try
			{
				switch (buttonInputEventArgs.Button)
				{
					case ButtonId.Hook:

						HandleHookEvent(value);
						break;

					// Acts only when the button is pressed, and then always goes off-hook.
					case ButtonId.USBSpeakAll:
						if (value)
						{
							HandleHookEvent(true);
						}
						break;

					case ButtonId.Mute:

						HandleMuteEvent(value);

						break;

					// Flash is reported to the client as a rejected call.
					case ButtonId.Flash:

						FireOnRejectCall();

						break;

					case ButtonId.ConnectionChanged:

						Trace(
							"Headset connection: " + (value ? "Connected to " : "Disconnected") +
							(value ? ((IBluetoothAdapter)JabraDevice).GetConnectedDeviceName : null));

						break;
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// Hook and audio link changes go through the proxy. AudioActive is fired directly.
		/// DeviceConnection is only traced, and BatteryCritical is ignored.
		/// </summary>
		protected virtual void HandleStateChanged(object sender, StateChangeEventArgs stateChangeEventArgs)
		{
			var theDevice = sender as IDevice;
			if (theDevice == null)
				return;

			Trace("(" + GetSafeDeviceName(theDevice) + ") HandleStateChanged: State: " + stateChangeEventArgs.State.ToString() + " - Value: " + stateChangeEventArgs.Value.ToString());

			try
			{
				switch (stateChangeEventArgs.State)
				{
					case StateId.AudioActive:
						FireOnAudioEnabled(stateChangeEventArgs.Value ? 1 : 0);
						break;

					case StateId.DeviceConnection:
						Trace("  * OnOutOfRange");
						break;

					case StateId.AudioLink:
						HandleAudioLinkEvent(stateChangeEventArgs.Value);
						break;

					case StateId.Hook:
						// The state value is negated before it is passed on as the hook-off flag.
						TriggerHookedOffEvent(!stateChangeEventArgs.Value, DefaultFormFactor);
						break;

					case StateId.BatteryCritical:
						break;
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// The proxy raises OnHook, which DeviceStateProxy_OnHook turns into FireOnHook. Without a
		/// proxy, the event is dropped.
		/// </summary>
		protected virtual void HandleHookEvent(bool hookOff)
		{
			DeviceStateProxy?.SetHookedOff(hookOff, DefaultFormFactor);
		}

		protected virtual void TriggerHookedOffEvent(bool hookOffState, AudioMode am)
		{
			DeviceStateProxy?.SetHookedOff(hookOffState, am);
		}

		protected void HandleAudioLinkEvent(bool open)
		{
			DeviceStateProxy?.SetAudioLink(open, DefaultFormFactor);
		}

		protected void HandleMuteEvent(bool muted)
		{
			DeviceStateProxy?.SetMuted(muted);
		}

		/// <summary>
		/// Clears the caller id, stops the ringer and goes on-hook before unsubscribing. A failure
		/// in those steps is traced and does not stop the unsubscribing, and the finally block
		/// clears the device even if unsubscribing throws.
		/// </summary>
		protected virtual void InternalClose()
		{
			lock (deviceSyncObject)
			{
				if (device == null)
					return;

				try
				{
					try
					{
						if (!detached)
						{
							if (device.IsCallerIdSupported)
							{
								device.SetCallerId(String.Empty);
							}

							device.SetRinger(false);
							device.SetHookState(false);
						}
					}
					catch (Exception e)
					{
						AudioDeviceTracer.TraceException(e, AudioDeviceTracer.TraceType.Error);
					}

					device.StateChanged -= HandleStateChanged;
					device.LeftEarbudStatus -= HandleLeftEarBudStatus;
				}
				finally
				{
					device = null;
				}
			}
		}

		protected string GetSafeDeviceName()
		{
			return GetSafeDeviceName(JabraDevice);
		}

		private static string GetSafeDeviceName(IDevice aDevice)
		{
			if (aDevice != null)
				return aDevice.Name;
			return "(null)";
		}

		/// <summary>
		/// Converts the assembly CodeBase URI to a local path to find its directory. A missing file
		/// quietly leaves the store null.
		/// </summary>
		private static void InitializeDefaultSettings()
		{
			if (DefaultSettingsStore != null)
				return;

			try
			{
				var assembly = Assembly.GetAssembly(typeof (JabraGenericAudioDevice));
				if (assembly == null)
				{
					AudioDeviceTracer.Trace("InitializeDefaultSettings: Unable to load assembly.",
						AudioDeviceTracer.TraceType.Error);
					return;
				}

				var assemblyUri = new Uri(assembly.CodeBase);

				var foundPath = Path.Combine(Path.GetDirectoryName(assemblyUri.LocalPath) ?? string.Empty,
					DefaultSettingsFileName);
				if (File.Exists(foundPath))
				{
					using (FileStream stream = File.OpenRead(foundPath))
					{
						DefaultSettingsStore = new DefaultSettingsXMLStore(stream);
						DefaultSettingsStore.ReadDefaultSettings();
					}
				}
			}
			catch (Exception e)
			{
				AudioDeviceTracer.TraceException(e);
			}
		}

		private void DeviceStateProxy_OnMuted(bool muted)
		{
			Trace("DeviceStateProxy_OnMuted (" + GetSafeDeviceName() + ")");
			try
			{
				FireOnMute(muted ? 1 : 0);
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		private void DeviceStateProxy_OnHook(bool hookOff, AudioMode am)
		{
			Trace("DeviceStateProxy_OnHook (" + GetSafeDeviceName() + ")");
			try
			{
				FireOnHook(hookOff ? 1 : 0, am);
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// SetDevice must run first, because the defaults lookup and the connected-name check read
		/// JabraDevice. A connected name that contains "speak" in any case, such as "Speak 510",
		/// switches to hands-free. The device is then put on-hook and unmuted, and the PnP table is
		/// built.
		/// </summary>
		private void InitFromJabraSdkDevice(IDevice aDevice)
		{
			Trace("initializing JabraAudioDevice '" + GetSafeDeviceName(aDevice) + "'");

			SetDevice(aDevice);

			if (!InitJabraDeviceDefaultSettings())
			{
				Trace("   Unable to load default settings for " + GetSafeDeviceName());
			}

			var connectedDeviceName = ((IBluetoothAdapter)JabraDevice).GetConnectedDeviceName?.ToLowerInvariant();
			if (!String.IsNullOrEmpty(connectedDeviceName) && connectedDeviceName.Contains("speak"))
			{
				SwitchToHandsFree();
			}

			DeviceStateProxy = new CLMGRDeviceStateProxy();
			DeviceStateProxy.OnHook += DeviceStateProxy_OnHook;
			DeviceStateProxy.OnMuted += DeviceStateProxy_OnMuted;

			JabraDevice?.SetHookState(false);
			JabraDevice?.SetMicrophoneMuted(false);

			Trace("   ParentInstanceId=<" + JabraDevice?.ParentInstanceId + ">");
			BuildPnpDeviceLookup();
		}

		/// <summary>
		/// Tries Name, then AudioDeviceName, then the ProductId text, and the first non-null result
		/// wins. An exception leaves no defaults.
		/// </summary>
		private bool InitJabraDeviceDefaultSettings()
		{
			if (DefaultSettingsStore == null)
				return false;

			try
			{
				DefaultSettings =
					DefaultSettingsStore.GetDefaultSettingsByInternalName(JabraDevice.Name) ??
					DefaultSettingsStore.GetDefaultSettingsByInternalName(JabraDevice.AudioDeviceName) ??
					DefaultSettingsStore.GetDefaultSettingsByInternalName(JabraDevice.ProductId.ToString());
			}
			catch (Exception e)
			{
				AudioDeviceTracer.TraceException(e);
				DefaultSettings = null;
			}

			return (DefaultSettings != null);
		}

		/// <summary>
		/// Throws on null. The constructor catches that exception, and the JabraDevice setter never
		/// passes null here. The advanced HID working state is turned on only where the device
		/// supports it.
		/// </summary>
		private void SetDevice(IDevice aDevice)
		{
			if (aDevice == null)
			{
				throw new ArgumentNullException(nameof(aDevice));
			}

			Trace("SetDevice (dev = " + GetSafeDeviceName(aDevice) + ")");

			device = aDevice;

			device.StateChanged += HandleStateChanged;
			device.LeftEarbudStatus += HandleLeftEarBudStatus;

			if (device.IsGnHidStdHidSupported)
			{
				device.SetHidWorkingState(HidState.Advanced);
			}

			isOpenCloseAudioLinkSupported = device.IsAudioLinkSupported;
			if (!isOpenCloseAudioLinkSupported)
				Trace("Hint: OpenCloseAudioLink is not supported by device " + device.AudioDeviceName);
		}

		private void HandleLeftEarBudStatus(object sender, LeftEarbudStatusEventArgs e)
		{
			Trace(String.Format("HandleLeftEarBudStatus: {0}", e.Value));
		}

		/// <summary>
		/// When rpcCall is true the request came from the client, so the proxy's HookedOff is
		/// updated too. In either case the hardware is written only when the device is not
		/// detached.
		/// </summary>
		protected void InternalSetHookedOff(bool hookedOff, bool rpcCall)
		{
			Trace(String.Format("InternalSetHookedOff (hookedOff={0}, rpcCall={1}, deviceIsNull={2})", hookedOff, rpcCall,
				device == null));
			try
			{
				if (device == null)
					return;

				lock (deviceSyncObject)
				{
					if (device == null)
						return;

					if (rpcCall && DeviceStateProxy != null)
					{
						DeviceStateProxy.HookedOff = hookedOff;
					}

					if (!detached)
					{
						device.SetHookState(hookedOff);
					}
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		/// <summary>
		/// Without audio link support, the request becomes a hook change. With support, a call that
		/// is not an RPC call sends nothing, although the public SetAudioLink always passes true.
		/// </summary>
		private void InternalSetAudioLink(bool open, bool rpcCall)
		{
			Trace(String.Format("InternalSetAudioLink (open: {0}, rpcCall = {1})", open, rpcCall));
			try
			{
				if (device == null)
					return;

				if (!isOpenCloseAudioLinkSupported)
				{
					InternalSetHookedOff(open, rpcCall);
					return;
				}

				// Nothing to send to device if local call
				if (!rpcCall)
					return;

				lock (deviceSyncObject)
				{
					if (device == null)
						return;

					if (DeviceStateProxy != null)
					{
						DeviceStateProxy.AudioLinkOpen = open;
					}

					if (!detached)
					{
						device.SetAudioLinkState(open);
					}
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		private void InternalSetMuted(bool muted, bool rpcCall)
		{
			Trace(String.Format("Internal SetMuted (muted: {0}, rpcCall = {1})", muted, rpcCall));

			try
			{
				if (device == null)
					return;

				lock (deviceSyncObject)
				{
					if (device == null)
						return;

					if (rpcCall && DeviceStateProxy != null)
					{
						DeviceStateProxy.Muted = muted;
					}

					if (!detached)
						device.SetMicrophoneMuted(muted);
				}
			}
			catch (Exception e)
			{
				HandleGeneralException(e);
			}
		}

		private void SwitchToHandsFree()
		{
			defaultFormFactor = AudioMode.IP_PBX_AUDIO_MODE_HANDFREE;
			defaultAudioModes = AudioModeField.IP_PBX_AUDIO_MODE_FIELD_HANDFREE;
			ringingSoundChannel = SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT;
			speakerSoundChannel = SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT;
		}

		/// <summary>
		/// Runs a single WMI query over all Win32_PnPEntity objects. Ids and service names are
		/// upper-cased so they match the upper-cased parent ids, a later duplicate overwrites an
		/// earlier one, and entries without an id or that throw are skipped.
		/// </summary>
		private void BuildPnpDeviceLookup()
		{
			try
			{
				Trace("Building PnP list for: " + FriendlyName);

				List<ManagementBaseObject> searchResult;
				using (var managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
				using (var pnpEntities = managementObjectSearcher.Get())
				{
					searchResult = pnpEntities.Cast<ManagementBaseObject>().ToList();
				}

				Trace($">>> Enumerating {searchResult.Count} search result(s)");
				foreach (var queryObj in searchResult)
				{
					try
					{
						string pnpDeviceId = queryObj["PnpDeviceID"]?.ToString().ToUpperInvariant() ?? String.Empty;
						string serviceName = queryObj["Service"]?.ToString().ToUpperInvariant() ?? String.Empty;

						if (!String.IsNullOrEmpty(pnpDeviceId))
						{
							pnpDeviceLookup[pnpDeviceId] = serviceName;
						}
					}
					catch (Exception e)
					{
						TraceException(e);
					}
				}

			}
			catch (Exception e)
			{
				TraceException(e);
			}
		}

		/// <summary>
		/// Returns false when the lookup reports LastError, when no device is returned, when the
		/// parent id is empty, or when an exception is thrown.
		/// </summary>
		private bool GetParentDeviceIdFor(string childId, out string parentId)
		{
			parentId = String.Empty;

			try
			{
				using (PnpDevice dev = PnpDevice.Get(childId))
				{
					if (dev != null)
					{
						var lastErrorString = dev.LastError;
						if (!String.IsNullOrEmpty(lastErrorString))
						{
							Trace("   GetParentDeviceIdFor: " + childId + " Get() failed: " + lastErrorString);
							return false;
						}
						// Fails when the parent id is null or empty, which ends the caller's walk
						// at the topmost parent it reached.
						parentId = dev.ParentPnpDeviceId?.ToUpperInvariant();

						Trace("   GetParentDeviceIdFor: " + childId + " => <" + parentId + "> (LastError=" + dev.LastError + ")");
						return !String.IsNullOrEmpty(parentId);
					}
				}
			}
			catch (Exception e)
			{
				Trace($"   GetParentDeviceIdFor:     Exception: {e}");
			}

			return false;
		}

	}
}
