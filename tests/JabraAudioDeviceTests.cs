/*
 * Tests JabraGenericAudioDevice and the plug-in against the stub headset and device service. The
 * tests check what client calls leave on the headset, and which client events follow from headset
 * states and button presses. Each test builds its own headset, mostly through NewHeadset, so no
 * state is shared between tests. Press feeds button input straight to a device, as the plug-in
 * does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IpPbx.Client.AudioDevices.SDK;
using IpPbx.Client.Devices.Audio;
using IpPbx.Client.Devices.Audio.Plugins;
using IpPbx.Client.Devices.AudioDevice;
using JabraSDK;
using Xunit;

namespace JabraAudioDevice.Tests
{
	public class JabraAudioDeviceTests
	{
		private const AudioMode HeadsetMode = AudioMode.IP_PBX_AUDIO_MODE_HEADSET;
		private const AudioMode HandFreeMode = AudioMode.IP_PBX_AUDIO_MODE_HANDFREE;
		private const SoundChannel Input = SoundChannel.IP_PBX_SOUND_CHANNEL_INPUT;
		private const SoundChannel Output = SoundChannel.IP_PBX_SOUND_CHANNEL_OUTPUT;

		private class SoundDevice : IAudioVolumeControl
		{
			public Guid GUID { get; } = Guid.NewGuid();

			/// <summary>
			/// Not empty by default; one test clears it to expect that an otherwise matching name
			/// is not claimed.
			/// </summary>
			public string ModuleName { get; set; } = "{0.0.1.00000000}." + Guid.NewGuid().ToString("B");

			public string FriendlyName { get; set; }

			public ushort Volume { get; set; }
		}

		private static Headset NewHeadset(string connectedName = null)
		{
			// Leaves IsAudioLinkSupported false; a test that needs the link sets it itself.
			return new Headset { Name = "Jabra Test 20", AudioDeviceName = "Jabra Test 20 USB", ProductId = 777, GetConnectedDeviceName = connectedName, IsCallerIdSupported = true };
		}

		private static void Press(JabraGenericAudioDevice device, ButtonId button, bool? value)
		{
			// Uses the device's own JabraDevice as the sender, the way the plug-in passes the
			// headset that sent the input.
			device.SignalTranslatedButtonInputEvent(device.JabraDevice, new ButtonInputEventArgs(button, value));
		}

		[Fact]
		public void IdentityComesFromTheHeadset()
		{
			var headset = NewHeadset("Jabra Phone");
			var device = new JabraGenericAudioDevice(headset);
			// The expected name falls back step by step: first the connected Bluetooth name, then
			// the audio device name once that is null, then Name.
			Assert.Equal("Jabra Phone", device.FriendlyName);
			headset.GetConnectedDeviceName = null;
			Assert.Equal("Jabra Test 20 USB", device.FriendlyName);
			headset.AudioDeviceName = null;
			Assert.Equal("Jabra Test 20", device.FriendlyName);
			Assert.Equal(777u, device.ProductID);
			Assert.Equal(AudioModeField.IP_PBX_AUDIO_MODE_FIELD_HEADSET, device.SupportedAudioModes);

			// A connected device named SpeakerPhone is expected to make the device hand-free only,
			// with hand-free as its default form factor.
			var speakerphone = new JabraGenericAudioDevice(NewHeadset("Jabra SpeakerPhone"));
			Assert.Equal(AudioModeField.IP_PBX_AUDIO_MODE_FIELD_HANDFREE, speakerphone.SupportedAudioModes);
			Assert.Equal(HandFreeMode, speakerphone.DefaultFormFactor);
		}

		[Fact]
		public void ClientCommandsReachTheHeadsetUntilDetached()
		{
			var headset = NewHeadset();
			var device = new JabraGenericAudioDevice(headset);
			device.SetDisplayCallerInfo("Alice");
			device.SetRinger(true, true);
			device.SetMuted(true);
			// Without audio link support, opening the link is expected to take the headset off
			// hook and leave the link closed.
			device.SetAudioLink(true);
			Assert.Equal("Alice", headset.CallerId);
			Assert.True(headset.Ringing);
			Assert.True(headset.MicrophoneMuted);
			Assert.True(headset.HookOff);
			Assert.False(headset.AudioLinkOpen);

			var detached = 0;
			device.OnDetached += () => detached++;
			// After the detach signal, commands are expected not to reach the headset, and Dispose
			// is expected not to raise OnDetached again, so hook and ringer keep their earlier
			// state.
			device.SignalDetachEvent();
			device.SetHookedOff(false);
			device.SetRinger(false, true);
			device.Dispose();
			Assert.Equal(1, detached);
			Assert.True(headset.HookOff);
			Assert.True(headset.Ringing);

			var linkHeadset = NewHeadset();
			linkHeadset.IsAudioLinkSupported = true;
			new JabraGenericAudioDevice(linkHeadset).SetAudioLink(true);
			Assert.True(linkHeadset.AudioLinkOpen);
			Assert.False(linkHeadset.HookOff);
		}

		[Fact]
		public void HeadsetStateChangesReachTheHost()
		{
			var headset = NewHeadset();
			var device = new JabraGenericAudioDevice(headset);
			var events = new List<string>();
			device.OnAudioEnabled += enabled => events.Add("OnAudioEnabled " + enabled);
			device.OnHook += (hookOff, am) => events.Add("OnHook " + hookOff);
			// AudioActive on is expected to give OnAudioEnabled 1, AudioLink on to give OnHook 1,
			// and Hook on after that to give OnHook 0; flags reach the host as 1 and 0.
			headset.RaiseStateChanged(StateId.AudioActive, true);
			headset.RaiseStateChanged(StateId.AudioLink, true);
			headset.RaiseStateChanged(StateId.Hook, true);
			Assert.Equal(new[] { "OnAudioEnabled 1", "OnHook 1", "OnHook 0" }, events);
		}

		[Fact]
		public void ButtonPressesReachTheHostOnceAndEchoesDoNot()
		{
			var device = new JabraGenericAudioDevice(NewHeadset());
			var events = new List<string>();
			device.OnHook += (hookOff, am) => events.Add("OnHook " + hookOff + " " + am);
			device.OnMute += muted => events.Add("OnMute " + muted);
			// These inputs, together with the client's SetMuted and focus change, are expected to
			// give only OnHook 1 in headset mode and a single OnMute 0. The last hook press, made
			// out of focus, must give nothing.
			Press(device, ButtonId.USBSpeakAll, false);
			Press(device, ButtonId.USBSpeakAll, true);
			Press(device, ButtonId.Hook, true);
			device.SetMuted(true);
			Press(device, ButtonId.Mute, null);
			Press(device, ButtonId.Mute, false);
			device.IsInFocus = false;
			Press(device, ButtonId.Hook, false);
			Assert.Equal(new[] { "OnHook 1 IP_PBX_AUDIO_MODE_HEADSET", "OnMute 0" }, events);
		}

		[Fact]
		public void SoundChannelsMapToTheHeadsetsSoundDevices()
		{
			var device = new JabraGenericAudioDevice(NewHeadset());
			var other = new SoundDevice { FriendlyName = "Speakers (Realtek)" };
			var speakers = new SoundDevice { FriendlyName = "Speakers (jabra test 20)" };
			var microphone = new SoundDevice { FriendlyName = "Microphone (Jabra Test 20)" };
			device.PlaybackDevices.AddRange(new[] { other, speakers });
			device.CaptureDevices.Add(microphone);

			// Ringer is expected to map to the playback device named after the headset, matched
			// regardless of case and skipping the Realtek one, with ids in upper-case braced GUID
			// form. The speaker channel has no device and gives an empty id.
			Assert.Equal(speakers.GUID.ToString("B").ToUpperInvariant(), device.GetSoundChannelID(SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER));
			Assert.Equal(microphone.GUID.ToString("B").ToUpperInvariant(), device.GetSoundChannelID(Input));
			Assert.Equal(String.Empty, device.GetSoundChannelID(SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER));
			Assert.False(device.IsSoundChannelSupported(HeadsetMode, SoundChannel.IP_PBX_SOUND_CHANNEL_SPEAKER));
			Assert.True(device.IsSoundChannelSupported(HeadsetMode, Output));
			Assert.False(device.IsSoundChannelSupported(HandFreeMode, Output));

			// The ringer volume is expected on the claimed speakers alone, and the input volume on
			// the microphone.
			device.SetVolume(SoundChannel.IP_PBX_SOUND_CHANNEL_RINGER, 30);
			device.SetVolume(Input, 40);
			Assert.Equal(30, speakers.Volume);
			Assert.Equal(0, other.Volume);
			Assert.Equal(40, microphone.Volume);
		}

		[Fact]
		public void ChannelBelongsToTheHeadsetByName()
		{
			var device = new JabraGenericAudioDevice(NewHeadset());
			// A name that holds the product id, 777, is expected to be claimed as well.
			Assert.True(device.IsChannelUsedByDevice(new SoundDevice { FriendlyName = "USB Audio 777" }));
			Assert.False(device.IsChannelUsedByDevice(new SoundDevice { FriendlyName = "Speakers (Realtek)" }));
			Assert.False(device.IsChannelUsedByDevice(new SoundDevice { FriendlyName = "Headset (Jabra Test 20)", ModuleName = "" }));
		}

		[Fact]
		public void DefaultSettingsComeFromTheXmlStoreAndTheShippedFile()
		{
			// The device has two InternalName elements, so both names must return the very same
			// settings object.
			const string xml = "<DefaultSettings><Device FriendlyName='Desk'><InternalName>Model A</InternalName><InternalName>17</InternalName>"
				+ "<Volume AudioMode='IP_PBX_AUDIO_MODE_HANDFREE' SoundChannel='IP_PBX_SOUND_CHANNEL_INPUT' Value='35'/></Device></DefaultSettings>";
			var store = new DefaultSettingsXMLStore(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
			store.ReadDefaultSettings();
			ushort volume;
			Assert.Same(store.GetDefaultSettingsByInternalName("Model A"), store.GetDefaultSettingsByInternalName("17"));
			Assert.True(store.GetDefaultSettingsByInternalName("17").GetDefaultVolume(HandFreeMode, Input, out volume));
			Assert.Equal(35, volume);
			// Only the hand-free input volume is listed, so the lookup for headset mode reports
			// false.
			Assert.False(store.GetDefaultSettingsByInternalName("17").GetDefaultVolume(HeadsetMode, Input, out volume));
			Assert.Null(store.GetDefaultSettingsByInternalName("Model B"));
			Assert.Null(store.GetDefaultSettingsByInternalName(null));

			// A headset named Unlisted, product 4242, is expected to get its friendly name and its
			// headset-mode volumes, 70 for output and 50 for input, from the shipped defaults.
			var device = new JabraGenericAudioDevice(new Headset { Name = "Unlisted", ProductId = 4242 });
			Assert.Equal("Jabra Desk Headset", device.FriendlyName);
			Assert.Equal(70, device.GetDefaultVolume(HeadsetMode, Output));
			Assert.Equal(50, device.GetDefaultVolume(HeadsetMode, Input));
		}

		[Fact]
		public void DisposeResetsTheHeadsetAndLetsGoOfIt()
		{
			var headset = NewHeadset();
			var device = new JabraGenericAudioDevice(headset);
			var enabled = 0;
			device.OnAudioEnabled += e => enabled++;
			device.SetDisplayCallerInfo("Bob");
			device.SetRinger(true, true);
			device.SetHookedOff(true);
			device.Dispose();
			// Raised after Dispose, so it must reach no event; Dispose itself is expected to clear
			// the caller id to empty and turn ringer and hook off.
			headset.RaiseStateChanged(StateId.AudioActive, true);
			Assert.Equal(String.Empty, headset.CallerId);
			Assert.False(headset.Ringing);
			Assert.False(headset.HookOff);
			Assert.Equal(0, enabled);
		}

		[Fact]
		public void PluginAttachesPassesButtonsAndDetaches()
		{
			var service = new DeviceService();
			var plugin = new JabraAudioDevicePlugin(service);
			var attached = new List<AudioDevice>();
			plugin.DeviceAttached += attached.Add;
			var events = new List<string>();
			var headset = NewHeadset();
			service.AddDevice(headset);
			attached[0].OnRejectCall += () => events.Add("OnRejectCall");
			attached[0].OnDetached += () => events.Add("OnDetached");
			service.PressButton(headset, ButtonId.Flash, true);
			service.RemoveDevice(headset);
			// The press after removal must reach no device, so OnRejectCall from the Flash press
			// appears only once, before OnDetached.
			service.PressButton(headset, ButtonId.Flash, true);
			Assert.Equal(new[] { "OnRejectCall", "OnDetached" }, events);

			var secondHeadset = NewHeadset();
			service.AddDevice(secondHeadset);
			attached[1].SetRinger(true, true);
			// Disposing the plug-in disposes the devices it holds, which is expected to stop the
			// ringer.
			plugin.Dispose();
			Assert.False(secondHeadset.Ringing);
		}
	}
}
