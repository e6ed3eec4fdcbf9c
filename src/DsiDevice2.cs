/*
 * Lets COM clients drive up to 16 DSI cameras through DsiDevice2. DsiDevice2 keeps one DsiDevice
 * per slot number 0 to 15 and forwards each call to it, after checking the number and that the
 * slot holds a device. InitDsiDevice fills a slot and DisposeDsiDevice empties it; the other
 * methods that take camera_num throw InvalidOperationException on an empty slot. Capture runs
 * asynchronously: RequestImage starts a thread running Go, which stores the device's GetImage
 * results in that slot's AnImage record and then sets its done flag. The client polls ImageReady
 * and then reads the stored record with GetImage; Util lists device names.
 */
using System;
using Dsi;
using System.Runtime.InteropServices;

namespace DsiWrapper2
{
	/// <summary>
	/// ActiveX interface for communicating with a DSI camera
	/// </summary>
	[ComVisible(true),
	ClassInterface(ClassInterfaceType.None),
	Guid("059C2A7C-42F8-4F85-B149-2FE4535D3B62")]
	public class DsiDevice2 : IDsiDevice2
	{
	/// <summary>
	/// Fills slot camera_num with a new DsiDevice and passes simulationMode straight to its
	/// constructor. The slot must be empty, so a number already in use has to go through
	/// DisposeDsiDevice before it can be initialised again.
	/// </summary>
	public bool InitDsiDevice(int camera_num, bool simulationMode)
		{
		// Test out camera_num range
		if ( (camera_num < 0) || (camera_num > 15))		
			throw new InvalidOperationException("Invalid camera select.");

		// A second init of an occupied slot is refused rather than overwriting it, which would
		// drop the earlier DsiDevice without disposing it.
		if (DD[camera_num] != null)
			throw new InvalidOperationException("Camera already initalized.");

		// The device path index is the slot number. For example, camera_num 3 opens
		// "\\?\MeadeDsi3".
		DD[camera_num] = new DsiDevice(@"\\?\MeadeDsi" + camera_num, simulationMode);

		// A C# new expression never yields null, so this returns true whenever construction
		// succeeds. If the DsiDevice constructor throws, the exception reaches the caller and the
		// slot stays null.
		if (DD[camera_num] != null)
			return true;
		else			
			return false;
		}

		/// <summary>
		/// Disposes the slot's device and empties the slot, after which the same number can be
		/// passed to InitDsiDevice again. Calling it on an empty slot throws instead of doing
		/// nothing.
		/// </summary>
		public void DisposeDsiDevice(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			((Win32.Device)DD[camera_num]).Dispose();
			// Clearing the slot is what makes later calls with this camera_num fail the handle
			// check, and what lets InitDsiDevice accept the number again.
			DD[camera_num] = null;
		}

	#region IDsiDevice Members

		/// <summary>
		/// One device per camera number, indexed directly by camera_num; the length 16 is why every
		/// range check accepts only 0 through 15. A null entry means the slot is not initialised.
		/// </summary>
		private DsiDevice [] DD = new DsiDevice[16];

		/// <summary>
		/// Capture state for each slot, written by the Go thread and read by RequestImage,
		/// ImageReady and GetImage. Because AnImage is a struct, thisImage[i].field reads and
		/// writes the array element itself, not a copy.
		/// </summary>
		AnImage [] thisImage = new AnImage[16];

		/// <summary>
		/// Every slot starts with done = true and all other fields zero. Before any capture,
		/// RequestImage may therefore start a thread, ImageReady reports true, and GetImage returns
		/// zero pointers and sizes rather than the -1 in-progress values.
		/// </summary>
		public DsiDevice2()
		{
			for (int x = 0; x<16; x++)
				thisImage[x].done = true;
		}

