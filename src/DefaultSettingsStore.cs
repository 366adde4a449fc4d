using System.Collections.Generic;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// Default settings per device model, found by any of the model's internal names.
	/// </summary>
	public abstract class DefaultSettingsStore
	{
		protected readonly Dictionary<string, DeviceDefaultSettings> SettingsByInternalName = new Dictionary<string, DeviceDefaultSettings>();

		public abstract void ReadDefaultSettings();

		public DeviceDefaultSettings GetDefaultSettingsByInternalName(string internalName)
		{
			DeviceDefaultSettings settings;
			if (internalName != null && SettingsByInternalName.TryGetValue(internalName, out settings))
				return settings;
			return null;
		}
	}
}
