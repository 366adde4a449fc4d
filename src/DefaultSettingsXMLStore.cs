/*
 * Fills the base class's lookup from an XML stream. Each Device element becomes one
 * DeviceDefaultSettings, with its volumes taken from the Volume elements. That same object is
 * stored under every InternalName of the device, and a later device with the same name replaces
 * the earlier one. Lookups return null until ReadDefaultSettings has run.
 */
using System;
using System.IO;
using System.Xml.Linq;
using IpPbx.Client.AudioDevices.SDK;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// Reads default settings from XML:
	/// &lt;Device FriendlyName="..."&gt; with one or more &lt;InternalName&gt; and
	/// &lt;Volume AudioMode="..." SoundChannel="..." Value="0..100"/&gt; elements.
	/// </summary>
	public class DefaultSettingsXMLStore : DefaultSettingsStore
	{
		private readonly Stream stream;

		public DefaultSettingsXMLStore(Stream stream)
		{
			this.stream = stream;
		}

		public override void ReadDefaultSettings()
		{
			foreach (var deviceElement in XDocument.Load(stream).Root.Elements("Device"))
			{
				var settings = new DeviceDefaultSettings { FriendlyName = (string)deviceElement.Attribute("FriendlyName") };
				foreach (var volumeElement in deviceElement.Elements("Volume"))
				{
					// Enum.Parse needs the exact member name, such as IP_PBX_AUDIO_MODE_HANDFREE;
					// an unknown name or a missing attribute throws and ends the read.
					settings.SetDefaultVolume(
						(AudioMode)Enum.Parse(typeof (AudioMode), (string)volumeElement.Attribute("AudioMode")),
						(SoundChannel)Enum.Parse(typeof (SoundChannel), (string)volumeElement.Attribute("SoundChannel")),
						(ushort)(int)volumeElement.Attribute("Value"));
				}

				foreach (var nameElement in deviceElement.Elements("InternalName"))
				{
					SettingsByInternalName[nameElement.Value] = settings;
				}
			}
		}
	}
}