		/// <summary>
		/// Builds the serial number from the first 8 EEPROM bytes, least significant byte first.
		/// For bytes 0x01, 0x02 followed by six zeros, the result is 0x01 + (0x02 &lt;&lt; 8) =
		/// 513.
		/// </summary>
		public ulong getSerialNum(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			UInt64 serial = 0;
			// Any exception is swallowed, so if GetEepromData fails, serial is still 0 and 0 is
			// returned rather than an error reaching the COM caller.
			try 
			{
				byte[] eeprom = DD[camera_num].GetEepromData(0, 8);
				// Byte i lands in bits 8*i to 8*i+7. The cast to ulong happens before the shift,
				// so byte 7 reaches bits 56 to 63 instead of being lost to 32-bit int arithmetic.
				for (int i = 0; i < 8; i++)
					serial += (ulong)eeprom[i] << (i * 8);
			}
			catch {}
			return serial;
		}

		/// <summary>
		/// The register value comes back from the device unchanged as 16 bits; SetAdRegister below
		/// writes the same registers.
		/// </summary>
		public ushort GetAdRegister(int camera_num, DsiAdRegister register)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].GetAdRegister(register);
		}

		/// <summary>
		/// offset and length reach the device as given; no bounds check is made here, so any limits
		/// are those of DsiDevice.GetEepromData.
		/// </summary>
		public byte [] GetEepromData(int camera_num, int offset, int length)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].GetEepromData(offset, length);
		}

		/// <summary>
		/// Reads the same DsiDevice state that ResetAverageFramerate and the
		/// CalculateAverageFramerate getter and setter act on for this slot.
		/// </summary>
		public double GetAverageFramerate(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].GetAverageFramerate();
		}

		/// <summary>
		/// code is passed through unchanged; what each code selects is decided by
		/// DsiDevice.GetDebugValue.
		/// </summary>
		public ushort GetDebugValue(int camera_num, byte code)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].GetDebugValue(code);
		}
		/// <summary>
		/// Returns the device's settings string as it comes; nothing here parses it.
		/// </summary>
		public string GetDriverSettings(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].GetDriverSettings();
		}

		/// <summary>
		/// Thread body started by RequestImage. Param is the boxed camera number, which is also the
		/// index into thisImage. The device read runs on this thread, so the COM caller of
		/// RequestImage is not held while it runs.
		/// </summary>
		public void Go(object Param)
		{
			// Unboxing needs a boxed int; RequestImage passes camera_num, an int, so the cast
			// holds.
			int index = (int)Param;
			try
			{
				// Passing thisImage[index].field as an out argument writes into the array element
				// in place. The device is chosen by cameraNum, which RequestImage set to the same
				// value as index.
				DD[thisImage[index].cameraNum].GetImage(out thisImage[index].evenBuffer,  out thisImage[index].oddBuffer, out thisImage[index].p_rawWidth, out thisImage[index].p_rawHeightEven, out thisImage[index].p_rawHeightOdd, out thisImage[index].p_rawHeight, out thisImage[index].p_rawBpp, out thisImage[index].p_imgWidth, out thisImage[index].p_imgHeight, out thisImage[index].p_imgOffsetX, out thisImage[index].p_imgOffsetY);
			}
			catch
			{
				// A failed read (camera closed, removed or disposed) leaves no image: GetImage then
				// returns zero pointers and zero sizes, as before the first capture.
				thisImage[index] = new AnImage();
			}
			// done is set only after every field has been written, or after a failed read has
			// cleared them all. A caller that sees done = true through ImageReady therefore reads a
			// complete set of values in GetImage.
			thisImage[index].done = true;
		}

		/// <summary>
		/// Starts one capture for the slot on a separate thread and returns at once. The caller
		/// then polls ImageReady and fetches the results with GetImage.
		/// </summary>
		public void RequestImage(int camera_num) 
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");
			// While done is false, a capture thread for this slot is still running. A repeated
			// request is therefore ignored without error, instead of starting a second thread
			// writing the same AnImage.
			if (thisImage[camera_num].done ==true)//Only start a new thread if no other thread with same camera_num is running
			{
				// cameraNum must be set before the thread starts, because Go reads it to pick the
				// device.
				thisImage[camera_num].cameraNum = camera_num;
				// Clearing done before Start means ImageReady returns false and GetImage returns
				// -1 values right after this call, even if the new thread has not run yet.
				thisImage[camera_num].done = false;
				System.Threading.Thread T = new System.Threading.Thread(Go);
				// Thread.Start(object) boxes camera_num; it reaches Go as Param.
				T.Start(camera_num);
			}
		}

		/// <summary>
		/// Only the device is told to abort; thisImage is not touched, so done turns true only when
		/// the running Go thread returns.
		/// </summary>
		public void AbortExposure(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].AbortExposure();
		}

		/// <summary>
		/// Reports the done flag only, not whether an image exists. It is also true before the
		/// first RequestImage and after a failed read, when GetImage yields zero sizes.
		/// </summary>
		public bool ImageReady(int camera_num) 
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return thisImage[camera_num].done;
		}
		
		/// <summary>
		/// Copies the slot's last stored capture results and does not talk to the device. While a
		/// capture runs (done false), every size comes back as -1 and both pointers as IntPtr.Zero.
		/// A caller can thus tell "not ready" (-1) from the zero sizes left by the constructor or
		/// by a failed read.
		/// </summary>
		public void GetImage(int camera_num, out IntPtr evenBuffer, out IntPtr oddBuffer, out int p_rawWidth, out int p_rawHeightEven, out int p_rawHeightOdd, out int p_rawHeight, out int p_rawBpp, out int p_imgWidth, out int p_imgHeight, out int p_imgOffsetX, out int p_imgOffsetY)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			if (thisImage[camera_num].done == true)
			{
				// The pointers are handed on exactly as DsiDevice.GetImage returned them; this
				// class neither copies nor frees the memory behind them.
				evenBuffer = thisImage[camera_num].evenBuffer;
				oddBuffer = thisImage[camera_num].oddBuffer;
				p_rawWidth = thisImage[camera_num].p_rawWidth;
				p_rawHeightEven = thisImage[camera_num].p_rawHeightEven;
				p_rawHeightOdd = thisImage[camera_num].p_rawHeightOdd;
				p_rawHeight = thisImage[camera_num].p_rawHeight;
				p_rawBpp = thisImage[camera_num].p_rawBpp;
				p_imgWidth = thisImage[camera_num].p_imgWidth;
				p_imgHeight = thisImage[camera_num].p_imgHeight;
				p_imgOffsetX = thisImage[camera_num].p_imgOffsetX;
				p_imgOffsetY = thisImage[camera_num].p_imgOffsetY;
			}
			else
			{
				evenBuffer = IntPtr.Zero;
				oddBuffer = IntPtr.Zero;
				p_rawWidth = -1;
				p_rawHeightEven = -1;
				p_rawHeightOdd = -1;
				p_rawHeight = -1;
				p_rawBpp = -1;
				p_imgWidth = -1;
				p_imgHeight = -1;
				p_imgOffsetX = -1;
				p_imgOffsetY = -1;
			}
		}

		/// <summary>
		/// Open and Close act on the existing DsiDevice and leave DD[camera_num] filled, unlike
		/// InitDsiDevice and DisposeDsiDevice, which create and discard it. Open is therefore
		/// always called on the object created by InitDsiDevice.
		/// </summary>
		public void Open(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].Open();
		}

		/// <summary>
		/// Close goes through the Win32.Device conversion, as DisposeDsiDevice does. The slot stays
		/// non-null, so later calls still pass the handle check and thisImage keeps its last
		/// results.
		/// </summary>
		public void Close(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			((Win32.Device)DD[camera_num]).Close();
		}

		/// <summary>
		/// Acts on the framerate state read by GetAverageFramerate for this slot only.
		/// </summary>
		public void ResetAverageFramerate(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ResetAverageFramerate();
		}

		/// <summary>
		/// Resets through the device only; the slot and its stored capture results in thisImage are
		/// left as they are.
		/// </summary>
		public void ResetDevice(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ResetDevice();
		}

		/// <summary>
		/// val is a uint although GetAdRegister returns a ushort; no range check is made here, and
		/// the value goes to DsiDevice.SetAdRegister as given.
		/// </summary>
		public void SetAdRegister(int camera_num, DsiAdRegister register, uint val)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].SetAdRegister(register, val);
		}

		/// <summary>
		/// BusSpeed, DeviceReady, DriverReady, ImagerFamily, ImagerModel, Temp, Timestamp and
		/// WasRemoved are read-only here: each reads one property of the slot's device and has no
		/// setter in this class.
		/// </summary>
		public DsiBusSpeeds BusSpeed(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].BusSpeed;
		}

		/// <summary>
		/// Returns the flag that SetCalculateAverageFramerate writes on the same device property.
		/// </summary>
		public bool GetCalculateAverageFramerate(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].CalculateAverageFramerate;
		}

		/// <summary>
		/// The flag goes to DsiDevice.CalculateAverageFramerate unchanged; GetAverageFramerate
		/// reads the result of that calculation.
		/// </summary>
		public void SetCalculateAverageFramerate(int camera_num, bool value)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].CalculateAverageFramerate = value;
		}

		/// <summary>
		/// CcdVdd and PowerSupply are write-only in this class: they set the device property and
		/// have no getter here.
		/// </summary>
		public void CcdVdd(int camera_num, bool value)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].CcdVdd = value;
		}

		/// <summary>
		/// Get/Set pairs like CleanMode read and write the same DsiDevice property with no caching
		/// here, so each get reflects the device's current value.
		/// </summary>
		public DsiCleanMode GetCleanMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].CleanMode;
		}
		
		/// <summary>
		/// The mode is stored on the device as given; no check of the enum value is made here.
		/// </summary>
		public void SetCleanMode(int camera_num, DsiCleanMode mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].CleanMode = mode;
		}

		/// <summary>
		/// DeviceReady and DriverReady are separate device properties read on each call; neither is
		/// cached in this class.
		/// </summary>
		public bool DeviceReady(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].DeviceReady;
		}

		public bool DriverReady(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].DriverReady;
		}

		/// <summary>
		/// Reads the mode last set on the device, whether through SetExposureMode or otherwise.
		/// </summary>
		public DsiExposureMode GetExposureMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ExposureMode;
		}
		
		/// <summary>
		/// The enum value goes to the device unchanged; this wrapper does not validate it.
		/// </summary>
		public void SetExposureMode(int camera_num, DsiExposureMode mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ExposureMode = mode;
		}

		/// <summary>
		/// Returns the device's ExposureTime as a uint in whatever units DsiDevice uses; no
		/// conversion happens here.
		/// </summary>
		public uint GetExposureTime(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ExposureTime;
		}
		
		/// <summary>
		/// No range check on time here; the value goes to DsiDevice.ExposureTime as given.
		/// </summary>
		public void SetExposureTime(int camera_num, uint time)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ExposureTime = time;
		}

		/// <summary>
		/// Reads the device's current flush mode on each call.
		/// </summary>
		public DsiFlushMode GetFlushMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].FlushMode;
		}

		/// <summary>
		/// The mode reaches DsiDevice.FlushMode unchanged.
		/// </summary>
		public void SetFlushMode(int camera_num, DsiFlushMode mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].FlushMode = mode;
		}

		/// <summary>
		/// Returns the device's current Gain; the setter below writes the same property.
		/// </summary>
		public uint GetGain(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].Gain;
		}
		
		/// <summary>
		/// No range check on gain here; any limits are those of DsiDevice.Gain.
		/// </summary>
		public void SetGain(int camera_num, uint gain)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].Gain = gain;
		}

		public byte ImagerFamily(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImagerFamily;
		}

		public byte ImagerModel(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImagerModel;
		}

		/// <summary>
		/// Reads the same property SetNormalModeReadoutDelay writes, as a 16-bit value.
		/// </summary>
		public ushort GetNormalModeReadoutDelay(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].NormalModeReadoutDelay;
		}
		
		/// <summary>
		/// delay is a ushort, so values above 65535 cannot be passed from COM through this method.
		/// </summary>
		public void SetNormalModeReadoutDelay(int camera_num, ushort delay)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].NormalModeReadoutDelay = delay;
		}

		/// <summary>
		/// Returns the device's current Offset property.
		/// </summary>
		public uint GetOffset(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].Offset;
		}
		
		/// <summary>
		/// offset reaches DsiDevice.Offset unchanged; this class does no bounds check.
		/// </summary>
		public void SetOffset(int camera_num, uint offset)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].Offset = offset;
		}

		public void PowerSupply(int camera_num, bool value)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].PowerSupply = value;
		}

		/// <summary>
		/// ReadoutMode and ReadoutSpeed each have a getter and setter here, forwarding to the
		/// device property without validation.
		/// </summary>
		public DsiReadoutMode GetReadoutMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ReadoutMode;
		}
		
		public void SetReadoutMode(int camera_num, DsiReadoutMode mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ReadoutMode = mode;
		}

		public DsiReadoutSpeed GetReadoutSpeed(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ReadoutSpeed;
		}
		
		public void SetReadoutSpeed(int camera_num, DsiReadoutSpeed speed)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ReadoutSpeed = speed;
		}

		/// <summary>
		/// RowCountEven and RowCountOdd are separate device properties with their own getters and
		/// setters; GetImage's p_rawHeightEven and p_rawHeightOdd come from the last capture
		/// instead.
		/// </summary>
		public ushort GetRowCountEven(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RowCountEven;
		}
		
		public void SetRowCountEven(int camera_num, ushort r)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RowCountEven = r;
		}

		public ushort GetRowCountOdd(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RowCountOdd;
		}
		
		public void SetRowCountOdd(int camera_num, ushort r)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RowCountOdd = r;
		}

		/// <summary>
		/// Reads the device's Temp property anew on each call; nothing is cached here.
		/// </summary>
		public double Temp(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].Temp;
		}
		
		public bool GetTestPatternMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].TestPatternMode;
		}
		
		/// <summary>
		/// The flag goes to DsiDevice.TestPatternMode unchanged and is read back by
		/// GetTestPatternMode.
		/// </summary>
		public void SetTestPatternMode(int camera_num, bool mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].TestPatternMode = mode;
		}

		public uint Timestamp(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].Timestamp;
		}

		/// <summary>
		/// Reads the same VddMode property that SetVddMode writes.
		/// </summary>
		public DsiVddMode GetVddMode(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].VddMode;
		}
		
		public void SetVddMode(int camera_num, DsiVddMode mode)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].VddMode = mode;
		}

		/// <summary>
		/// The slot stays filled even when this is true, so DisposeDsiDevice is still needed to
		/// free the number for InitDsiDevice.
		/// </summary>
		public bool WasRemoved(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].WasRemoved;
		}

		/// <summary>
		/// The geometry getters and setters from here on (ImgHeight, ImgOffsetX/Y, ImgWidth,
		/// RawBpp, RawHeight, RawHeightEven/Odd, RawWidth) act on the device's current properties.
		/// GetImage instead returns the values saved with the last capture, and keeps returning
		/// them until the next capture finishes.
		/// </summary>
		public int GetImgHeight(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImgHeight;
		}
		
		/// <summary>
		/// h goes to the device as given; no range check is made here.
		/// </summary>
		public void SetImgHeight(int camera_num, int h)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ImgHeight = h;
		}

		/// <summary>
		/// Reads the device's current ImgOffsetX, not the p_imgOffsetX saved with the last capture.
		/// </summary>
		public int GetImgOffsetX(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImgOffsetX;
		}
		
		/// <summary>
		/// x is passed on unchanged; any limits are those of DsiDevice.ImgOffsetX.
		/// </summary>
		public void SetImgOffsetX(int camera_num, int x)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ImgOffsetX = x;
		}

		public int GetImgOffsetY(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImgOffsetY;
		}
		
		/// <summary>
		/// y is passed on unchanged; any limits are those of DsiDevice.ImgOffsetY.
		/// </summary>
		public void SetImgOffsetY(int camera_num, int y)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ImgOffsetY = y;
		}

		public int GetImgWidth(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].ImgWidth;
		}
		
		/// <summary>
		/// w is passed on unchanged; this class does no range check.
		/// </summary>
		public void SetImgWidth(int camera_num, int w)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].ImgWidth = w;
		}

		public int GetRawBpp(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RawBpp;
		}
		
		/// <summary>
		/// Bpp goes to DsiDevice.RawBpp as given; a capture already stored in thisImage keeps its
		/// own p_rawBpp.
		/// </summary>
		public void SetRawBpp(int camera_num, int Bpp)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RawBpp = Bpp;
		}

		public int GetRawHeight(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RawHeight;
		}
		
		/// <summary>
		/// h reaches DsiDevice.RawHeight unchanged; RawHeightEven and RawHeightOdd have their own
		/// setters below.
		/// </summary>
		public void SetRawHeight(int camera_num, int h)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RawHeight = h;
		}

		public int GetRawHeightEven(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RawHeightEven;
		}
		
		public void SetRawHeightEven(int camera_num, int h)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RawHeightEven = h;
		}

		public int GetRawHeightOdd(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RawHeightOdd;
		}
		
		public void SetRawHeightOdd(int camera_num, int h)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RawHeightOdd = h;
		}

		/// <summary>
		/// Reads the device's current RawWidth, which may differ from the p_rawWidth stored with
		/// the last capture.
		/// </summary>
		public int GetRawWidth(int camera_num)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			return DD[camera_num].RawWidth;
		}
		
		/// <summary>
		/// w is passed on unchanged to DsiDevice.RawWidth.
		/// </summary>
		public void SetRawWidth(int camera_num, int w)
		{
			// Test out camera_num range
			if ( (camera_num < 0) || (camera_num > 15))		
				throw new InvalidOperationException("Invalid camera select.");
			if (DD[camera_num] == null)
				throw new InvalidOperationException("Invalid camera handle.");

			DD[camera_num].RawWidth = w;
		}

	#endregion
	}

	/// <summary>
	/// Class to allow enumeration of DSI camera devices
	/// </summary>
	[ComVisible(true),
	ClassInterface(ClassInterfaceType.None),
	Guid("6D913192-DAA0-47AC-A9B1-EBB5A4C6558F")]
	public class Util : IUtil
	{
	#region IUtil Members

		/// <summary>
		/// Calls the static Dsi.Util.GetDeviceNames and returns its array unchanged. It needs no
		/// initialised slot; InitDsiDevice builds its device path from the slot number, not from
		/// these names.
		/// </summary>
		public string[] GetDeviceNames()
		{
			return Dsi.Util.GetDeviceNames();
		}
	#endregion
	}

	/// <summary>
	/// One slot's capture result: the out values of DsiDevice.GetImage plus the camera number and a
	/// done flag. default(AnImage) has done false and every size and pointer zero; Go stores it
	/// after a failed read, then sets done.
	/// </summary>
	public struct AnImage
	{
		/// <summary>
		/// Device index read by Go; RequestImage sets it equal to the element's own index in
		/// thisImage.
		/// </summary>
		public int cameraNum;
		/// <summary>
		/// False from RequestImage until Go finishes; true otherwise, including before the first
		/// capture.
		/// </summary>
		public bool done;
		/// <summary>
		/// Buffers as returned by DsiDevice.GetImage; IntPtr.Zero until a capture succeeds and
		/// after a failed one.
		/// </summary>
		public IntPtr oddBuffer;
		public IntPtr evenBuffer;
		/// <summary>
		/// The p_ sizes and offsets are copied out by GetImage; they stay zero until a capture
		/// succeeds.
		/// </summary>
		public int p_rawWidth;
		public int p_rawHeightEven;
		public int p_rawHeightOdd;
		public int p_rawHeight;
		public int p_rawBpp;
		public int p_imgWidth;
		public int p_imgHeight;
		public int p_imgOffsetX;
		public int p_imgOffsetY;
	}
}
