using System;
using System.IO;
using DsiWrapper2;
using Xunit;

namespace DsiWrapper2.Tests
{
	/// <summary>
	/// Tests that set DSI_CAMERAS, the stand-in's count of attached cameras. The variable is
	/// process-wide, so they stay in this one class, whose tests never run beside each other.
	/// </summary>
	public class AttachedCameraTests
	{
		[Fact]
		public void GetDeviceNames_ListsOneNamePerAttachedCamera()
		{
			try
			{
				Environment.SetEnvironmentVariable("DSI_CAMERAS", "2");
				Assert.Equal(2, new Util().GetDeviceNames().Length);
				Environment.SetEnvironmentVariable("DSI_CAMERAS", null);
				Assert.Empty(new Util().GetDeviceNames());
			}
			finally
			{
				Environment.SetEnvironmentVariable("DSI_CAMERAS", null);
			}
		}

		[Fact]
		public void InitDsiDevice_WithoutSimulation_ClaimsOnlyAnAttachedCamera()
		{
			DsiDevice2 camera = new DsiDevice2();
			try
			{
				Environment.SetEnvironmentVariable("DSI_CAMERAS", null);
				Assert.Throws<IOException>(() => camera.InitDsiDevice(0, false));

				// Slot 0 is the first listed camera.
				Environment.SetEnvironmentVariable("DSI_CAMERAS", "1");
				Assert.True(camera.InitDsiDevice(0, false));
				camera.Open(0);
				Assert.False(camera.WasRemoved(0));
				Environment.SetEnvironmentVariable("DSI_CAMERAS", null);
				Assert.True(camera.WasRemoved(0));
				camera.DisposeDsiDevice(0);
			}
			finally
			{
				Environment.SetEnvironmentVariable("DSI_CAMERAS", null);
			}
		}
	}
}
