using System;

namespace IpPbx.Client.Devices.AudioDevice
{
	/// <summary>
	/// Audio endpoints of the Windows multimedia device API in the PnP tree.
	/// </summary>
	public static class MmDevice
	{
		public static string GetAudioEndpointParentDeviceId(string endpointId)
		{
			using (var endpoint = PnpDevice.Get("SWD\\MMDEVAPI\\" + endpointId))
			{
				if (!String.IsNullOrEmpty(endpoint.LastError))
					throw new InvalidOperationException(endpoint.LastError);
				return endpoint.ParentPnpDeviceId;
			}
		}
	}
}
