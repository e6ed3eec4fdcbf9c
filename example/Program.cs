// The library's example: lists the attached cameras, then captures one test-pattern frame on a slot in
// simulation mode. Arguments: [camera_num, default 0] [exposure in ms, default 100].
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DsiWrapper2;

int cameraNum = args.Length > 0 ? Int32.Parse(args[0]) : 0;
uint exposure = args.Length > 1 ? UInt32.Parse(args[1]) : 100;

string[] names = new Util().GetDeviceNames();
Console.WriteLine($"{names.Length} camera(s) attached: {String.Join(", ", names)}");

DsiDevice2 camera = new DsiDevice2();
// With true the slot needs no attached camera, so this runs even when the list above is empty.
camera.InitDsiDevice(cameraNum, true);
camera.Open(cameraNum);
Console.WriteLine($"Slot {cameraNum}: serial {camera.getSerialNum(cameraNum)}");

camera.SetExposureTime(cameraNum, exposure);
camera.SetTestPatternMode(cameraNum, true);
camera.RequestImage(cameraNum);
// RequestImage returns at once and the capture runs in the background. The loop polls every 10 ms
// with no timeout, so it waits at least the exposure time.
while (!camera.ImageReady(cameraNum))
	Thread.Sleep(10);
camera.GetImage(cameraNum, out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd,
	out int rawHeight, out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY);
Console.WriteLine($"Raw frame {rawWidth} x {rawHeight} ({rawHeightEven} even and {rawHeightOdd} odd rows, {rawBpp} bytes a pixel); " +
	$"image {imgWidth} x {imgHeight} at ({imgOffsetX}, {imgOffsetY})");
for (int row = 0; row < 4; row++)
{
	// Even rows sit in one buffer and odd rows in the other, so raw row y is row y / 2 of its
	// buffer. Example: row 3 with 640 pixels of 2 bytes starts 1280 bytes into the odd buffer.
	IntPtr rowStart = (row % 2 == 0 ? even : odd) + (row / 2) * rawWidth * rawBpp;
	int[] pixels = new int[6];
	for (int x = 0; x < pixels.Length; x++)
		pixels[x] = (ushort)Marshal.ReadInt16(rowStart, x * rawBpp);
	Console.WriteLine($"Row {row}: {String.Join(" ", pixels)} ...");
}

camera.Close(cameraNum);
// After this the slot is empty, and further calls on it report an invalid handle.
camera.DisposeDsiDevice(cameraNum);
