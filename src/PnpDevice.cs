using System;
using System.Linq;
using System.Management;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// A Win32_PnPEntity, read through WMI.
	/// </summary>
	public sealed class PnpDevice : IDisposable
	{
		private ManagementObject entity;

		private PnpDevice()
		{
		}

		/// <summary>
		/// Empty when the entity was read, else the failure's message.
		/// </summary>
		public string LastError { get; private set; } = String.Empty;

		/// <summary>
		/// The entity's DEVPKEY_Device_Parent device property.
		/// </summary>
		public string ParentPnpDeviceId { get; private set; }

		public static PnpDevice Get(string pnpDeviceId)
		{
			var result = new PnpDevice();
			try
			{
				result.entity = new ManagementObject("root\\CIMV2",
					"Win32_PnPEntity.DeviceID='" + pnpDeviceId.Replace("\\", "\\\\").Replace("'", "\\'") + "'", null);
				var inParams = result.entity.GetMethodParameters("GetDeviceProperties");
				inParams["devicePropertyKeys"] = new[] { "DEVPKEY_Device_Parent" };
				var outParams = result.entity.InvokeMethod("GetDeviceProperties", inParams, null);
				var properties = outParams?["deviceProperties"] as ManagementBaseObject[];
				result.ParentPnpDeviceId = properties?.FirstOrDefault()?["Data"] as string;
			}
			catch (Exception e)
			{
				result.LastError = e.Message;
			}
			return result;
		}

		public void Dispose()
		{
			entity?.Dispose();
		}
	}
}
