/*
 * Declares two COM-visible interfaces, each pinned to a fixed GUID so COM clients can bind to it
 * by that identifier. IDsiDevice2 exposes camera control, status and image-transfer operations.
 * Every one of its members selects the device with an Int32 camera_num argument. IUtil stands
 * apart from it and returns a list of device names. Only signatures are declared here, so call
 * order and state handling are left to the implementing class.
 */
using System;
using System.Runtime.InteropServices;
using Dsi;

namespace DsiWrapper2
{
	/// <summary>
	/// C# interface used for COM interop.
	/// Contains wrappers for most of the camera device methods.
	/// </summary>
    [Guid("2A8F90EA-DCD1-48F8-AF1B-B6F593235E5D")]
    [ComVisible(true)]
    public interface IDsiDevice2
    {
        /// <summary>
        /// Every member of this interface takes camera_num as its first parameter, so the camera is
        /// chosen per call rather than by binding one object to one camera.
        /// </summary>
        void AbortExposure(Int32 camera_num);
        /// <summary>
        /// The Boolean return is the only result this signature gives for initialization, and
        /// simulationMode is passed in at the same time.
        /// </summary>
        Boolean InitDsiDevice(Int32 camera_num, Boolean simulationMode);
        void DisposeDsiDevice(Int32 camera_num);
        UInt64 getSerialNum(Int32 camera_num);

        UInt16 GetAdRegister(Int32 camera_num, DsiAdRegister register);
        Byte[] GetEepromData(Int32 camera_num, Int32 offset, Int32 length);
        Double GetAverageFramerate(Int32 camera_num);
        UInt16 GetDebugValue(Int32 camera_num, Byte code);
        String GetDriverSettings(Int32 camera_num);
        void RequestImage(Int32 camera_num);
        Boolean ImageReady(Int32 camera_num);
        /// <summary>
        /// The image comes back entirely through out parameters. The two buffers arrive as IntPtr
        /// addresses rather than managed arrays, so the caller must size its reads from the
        /// accompanying raw and image dimensions.
        /// </summary>
        void GetImage(Int32 camera_num, out IntPtr evenBuffer, out IntPtr oddBuffer, out Int32 p_rawWidth, out Int32 p_rawHeightEven, out Int32 p_rawHeightOdd, out Int32 p_rawHeight, out Int32 p_rawBpp, out Int32 p_imgWidth, out Int32 p_imgHeight, out Int32 p_imgOffsetX, out Int32 p_imgOffsetY);
        void Open(Int32 camera_num);
        void Close(Int32 camera_num);
        void ResetAverageFramerate(Int32 camera_num);
        void ResetDevice(Int32 camera_num);
        void SetAdRegister(Int32 camera_num, DsiAdRegister register, UInt32 val);

        /// <summary>
        /// Settings are expressed as separate Get and Set methods rather than COM properties, and a
        /// few members here are read-only.
        /// </summary>
        DsiBusSpeeds BusSpeed(Int32 camera_num);
        Boolean GetCalculateAverageFramerate(Int32 camera_num);
        void SetCalculateAverageFramerate(Int32 camera_num, Boolean value);

        /// <summary>
        /// CcdVdd and PowerSupply only take a Boolean and return nothing, so their state cannot be
        /// read back through this interface.
        /// </summary>
        void CcdVdd(Int32 camera_num, Boolean value);
        DsiCleanMode GetCleanMode(Int32 camera_num);
        void SetCleanMode(Int32 camera_num, DsiCleanMode mode);
        Boolean DeviceReady(Int32 camera_num);
        Boolean DriverReady(Int32 camera_num);

        DsiExposureMode GetExposureMode(Int32 camera_num);
        void SetExposureMode(Int32 camera_num, DsiExposureMode mode);
        UInt32 GetExposureTime(Int32 camera_num);
        void SetExposureTime(Int32 camera_num, UInt32 time);

        DsiFlushMode GetFlushMode(Int32 camera_num);
        void SetFlushMode(Int32 camera_num, DsiFlushMode mode);

        UInt32 GetGain(Int32 camera_num);
        void SetGain(Int32 camera_num, UInt32 gain);

        Byte ImagerFamily(Int32 camera_num);
        Byte ImagerModel(Int32 camera_num);

        UInt16 GetNormalModeReadoutDelay(Int32 camera_num);
        void SetNormalModeReadoutDelay(Int32 camera_num, UInt16 delay);

        UInt32 GetOffset(Int32 camera_num);
        void SetOffset(Int32 camera_num, UInt32 offset);

        void PowerSupply(Int32 camera_num, Boolean value);

        DsiReadoutMode GetReadoutMode(Int32 camera_num);
        void SetReadoutMode(Int32 camera_num, DsiReadoutMode mode);

        DsiReadoutSpeed GetReadoutSpeed(Int32 camera_num);
        void SetReadoutSpeed(Int32 camera_num, DsiReadoutSpeed speed);

        UInt16 GetRowCountEven(Int32 camera_num);
        void SetRowCountEven(Int32 camera_num, UInt16 r);
        UInt16 GetRowCountOdd(Int32 camera_num);
        void SetRowCountOdd(Int32 camera_num, UInt16 r);

        /// <summary>
        /// Temp and Timestamp have no matching setters and only report values.
        /// </summary>
        Double Temp(Int32 camera_num);
        Boolean GetTestPatternMode(Int32 camera_num);
        void SetTestPatternMode(Int32 camera_num, Boolean value);

        UInt32 Timestamp(Int32 camera_num);

        DsiVddMode GetVddMode(Int32 camera_num);
        void SetVddMode(Int32 camera_num, DsiVddMode mode);
        Boolean WasRemoved(Int32 camera_num);

        /// <summary>
        /// These geometry getters and setters cover the same width, height, offset and bit-depth
        /// values that GetImage also returns as out parameters.
        /// </summary>
        Int32 GetImgHeight(Int32 camera_num);
        void SetImgHeight(Int32 camera_num, Int32 h);
        Int32 GetImgOffsetX(Int32 camera_num);
        void SetImgOffsetX(Int32 camera_num, Int32 x);
        Int32 GetImgOffsetY(Int32 camera_num);
        void SetImgOffsetY(Int32 camera_num, Int32 y);
        Int32 GetImgWidth(Int32 camera_num);
        void SetImgWidth(Int32 camera_num, Int32 w);
        Int32 GetRawBpp(Int32 camera_num);
        void SetRawBpp(Int32 camera_num, Int32 Bpp);
        Int32 GetRawHeight(Int32 camera_num);
        void SetRawHeight(Int32 camera_num, Int32 h);
        Int32 GetRawHeightEven(Int32 camera_num);
        void SetRawHeightEven(Int32 camera_num, Int32 h);
        Int32 GetRawHeightOdd(Int32 camera_num);
        void SetRawHeightOdd(Int32 camera_num, Int32 h);
        Int32 GetRawWidth(Int32 camera_num);
        void SetRawWidth(Int32 camera_num, Int32 w);
    }

	/// <summary>
	/// C# interface used for COM interop.
	/// </summary>
	[Guid("DED09AB5-4916-462E-9E73-E1E95CE41935")]
    [ComVisible(true)]
    public interface IUtil
	{
		/// <summary>
		/// This method takes no camera number, unlike every member of IDsiDevice2.
		/// </summary>
		String[] GetDeviceNames();
	}
}
