/*
 * Writes device trace messages to System.Diagnostics.Trace: as errors for TraceType.Error and as
 * information otherwise. Exceptions are written whole through ToString, as errors by default.
 */
using System;

namespace IpPbx.Client.AudioDevices.SDK
{
	public static class AudioDeviceTracer
	{
		public enum TraceType
		{
			Error,
			Info
		}

		public static void Trace(string message, TraceType traceType)
		{
			if (traceType == TraceType.Error)
				System.Diagnostics.Trace.TraceError(message);
			else
				System.Diagnostics.Trace.TraceInformation(message);
		}

		public static void TraceException(Exception e, TraceType traceType = TraceType.Error)
		{
			Trace(e.ToString(), traceType);
		}
	}
}
