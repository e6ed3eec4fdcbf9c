/*
 * Runs DsiDevice2's slot API against the simulated driver, with a fresh wrapper for each test
 * whose slot 2 is initialised in simulation mode and opened by the constructor, then emptied by
 * Dispose. A capture is RequestImage, then polling ImageReady, then GetImage, which copies out the
 * frame's buffers and geometry. A GetImage called while the capture is still running yields zero
 * pointers and -1 for each dimension. A capture that fails ends with zero pointers and a width of
 * 0. Error cases are matched by the exact text of the InvalidOperationException the wrapper
 * throws.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Threading;
using Dsi;
using DsiWrapper2;
using Xunit;

namespace DsiWrapper2.Tests
{
	/// <summary>
	/// The jobs of DsiDevice2 on one simulated camera, opened in slot 2 for each test.
	/// </summary>
	public class DsiDevice2Tests : IDisposable
	{
		private const int Slot = 2;
		private readonly DsiDevice2 camera = new DsiDevice2();

		public DsiDevice2Tests()
		{
			// xUnit builds a new instance for each test and calls Dispose even after a failing
			// test, so no setting carries over between tests.
			camera.InitDsiDevice(Slot, true);
			camera.Open(Slot);
		}

		public void Dispose()
		{
			camera.DisposeDsiDevice(Slot);
		}

		/// <summary>
		/// Requests a frame and waits until it is ready.
		/// </summary>
		private void Capture()
		{
			camera.RequestImage(Slot);
			// SpinUntil returns false on timeout, so a capture that never finishes fails the test
			// instead of hanging it. Callers set exposures of 1 or 20 ms, so 5 s leaves a wide
			// margin.
			Assert.True(SpinWait.SpinUntil(() => camera.ImageReady(Slot), 5000), "No frame within 5 s.");
		}

		private static void AssertThrows(string message, Action call)
		{
			// Assert.Throws needs the exact exception type, and the message is compared verbatim
			// because it is the only thing that tells invalid select, invalid handle and already
			// initialised apart.
			Assert.Equal(message, Assert.Throws<InvalidOperationException>(call).Message);
		}

		[Fact]
		public void InitDsiDevice_FillsAnEmptySlotInRange()
		{
			// Both -1 and 16 report an invalid select, while the occupied slot in the next line
			// reports a different message.
			AssertThrows("Invalid camera select.", () => camera.InitDsiDevice(-1, true));
			AssertThrows("Invalid camera select.", () => camera.InitDsiDevice(16, true));
			AssertThrows("Camera already initalized.", () => camera.InitDsiDevice(Slot, true));

			// Once disposed, the slot counts as empty: Open reports an invalid handle,
			// InitDsiDevice succeeds again, and the class's Dispose then frees the refilled slot.
			camera.DisposeDsiDevice(Slot);
			AssertThrows("Invalid camera handle.", () => camera.Open(Slot));
			Assert.True(camera.InitDsiDevice(Slot, true));
		}

		[Fact]
		public void CallsOnAnEmptySlot_ReportAnInvalidHandle()
		{
			// Slot 5 was never initialised, so each of these calls must report an invalid handle.
			AssertThrows("Invalid camera handle.", () => camera.DisposeDsiDevice(5));
			AssertThrows("Invalid camera handle.", () => camera.AbortExposure(5));
			AssertThrows("Invalid camera handle.", () => camera.RequestImage(5));
			AssertThrows("Invalid camera handle.", () => camera.getSerialNum(5));
		}

		[Fact]
		public void OpenClose_AndResetDevice_RestoresSettings()
		{
			Assert.True(camera.DeviceReady(Slot));
			camera.Close(Slot);
			Assert.False(camera.DeviceReady(Slot));
			camera.Open(Slot);
			Assert.True(camera.DeviceReady(Slot));

			// The gain is read first rather than assumed, and +7 guarantees the reset has a change
			// to undo.
			uint gain = camera.GetGain(Slot);
			camera.SetGain(Slot, gain + 7);
			camera.ResetDevice(Slot);
			Assert.Equal(gain, camera.GetGain(Slot));
		}

		[Fact]
		public void SerialNumber_IsTheLittleEndianEepromStart()
		{
			byte[] eeprom = camera.GetEepromData(Slot, 0, 8);
			Assert.Equal(BinaryPrimitives.ReadUInt64LittleEndian(eeprom), camera.getSerialNum(Slot));

			// The second slot is disposed here because the class's Dispose only frees Slot.
			camera.InitDsiDevice(Slot + 1, true);
			Assert.NotEqual(camera.getSerialNum(Slot), camera.getSerialNum(Slot + 1));
			camera.DisposeDsiDevice(Slot + 1);
		}

		[Fact]
		public void RequestImage_CapturesInTheBackground_AndAbortEndsTheExposure()
		{
			camera.SetTestPatternMode(Slot, true);
			// A 60 s exposure keeps the capture running through the checks that follow, until the
			// abort ends it.
			camera.SetExposureTime(Slot, 60000);
			camera.RequestImage(Slot);
			Assert.False(camera.ImageReady(Slot));
			camera.GetImage(Slot, out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd,
				out int rawHeight, out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY);
			Assert.Equal(IntPtr.Zero, even);
			Assert.Equal(IntPtr.Zero, odd);
			Assert.Equal(new[] { -1, -1, -1, -1, -1, -1, -1, -1, -1 },
				new[] { rawWidth, rawHeightEven, rawHeightOdd, rawHeight, rawBpp, imgWidth, imgHeight, imgOffsetX, imgOffsetY });

			// The abort ends the exposure early, and the frame is still read out and reported
			// ready.
			camera.AbortExposure(Slot);
			Assert.True(SpinWait.SpinUntil(() => camera.ImageReady(Slot), 5000), "The abort did not end the exposure.");
			camera.GetImage(Slot, out even, out odd, out rawWidth, out rawHeightEven, out rawHeightOdd,
				out rawHeight, out rawBpp, out imgWidth, out imgHeight, out imgOffsetX, out imgOffsetY);
			Assert.Equal(camera.GetRawWidth(Slot), rawWidth);
			// Two bytes a pixel is the default after reset. Example: raw row 5, pixel 639 lies in
			// the odd buffer at byte (2 * 640 + 639) * 2 = 3838 and reads 644.
			Assert.Equal(2, rawBpp);
			// Raw row y is row y / 2 of the even or odd buffer, and its pixel x reads x + y.
			for (int y = 0; y < rawHeight; y++)
				foreach (int x in new[] { 0, rawWidth - 1 })
					Assert.Equal(x + y, Marshal.ReadInt16(y % 2 == 0 ? even : odd, ((y / 2) * rawWidth + x) * rawBpp));

			// A read that fails, here on a camera closed during the exposure, ends the capture with
			// no image, and the slot takes the next request.
			camera.RequestImage(Slot);
			// Closing before the abort means the read after the wait finds the camera closed and
			// fails.
			camera.Close(Slot);
			camera.AbortExposure(Slot);
			Assert.True(SpinWait.SpinUntil(() => camera.ImageReady(Slot), 5000), "A failed read left the capture pending.");
			camera.GetImage(Slot, out even, out odd, out rawWidth, out rawHeightEven, out rawHeightOdd,
				out rawHeight, out rawBpp, out imgWidth, out imgHeight, out imgOffsetX, out imgOffsetY);
			// A failed read reports a width of 0, which tells it apart from a still-pending
			// capture, which reports -1.
			Assert.Equal(IntPtr.Zero, even);
			Assert.Equal(0, rawWidth);
			// The camera is reopened and a 1 ms frame captured to show that the slot accepts the
			// next request.
			camera.Open(Slot);
			camera.SetExposureTime(Slot, 1);
			Capture();
			camera.GetImage(Slot, out even, out odd, out rawWidth, out rawHeightEven, out rawHeightOdd,
				out rawHeight, out rawBpp, out imgWidth, out imgHeight, out imgOffsetX, out imgOffsetY);
			Assert.NotEqual(IntPtr.Zero, even);
		}

		[Fact]
		public void SettingsAndAdRegisters_ReadBackWhatWasSet()
		{
			camera.SetExposureMode(Slot, DsiExposureMode.Fast);
			camera.SetExposureTime(Slot, 250);
			camera.SetGain(Slot, 40);
			camera.SetOffset(Slot, 90);
			camera.SetReadoutMode(Slot, DsiReadoutMode.Single);
			camera.SetReadoutSpeed(Slot, DsiReadoutSpeed.High);
			camera.SetFlushMode(Slot, DsiFlushMode.Never);
			camera.SetCleanMode(Slot, DsiCleanMode.On);
			camera.SetVddMode(Slot, DsiVddMode.Off);
			camera.SetNormalModeReadoutDelay(Slot, 3);
			camera.SetRowCountEven(Slot, 11);
			camera.SetRowCountOdd(Slot, 12);
			camera.SetAdRegister(Slot, DsiAdRegister.Offset, 0x1234);

			Assert.Equal(DsiExposureMode.Fast, camera.GetExposureMode(Slot));
			Assert.Equal(250u, camera.GetExposureTime(Slot));
			Assert.Equal(40u, camera.GetGain(Slot));
			Assert.Equal(90u, camera.GetOffset(Slot));
			Assert.Equal(DsiReadoutMode.Single, camera.GetReadoutMode(Slot));
			Assert.Equal(DsiReadoutSpeed.High, camera.GetReadoutSpeed(Slot));
			Assert.Equal(DsiFlushMode.Never, camera.GetFlushMode(Slot));
			Assert.Equal(DsiCleanMode.On, camera.GetCleanMode(Slot));
			Assert.Equal(DsiVddMode.Off, camera.GetVddMode(Slot));
			Assert.Equal(3, camera.GetNormalModeReadoutDelay(Slot));
			Assert.Equal(11, camera.GetRowCountEven(Slot));
			Assert.Equal(12, camera.GetRowCountOdd(Slot));
			Assert.Equal(0x1234, camera.GetAdRegister(Slot, DsiAdRegister.Offset));
		}

		[Fact]
		public void ChangedGeometry_IsWhatTheNextFrameReports()
		{
			camera.SetExposureTime(Slot, 1);
			camera.SetTestPatternMode(Slot, true);
			camera.SetRawWidth(Slot, 16);
			camera.SetRawHeight(Slot, 9);
			camera.SetRawHeightEven(Slot, 5);
			camera.SetRawHeightOdd(Slot, 4);
			camera.SetRawBpp(Slot, 4);
			camera.SetImgWidth(Slot, 12);
			camera.SetImgHeight(Slot, 8);
			camera.SetImgOffsetX(Slot, 2);
			camera.SetImgOffsetY(Slot, 1);
			Capture();

			camera.GetImage(Slot, out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd,
				out int rawHeight, out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY);
			// The order matches GetImage's out parameters: raw width, even rows, odd rows, raw
			// height, bytes a pixel, image width, image height, then the x and y offsets.
			int[] geometry = { 16, 5, 4, 9, 4, 12, 8, 2, 1 };
			Assert.Equal(geometry, new[] { camera.GetRawWidth(Slot), camera.GetRawHeightEven(Slot), camera.GetRawHeightOdd(Slot),
				camera.GetRawHeight(Slot), camera.GetRawBpp(Slot), camera.GetImgWidth(Slot), camera.GetImgHeight(Slot),
				camera.GetImgOffsetX(Slot), camera.GetImgOffsetY(Slot) });
			// The odd buffer holds 4 rows of 16 pixels of 4 bytes each, so its last pixel starts
			// at byte (4 * 16 - 1) * 4 = 252. Odd row 3 is raw row 7, so the pixel reads 15 + 7 =
			// 22.
			Assert.Equal(geometry,
				new[] { rawWidth, rawHeightEven, rawHeightOdd, rawHeight, rawBpp, imgWidth, imgHeight, imgOffsetX, imgOffsetY });
			// The last pixel of the odd buffer is raw pixel (15, 7).
			Assert.Equal(15 + 7, Marshal.ReadInt32(odd, (4 * 16 - 1) * 4));
		}

		[Fact]
		public void AverageFramerateAndTimestamp_FollowTheFrames()
		{
			// A 20 ms exposure separates the two frames in time, so the second timestamp and the
			// elapsed time between frames are both larger than zero.
			camera.SetExposureTime(Slot, 20);
			camera.SetCalculateAverageFramerate(Slot, true);
			Capture();
			uint firstTimestamp = camera.Timestamp(Slot);
			// A single counted frame gives a rate of 0, because the rate needs at least two
			// frames.
			Assert.Equal(0, camera.GetAverageFramerate(Slot));
			Capture();

			Assert.True(camera.Timestamp(Slot) > firstTimestamp);
			Assert.True(camera.GetAverageFramerate(Slot) > 0);
			// Resetting clears the frame count, so the rate is 0 again until two more frames
			// arrive.
			camera.ResetAverageFramerate(Slot);
			Assert.Equal(0, camera.GetAverageFramerate(Slot));
		}
	}
}
