// Stand-in for the DSI camera driver: it simulates a camera so DsiWrapper2 runs without the driver or
// its USB device. This file holds the driver's base device class.
using System;

namespace Win32
{
	/// <summary>
	/// A device handle. Close stops the device and Dispose closes it for good.
	/// </summary>
	public abstract class Device : IDisposable
	{
		public abstract void Close();

		public virtual void Dispose()
		{
			Close();
		}
	}
}
