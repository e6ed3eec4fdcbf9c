// Stand-in for the DSI camera driver: it simulates a camera (settings, EEPROM, frames in unmanaged
// buffers) so DsiWrapper2 runs without the driver or its USB device.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dsi
{
	public enum DsiAdRegister { Configuration, Gain, Offset }
	public enum DsiBusSpeeds { FullSpeed, HighSpeed }
	public enum DsiCleanMode { Off, On }
	public enum DsiExposureMode { Normal, Fast }
	public enum DsiFlushMode { Continuous, BeforeExposure, Never }
	public enum DsiReadoutMode { Dual, Single }
	public enum DsiReadoutSpeed { Normal, High }
	public enum DsiVddMode { Auto, On, Off }

	/// <summary>
	/// A simulated camera. Without simulation mode its path must be one that Util.GetDeviceNames
	/// lists; in simulation mode any path works.
	/// </summary>
	public class DsiDevice : Win32.Device
	{
		private readonly string path;
		private readonly bool simulationMode;
		/// <summary>
		/// Bytes 0 to 7 hold the serial number, byte 8 the imager family and byte 9 the imager model.
		/// </summary>
		private readonly byte[] eeprom = new byte[64];
		private readonly Dictionary<DsiAdRegister, ushort> adRegisters = new Dictionary<DsiAdRegister, ushort>();
		/// <summary>
		/// Set by AbortExposure and taken by the exposure that it ends.
		/// </summary>
		private readonly AutoResetEvent abort = new AutoResetEvent(false);
		private readonly Stopwatch sinceOpen = new Stopwatch();
		private readonly object framerateLock = new object();
		private IntPtr evenBuffer, oddBuffer;
		private int framesCounted;
		private long firstFrameTicks, lastFrameTicks;
		private bool wasOpened;

		public DsiDevice(string path, bool simulationMode)
		{
			if (!simulationMode && !Util.GetDeviceNames().Contains(path))
				throw new IOException("No DSI camera is attached at " + path + ".");
			this.path = path;
			this.simulationMode = simulationMode;

			// The serial is an FNV-1a hash of the path: the same path always gives the same serial.
			ulong serial = 14695981039346656037;
			foreach (char c in path)
				serial = (serial ^ c) * 1099511628211;
			BinaryPrimitives.WriteUInt64LittleEndian(eeprom, serial);
			eeprom[8] = 1;
			eeprom[9] = 2;

			DriverReady = true;
			ResetDevice();
		}

		public DsiExposureMode ExposureMode { get; set; }
		/// <summary>
		/// Exposure time in milliseconds.
		/// </summary>
		public uint ExposureTime { get; set; }
		public uint Gain { get; set; }
		/// <summary>
		/// The value every pixel of a dark frame reads.
		/// </summary>
		public uint Offset { get; set; }
		public DsiReadoutMode ReadoutMode { get; set; }
		public DsiReadoutSpeed ReadoutSpeed { get; set; }
		public DsiFlushMode FlushMode { get; set; }
		public DsiCleanMode CleanMode { get; set; }
		public DsiVddMode VddMode { get; set; }
		/// <summary>
		/// When true, each pixel reads its column plus its row in the raw frame.
		/// </summary>
		public bool TestPatternMode { get; set; }
		public ushort NormalModeReadoutDelay { get; set; }
		public ushort RowCountEven { get; set; }
		public ushort RowCountOdd { get; set; }
		public bool CalculateAverageFramerate { get; set; }
		public bool CcdVdd { private get; set; }
		public bool PowerSupply { private get; set; }

		public int ImgWidth { get; set; }
		public int ImgHeight { get; set; }
		public int ImgOffsetX { get; set; }
		public int ImgOffsetY { get; set; }
		public int RawWidth { get; set; }
		public int RawHeight { get; set; }
		public int RawHeightEven { get; set; }
		public int RawHeightOdd { get; set; }
		/// <summary>
		/// Bytes per pixel.
		/// </summary>
		public int RawBpp { get; set; }

		public bool DeviceReady { get; private set; }
		public bool DriverReady { get; private set; }
		/// <summary>
		/// Milliseconds from Open to the start of the last exposure.
		/// </summary>
		public uint Timestamp { get; private set; }
		/// <summary>
		/// True once a camera opened without simulation mode is no longer attached.
		/// </summary>
		public bool WasRemoved
		{
			get { return wasOpened && !simulationMode && !Util.GetDeviceNames().Contains(path); }
		}
		/// <summary>
		/// The stand-in has no sensor: a plain ambient reading in degrees Celsius.
		/// </summary>
		public double Temp { get { return 20.0; } }
		public DsiBusSpeeds BusSpeed { get { return DsiBusSpeeds.HighSpeed; } }
		public byte ImagerFamily { get { return eeprom[8]; } }
		public byte ImagerModel { get { return eeprom[9]; } }

		public void Open()
		{
			sinceOpen.Restart();
			DeviceReady = true;
			wasOpened = true;
		}

		public override void Close()
		{
			DeviceReady = false;
		}

		/// <summary>
		/// Closes the camera and frees the last frame's buffers.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			FreeFrame();
			DriverReady = false;
		}

		/// <summary>
		/// Restores every setting to its default: a 640 x 480 sensor read as 240 even and 240 odd
		/// rows of 2 bytes a pixel.
		/// </summary>
		public void ResetDevice()
		{
			ExposureMode = DsiExposureMode.Normal;
			ExposureTime = 100;
			Gain = 0;
			Offset = 0;
			ReadoutMode = DsiReadoutMode.Dual;
			ReadoutSpeed = DsiReadoutSpeed.Normal;
			FlushMode = DsiFlushMode.Continuous;
			CleanMode = DsiCleanMode.Off;
			VddMode = DsiVddMode.Auto;
			TestPatternMode = false;
			NormalModeReadoutDelay = 0;
			RowCountEven = 240;
			RowCountOdd = 240;
			CalculateAverageFramerate = false;
			CcdVdd = true;
			PowerSupply = true;
			ImgWidth = 640;
			ImgHeight = 480;
			ImgOffsetX = 0;
			ImgOffsetY = 0;
			RawWidth = 640;
			RawHeight = 480;
			RawHeightEven = 240;
			RawHeightOdd = 240;
			RawBpp = 2;
			adRegisters.Clear();
		}

		public ushort GetAdRegister(DsiAdRegister register)
		{
			ushort val;
			adRegisters.TryGetValue(register, out val);
			return val;
		}

		public void SetAdRegister(DsiAdRegister register, uint val)
		{
			adRegisters[register] = (ushort)val;
		}

		public byte[] GetEepromData(int offset, int length)
		{
			if (offset < 0 || length < 0 || offset + length > eeprom.Length)
				throw new ArgumentOutOfRangeException(nameof(offset), "The range lies outside the EEPROM.");
			return eeprom.Skip(offset).Take(length).ToArray();
		}

		/// <summary>
		/// Reads the 16-bit little-endian word at EEPROM address code.
		/// </summary>
		public ushort GetDebugValue(byte code)
		{
			return BinaryPrimitives.ReadUInt16LittleEndian(GetEepromData(code, 2));
		}

		public string GetDriverSettings()
		{
			return $"ExposureMode={ExposureMode}\nExposureTime={ExposureTime}\nGain={Gain}\nOffset={Offset}\n" +
				$"ReadoutMode={ReadoutMode}\nReadoutSpeed={ReadoutSpeed}\nFlushMode={FlushMode}\nCleanMode={CleanMode}\n" +
				$"VddMode={VddMode}\nTestPatternMode={TestPatternMode}\nNormalModeReadoutDelay={NormalModeReadoutDelay}\n" +
				$"RowCountEven={RowCountEven}\nRowCountOdd={RowCountOdd}\nCcdVdd={CcdVdd}\nPowerSupply={PowerSupply}\n" +
				$"RawWidth={RawWidth}\nRawHeight={RawHeight}\nRawHeightEven={RawHeightEven}\nRawHeightOdd={RawHeightOdd}\n" +
				$"RawBpp={RawBpp}\nImgWidth={ImgWidth}\nImgHeight={ImgHeight}\nImgOffsetX={ImgOffsetX}\nImgOffsetY={ImgOffsetY}";
		}

		/// <summary>
		/// Ends the running exposure early, or the next one when none is running.
		/// </summary>
		public void AbortExposure()
		{
			abort.Set();
		}

		/// <summary>
		/// Exposes for ExposureTime ms or until AbortExposure, then reads the frame out: the even rows
		/// of the raw frame into one unmanaged buffer and the odd rows into another. The buffers stay
		/// valid until the next frame is read or the device is disposed. A camera closed before the
		/// exposure ends throws an IOException.
		/// </summary>
		public void GetImage(out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd, out int rawHeight, out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY)
		{
			Timestamp = (uint)sinceOpen.ElapsedMilliseconds;
			abort.WaitOne((int)Math.Min(ExposureTime, Int32.MaxValue));
			if (!DeviceReady)
				throw new IOException("The camera at " + path + " is not open.");

			rawWidth = RawWidth;
			rawHeightEven = RawHeightEven;
			rawHeightOdd = RawHeightOdd;
			rawHeight = RawHeight;
			rawBpp = RawBpp;
			imgWidth = ImgWidth;
			imgHeight = ImgHeight;
			imgOffsetX = ImgOffsetX;
			imgOffsetY = ImgOffsetY;
			FreeFrame();
			even = evenBuffer = ReadRows(0, rawWidth, rawHeightEven, rawBpp);
			odd = oddBuffer = ReadRows(1, rawWidth, rawHeightOdd, rawBpp);

			if (CalculateAverageFramerate)
				lock (framerateLock)
				{
					lastFrameTicks = Stopwatch.GetTimestamp();
					if (framesCounted++ == 0)
						firstFrameTicks = lastFrameTicks;
				}
		}

		/// <summary>
		/// Frames per second since ResetAverageFramerate, counted while CalculateAverageFramerate is
		/// true; 0 before two frames.
		/// </summary>
		public double GetAverageFramerate()
		{
			lock (framerateLock)
			{
				if (framesCounted < 2)
					return 0;
				return (framesCounted - 1) * (double)Stopwatch.Frequency / (lastFrameTicks - firstFrameTicks);
			}
		}

		public void ResetAverageFramerate()
		{
			lock (framerateLock)
				framesCounted = 0;
		}

		/// <summary>
		/// Reads every second raw row from firstRow on into a new unmanaged buffer, pixels
		/// little-endian.
		/// </summary>
		private IntPtr ReadRows(int firstRow, int width, int rows, int bpp)
		{
			byte[] data = new byte[width * rows * bpp];
			for (int r = 0; r < rows; r++)
				for (int x = 0; x < width; x++)
				{
					long value = TestPatternMode ? x + firstRow + 2 * r : Offset;
					for (int b = 0; b < bpp; b++)
						data[(r * width + x) * bpp + b] = (byte)(value >> (8 * b));
				}
			IntPtr buffer = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, buffer, data.Length);
			return buffer;
		}

		private void FreeFrame()
		{
			Marshal.FreeHGlobal(evenBuffer);
			Marshal.FreeHGlobal(oddBuffer);
			evenBuffer = oddBuffer = IntPtr.Zero;
		}
	}
}
