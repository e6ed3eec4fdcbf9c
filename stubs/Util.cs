// Stand-in for the DSI camera driver: it simulates a camera so DsiWrapper2 runs without the driver or
// its USB device. This file lists the attached cameras.
using System;

namespace Dsi
{
	/// <summary>
	/// Enumerates the attached cameras. The environment variable DSI_CAMERAS holds how many are
	/// attached; unset or empty means none.
	/// </summary>
	public static class Util
	{
		/// <summary>
		/// Device paths are this prefix and the camera's index, counted from 0.
		/// </summary>
		private const string DevicePathPrefix = @"\\?\MeadeDsi";

		public static string[] GetDeviceNames()
		{
			int count;
			Int32.TryParse(Environment.GetEnvironmentVariable("DSI_CAMERAS"), out count);
			string[] names = new string[Math.Max(count, 0)];
			for (int i = 0; i < names.Length; i++)
				names[i] = DevicePathPrefix + i;
			return names;
		}
	}
}
