/*
 * Wraps the native owlift.dll API around one device handle per object. Static methods enumerate
 * devices, look one up by capture filter, or open a recording file, and each returns OwDev objects
 * that own a native handle in m_ndev; every instance member passes that handle to the library.
 * Calls that return OwStatus go through ToException, which turns any non-OK status into an
 * OwException carrying the library's message and the device's host, sensor and firmware error
 * codes. Live or replayed frames reach PrivCaptureProcHandler, which copies each native buffer
 * into a managed array before calling the user's delegate. The handle is freed at most once, by
 * Release, which the finalizer calls.
 */
using System;
using System.Runtime.InteropServices;

namespace OWLIFT
{
	public class OwDev
	{
		/// <summary>
		/// Every DllImport below names this constant, so changing it changes the library that all
		/// the extern methods load from.
		/// </summary>
		const string DLLName = "owlift.dll";
		/// <summary>
		/// Native device handle; zero means no handle. Release tests for zero so the handle is
		/// freed at most once, but the other instance members pass it to the library without
		/// checking.
		/// </summary>
		UIntPtr m_ndev = UIntPtr.Zero;

		// capture callback:
		// void CALLBACK capProc(PNODEVICE dev, uint8_t* buf, uint32_t bufLen, void* userData);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe delegate void PrivCaptureProc(UIntPtr dev, byte* buf, uint bufLen, void* userData);
		/// <summary>
		/// User-facing frame callback. It receives a managed copy of the frame bytes, so it may
		/// keep the array after it returns.
		/// </summary>
		public delegate void OwLibCaptureProc(byte[] buf);
		/// <summary>
		/// The delegate handed to native code is stored here. Native code holds no reference the
		/// garbage collector can see, so this field is what keeps the delegate alive while the
		/// OwDev is reachable.
		/// </summary>
		PrivCaptureProc m_capProcPriv;
		/// <summary>
		/// User callback called from PrivCaptureProcHandler; while it is null, incoming frames are
		/// dropped without being copied.
		/// </summary>
		OwLibCaptureProc m_capProc;

		// file write end notify callback:
		// void CALLBACK endNotifyProc(PNODEVICE dev, void* userData);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe delegate void PrivNotifyProc(UIntPtr dev, void* userData);
		/// <summary>
		/// User-facing notify delegate, called with no arguments by PrivEndNotifyProcHandler.
		/// </summary>
		public delegate void OwLibNotifyProc();
		/// <summary>
		/// Kept in a field for the same reason as m_capProcPriv: native code holds this delegate,
		/// and the garbage collector cannot see that reference.
		/// </summary>
		PrivNotifyProc m_endNotifyProcPriv;
		OwLibNotifyProc m_endNotifyProc;

		// library method wrappers
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetDevices(UIntPtr** devsp, int* numDevsp, OwHostErrorCode* hep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetDeviceByCaptureFilter(void* baseFilter, UIntPtr* devp, OwHostErrorCode* hep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetDevicesDiff(UIntPtr** newDevsp, int* numNewDevsp, UIntPtr** removedDevsp, int* numRemovedDevsp, UIntPtr* oldDevs, int numOldDevs, OwHostErrorCode* hep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_Release(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_ReleaseArray(UIntPtr* devs);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_Reconnect(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern uint OwLib_GetLibVersion();
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetSupportedFWVersion();
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetVendorID(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetProductID(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetReleaseNumber(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetFirmwareVersion(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetSerialNumber(UIntPtr dev, ushort* serialp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ulong OwLib_GetSerialNumberAsUINT64(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetFrameWidth(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetFrameHeight(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetCircumferenceCorrection(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetCircumferenceCorrection(UIntPtr dev, bool enabled);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwHostErrorCode OwLib_GetHostError(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwFirmwareErrorCode OwLib_GetFirmwareError(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwSensorErrorCode OwLib_GetSensorError(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetDisconnected(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern sbyte* OwLib_GetErrorMessage(OwStatus st);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void* OwLib_GetCaptureFilter(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetConfig(UIntPtr dev, ushort* cfgp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_SetConfig(UIntPtr dev, ushort cfg);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetActive(UIntPtr dev, byte* activep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetFooterLines(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetTelemetryDataLines(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ushort OwLib_GetSupportedTelemetryDataRevision(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_IsRealDevice(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_CommandGet(UIntPtr dev, ushort moduleID, ushort cmdIDBase, ushort* data, ushort ndata);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_CommandSet(UIntPtr dev, ushort moduleID, ushort cmdIDBase, ushort* data, ushort ndata);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_CommandRun(UIntPtr dev, ushort moduleID, ushort cmdIDBase);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_CaptureSetup(UIntPtr dev, OwFrameRate frameRate, PrivCaptureProc proc, void* userData);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_CaptureRelease(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_CaptureStart(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_CaptureStop(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_Decode(UIntPtr dev, byte* srcBuf, byte* dstBuf, uint dstBufLen, uint dstBufStride, OwDecodeType dtype);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_FinishDecode(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_GetTempTable(UIntPtr dev, ushort* buf, uint bufLen);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern int OwLib_GetLastTempResolution(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetDecodeRange(UIntPtr dev, int minTemp, int maxTemp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetDecodeRange(UIntPtr dev, int* minTempp, int* maxTempp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetAGCRange(UIntPtr dev, int minTemp, int maxTemp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetAGCRange(UIntPtr dev, int* minTempp, int* maxTempp);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetSubtractionTemp(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetSubtractionTemp(UIntPtr dev, bool enabled);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_SetSubtractionTempTable(UIntPtr dev, ushort* buf, uint bufLen);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern int OwLib_GetManualGainType(int dtype);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern int OwLib_GetLinearAutoGainType(int dtype);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern int OwLib_GetNonLinearAutoGainType(int dtype);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetNoiseFilter(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetNoiseFilter(UIntPtr dev, bool enabled);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern int OwLib_GetNoiseFilterThreshold(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetNoiseFilterThreshold(UIntPtr dev, int threshold);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetUndistortion(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetUndistortion(UIntPtr dev, bool enabled);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern OwStatus OwLib_FileWriteSetup(UIntPtr dev, string filePath);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_FileWriteStart(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_FileWriteStop(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_FileWritePassiveSetup(UIntPtr dev, string filePath, int frameRateNumerator, int frameRateDenominator);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_FileWritePassiveAdd(UIntPtr dev, byte *buf, uint bufLen);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static unsafe extern OwStatus OwLib_FileReadSetup(UIntPtr* devp, string filePath, PrivCaptureProc proc, PrivNotifyProc endNotifyProc, void* userData);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_FileReadPause(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_FileReadResume(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_FileReadSeek(UIntPtr dev, ulong timeOfs);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ulong OwLib_GetFileTimeLength(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ulong OwLib_GetFileHeadTimeOffset(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern ulong OwLib_GetFileCurrentTimeOffset(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern uint OwLib_GetFileFrames(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern uint OwLib_GetFileCurrentFrameNumber(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetFileHeadDateTime(UIntPtr dev, OwDateTime* dateTimep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetFileCurrentDateTime(UIntPtr dev, OwDateTime* dateTimep);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern double OwLib_GetFileReadSpeed(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetFileReadSpeed(UIntPtr dev, double speed);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetFileReadPaused(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern bool OwLib_GetTimeBasedAGC(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetTimeBasedAGC(UIntPtr dev, bool enabled);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_FileTimeBasedAGCSetup(UIntPtr dev, bool isLinearAGC, uint sampleFrameNumIntvl, ulong fromTimeOfs, ulong toTimeOfs);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_SetAGCROIMask(UIntPtr dev, int* mask);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern OwStatus OwLib_DumpFrame(UIntPtr dev, string filePath, ushort* buf, uint bufLen, byte* telemp, OwDateTime* dateTimep, bool tempOrRaw);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_GetFileError(UIntPtr dev);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern void OwLib_SetWindowCorrection(UIntPtr dev, OwWindowCorrectionType wctype, int reserved);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void OwLib_GetWindowCorrection(UIntPtr dev, OwWindowCorrectionType* wctype, int* reserved);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_SetReflectCorrFile(UIntPtr dev, string filePath);
		[DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
		static extern OwStatus OwLib_EnableHighGainMode(UIntPtr dev);

		// constructor
		OwDev(UIntPtr ndev)
		{
			// The new object takes ownership of the handle and frees it in Release.
			m_ndev = ndev;
		}
		/// <summary>
		/// Leaves m_ndev at zero. FileReadSetup fills it in only after the native file open
		/// succeeds.
		/// </summary>
		OwDev()
		{
		}
		/// <summary>
		/// There is no Dispose, so the native handle is freed only when the garbage collector
		/// finalizes the object.
		/// </summary>
		~OwDev()
		{
			Release();
		}

		/// <summary>
		/// Used where no device object exists yet. The host error comes from the caller, and the
		/// sensor and firmware codes are reported as OK.
		/// </summary>
		static void ToExceptionStatic(OwStatus st, OwHostErrorCode he)
		{
			if (st != OwStatus.OK)
				throw(new OwException(st, GetErrorMessage(st), he, OwSensorErrorCode.OK, OwFirmwareErrorCode.OK));
		}
		/// <summary>
		/// Reads the device's current host, sensor and firmware errors when it throws, through the
		/// private properties, so the exception shows the state right after the failing call.
		/// </summary>
		void ToException(OwStatus st)
		{
			if (st != OwStatus.OK)
				throw(new OwException(st, GetErrorMessage(st), HostError, SensorError, FirmwareError));
		}

		// global methods
		public unsafe static OwDev[] GetDevices()
		{
			UIntPtr *devs;
			int nDevs;
			OwHostErrorCode he;
			OwStatus st = OwLib_GetDevices(&devs, &nDevs, &he);
			// For DEVICE_UNSUPPORTED the array is freed before the throw below. For any other
			// failure the code throws without calling OwLib_ReleaseArray.
			if (st == OwStatus.DEVICE_UNSUPPORTED)
			{
				 // このエラーの場合は、devs != null でも解放が必要
				OwLib_ReleaseArray(devs);
			}
			if (st != OwStatus.OK)
				ToExceptionStatic(st, he);

			// When nDevs is zero the result is an empty array, and the native array is still
			// passed to OwLib_ReleaseArray.
			var v = new OwDev[nDevs];
			for (int i = 0; i < nDevs; ++i)
				v[i] = new OwDev(*(devs + i));
			// Only the array is freed here. Each handle now belongs to its OwDev and is freed
			// through that object's Release.
			OwLib_ReleaseArray(devs);
			return v;
		}
		public unsafe static OwDev GetDeviceByCaptureFilter(IntPtr baseFilter)
		{
			UIntPtr dev;
			OwHostErrorCode he = OwHostErrorCode.OK;
			// The IntPtr is passed as a raw pointer. The status check below throws before a handle
			// is wrapped if the lookup fails.
			OwStatus st = OwLib_GetDeviceByCaptureFilter(baseFilter.ToPointer(), &dev, &he);
			if (st != OwStatus.OK)
				ToExceptionStatic(st, he);
			return new OwDev(dev);
		}

		// instance methods
		void Release()
		{
			// The zero check, together with the reset after the call, means a second call does
			// nothing, so the handle is never freed twice.
			if (m_ndev != UIntPtr.Zero)
			{
				OwLib_Release(m_ndev);
				m_ndev = UIntPtr.Zero;
			}
		}
		public void Reconnect()
		{
			OwLib_Reconnect(m_ndev);
		}

		// instance properties
		public uint LibVersion { get { return OwLib_GetLibVersion(); } }
		public ushort SupportedFWVersion { get { return OwLib_GetSupportedFWVersion(); } }
		public ushort VendorID { get { return OwLib_GetVendorID(m_ndev); } }
		public ushort ProductID { get { return OwLib_GetProductID(m_ndev); } }
		public ushort ReleaseNumber { get { return OwLib_GetReleaseNumber(m_ndev); } }
		public ushort FirmwareVersion { get { return OwLib_GetFirmwareVersion(m_ndev); } }
		public unsafe ushort[] SerialNumber
		{
			get
			{
				// The native call writes four ushorts into this array. The fixed statement pins it
				// so the garbage collector cannot move it during the call.
				ushort[] serial = new ushort[4];
				fixed (ushort* serialp = serial)
					OwLib_GetSerialNumber(m_ndev, serialp);
				return serial;
			}
		}
		public ulong SerialNumberAsUINT64 { get { return OwLib_GetSerialNumberAsUINT64(m_ndev); } }
		public ushort FrameWidth { get { return OwLib_GetFrameWidth(m_ndev); } }
		public ushort FrameHeight { get { return OwLib_GetFrameHeight(m_ndev); } }
		public bool CircumferenceCorrection
		{
			get { return OwLib_GetCircumferenceCorrection(m_ndev); }
			set { OwLib_SetCircumferenceCorrection(m_ndev, value); }
		}
		public bool NoiseFilter
		{
			get { return OwLib_GetNoiseFilter(m_ndev); }
			set { OwLib_SetNoiseFilter(m_ndev, value); }
		}
		public int NoiseFilterThreshold
		{
			get { return OwLib_GetNoiseFilterThreshold(m_ndev); }
			set { OwLib_SetNoiseFilterThreshold(m_ndev, value); }
		}
		public bool Undistortion
		{
			get { return OwLib_GetUndistortion(m_ndev); }
			set { OwLib_SetUndistortion(m_ndev, value); }
		}
		public bool Disconnected { get { return OwLib_GetDisconnected(m_ndev); } }
		/// <summary>
		/// These private properties query live state on each read. ToException uses them to fill in
		/// its exception.
		/// </summary>
		OwHostErrorCode HostError { get { return OwLib_GetHostError(m_ndev); } }
		OwSensorErrorCode SensorError { get { return OwLib_GetSensorError(m_ndev); } }
		OwFirmwareErrorCode FirmwareError { get { return OwLib_GetFirmwareError(m_ndev); } }
		unsafe static String GetErrorMessage(OwStatus st)
		{
			sbyte* msgp = OwLib_GetErrorMessage(st);
			// The String(sbyte*) constructor copies the bytes up to the first zero byte into a new
			// managed string.
			return new String(msgp);
		}
		/// <summary>
		/// Wraps the native COM interface pointer in a runtime callable wrapper through
		/// Marshal.GetObjectForIUnknown.
		/// </summary>
		public unsafe Object CaptureFilter { get { return Marshal.GetObjectForIUnknown(new IntPtr(OwLib_GetCaptureFilter(m_ndev))); } }
		public unsafe OwConfigFlag Config
		{
			get
			{
				ushort cfg;
				// The native call writes the config word into the local, and the status is checked
				// before the value is cast to the flags enum.
				ToException(OwLib_GetConfig(m_ndev, &cfg));
				return (OwConfigFlag)cfg;
			}
			set { ToException(OwLib_SetConfig(m_ndev, (ushort)value)); }
		}
		public unsafe bool Active
		{
			get
			{
				byte act;
				ToException(OwLib_GetActive(m_ndev, &act));
				// Any nonzero byte reads as true; for example 2 gives true and 0 gives false.
				return act != 0;
			}
		}
		/// <summary>
		/// The ushort results widen to int, so these values are never negative.
		/// </summary>
		public int FooterLines { get { return OwLib_GetFooterLines(m_ndev); } }
		public int TelemetryDataLines { get { return OwLib_GetTelemetryDataLines(m_ndev); } }
		public int SupportedTelemetryDataRevision { get { return OwLib_GetSupportedTelemetryDataRevision(m_ndev); } }
		public bool IsRealDevice { get { return OwLib_IsRealDevice(m_ndev); } }
		public int LastTempResolution { get { return OwLib_GetLastTempResolution(m_ndev); } }
		public unsafe void CommandGet(ushort moduleID, ushort cmdIDBase, ushort[] data)
		{
			// The caller sizes data and the library fills it. The length is cast to ushort, so
			// 65536 elements are sent as 0 and 70000 as 4464.
			fixed (ushort* datap = data)
				ToException(OwLib_CommandGet(m_ndev, moduleID, cmdIDBase, datap, (ushort)data.Length));
		}
		public unsafe void CommandSet(ushort moduleID, ushort cmdIDBase, ushort[] data)
		{
			// Sends the contents of data. The length goes through the same ushort cast as in
			// CommandGet.
			fixed (ushort* datap = data)
				ToException(OwLib_CommandSet(m_ndev, moduleID, cmdIDBase, datap, (ushort)data.Length));
		}
		public void CommandRun(ushort moduleID, ushort cmdIDBase)
		{
			ToException(OwLib_CommandRun(m_ndev, moduleID, cmdIDBase));
		}

		/// <summary>
		/// Copies bufLen bytes out of the native buffer into a fresh array, so the user never sees
		/// native memory. dev and userData are ignored because the delegate is bound to this
		/// instance.
		/// </summary>
		unsafe void PrivCaptureProcHandler(UIntPtr dev, byte* buf, uint bufLen, void* userData)
		{
			if (m_capProc != null)
			{
				byte[] abuf = new byte[bufLen];
				Marshal.Copy((IntPtr)buf, abuf, 0, (int)bufLen);
				m_capProc(abuf);
			}
		}
		public unsafe void CaptureSetup(OwFrameRate frameRate, OwLibCaptureProc proc)
		{
			// The user delegate is stored before the native call, so the handler finds it on any
			// callback from then on.
			m_capProc = proc;
			m_capProcPriv = new PrivCaptureProc(PrivCaptureProcHandler);
			// userData is null because the bound instance delegate already carries the target
			// object.
			ToException(OwLib_CaptureSetup(m_ndev, frameRate, m_capProcPriv, null));
		}
		public void CaptureStart()
		{ ToException(OwLib_CaptureStart(m_ndev)); }
		public void CaptureStop()
		{ ToException(OwLib_CaptureStop(m_ndev)); }
		public void CaptureRelease()
		{ OwLib_CaptureRelease(m_ndev); }
		public void Decode(byte[] srcBuf, byte[] dstBuf, OwDecodeType dtype)
		{ Decode(srcBuf, dstBuf, 0, dtype); }
		public unsafe void Decode(byte[] srcBuf, byte[] dstBuf, uint dstBufStride, OwDecodeType dtype)
		{
			// Nested fixed statements pin both arrays for the whole call. The destination length
			// is passed in bytes.
			fixed (byte* srcBufp = srcBuf)
				fixed (byte* dstBufp = dstBuf)
					ToException(OwLib_Decode(m_ndev, srcBufp, dstBufp, (uint)dstBuf.Length, dstBufStride, dtype));
		}
		public void FinishDecode()
		{
			OwLib_FinishDecode(m_ndev);
		}
		public unsafe void GetTempTable(ushort[] buf)
		{
			// The length passed is in bytes, two per ushort, so a 1000-element buffer is sent as
			// 2000.
			fixed (ushort* bufp = buf)
				ToException(OwLib_GetTempTable(m_ndev, bufp, (uint)(buf.Length * 2)));
		}
		public unsafe OwDecodeRange DecodeRange
		{
			get
			{
				// The native call writes straight into r's fields. Taking their addresses needs no
				// fixed because r is a local variable.
				OwDecodeRange r = new OwDecodeRange();
				OwLib_GetDecodeRange(m_ndev, &r.minTemp, &r.maxTemp);
				return r;
			}
			set { OwLib_SetDecodeRange(m_ndev, value.minTemp, value.maxTemp); }
		}
		public unsafe OwDecodeRange AGCRange
		{
			get
			{
				OwDecodeRange r = new OwDecodeRange();
				OwLib_GetAGCRange(m_ndev, &r.minTemp, &r.maxTemp);
				return r;
			}
			set { OwLib_SetAGCRange(m_ndev, value.minTemp, value.maxTemp); }
		}
		public bool SubtractionTemp
		{
			get { return OwLib_GetSubtractionTemp(m_ndev); }
			set { OwLib_SetSubtractionTemp(m_ndev, value); }
		}
		public unsafe void SetSubtractionTempTable(ushort[] buf)
		{
			// The length passed is the ushort element count, not bytes, so a 1000-element buffer
			// is sent as 1000.
			fixed (ushort* bufp = buf)
				ToException(OwLib_SetSubtractionTempTable(m_ndev, bufp, (uint)buf.Length));
		}
		/// <summary>
		/// These three static helpers forward the enum through an int cast and cast the library's
		/// int result back to OwDecodeType.
		/// </summary>
		public static OwDecodeType GetManualGainType(OwDecodeType dtype)
		{ return (OwDecodeType)OwLib_GetManualGainType((int)dtype); }
		public static OwDecodeType GetLinearAutoGainType(OwDecodeType dtype)
		{ return (OwDecodeType)OwLib_GetLinearAutoGainType((int)dtype); }
		public static OwDecodeType GetNonLinearAutoGainType(OwDecodeType dtype)
		{ return (OwDecodeType)OwLib_GetNonLinearAutoGainType((int)dtype); }
		public void EnableHighGainMode()
		{
			ToException(OwLib_EnableHighGainMode(m_ndev));
		}
		public void SetWindowCorrection(OwWindowCorrectionType wctype, int reserved)
		{
			OwLib_SetWindowCorrection(m_ndev, wctype, reserved);
		}
		public unsafe void GetWindowCorrection(out OwWindowCorrectionType wctype, out int reserved)
		{
			// Locals are used because & cannot take the address of an out parameter without fixed.
			// Their values are copied to the out parameters after the call.
			OwWindowCorrectionType xwctype;
			int xreserved;
			OwLib_GetWindowCorrection(m_ndev, &xwctype, &xreserved);
			wctype = xwctype;
			reserved = xreserved;
		}
		public void SetReflectionCorrectionFile(string filePath)
		{
			ToException(OwLib_SetReflectCorrFile(m_ndev, filePath));
		}

		public void FileWriteSetup(string filePath)
		{ ToException(OwLib_FileWriteSetup(m_ndev, filePath)); }
		public void FileWriteStart()
		{ ToException(OwLib_FileWriteStart(m_ndev)); }
		public void FileWriteStop()
		{ ToException(OwLib_FileWriteStop(m_ndev)); }
		public void FileWritePassiveSetup(string filePath, int frameRateNumerator, int frameRateDenominator)
		{ ToException(OwLib_FileWritePassiveSetup(m_ndev, filePath, frameRateNumerator, frameRateDenominator)); }
		public unsafe void FileWritePassiveAdd(byte[] buf)
		{ fixed (byte* bufp = buf) ToException(OwLib_FileWritePassiveAdd(m_ndev, bufp, (uint)buf.Length)); }

		unsafe void PrivEndNotifyProcHandler(UIntPtr dev, void* userData)
		{
			if (m_endNotifyProc != null)
				m_endNotifyProc();
		}
		
		/// <summary>
		/// The object is built before the native call so its handler delegates exist to pass in. If
		/// the open fails, the exception leaves obj unreferenced with m_ndev at zero, and its
		/// finalizer then does nothing.
		/// </summary>
		public static unsafe OwDev FileReadSetup(string filePath, OwLibCaptureProc capProc, OwLibNotifyProc endNotifyProc)
		{
			UIntPtr dev;
			OwDev obj = new OwDev();
			obj.m_capProcPriv = new PrivCaptureProc(obj.PrivCaptureProcHandler);
			obj.m_endNotifyProcPriv = new PrivNotifyProc(obj.PrivEndNotifyProcHandler);
			// The host error is given as OK because no device handle exists to query yet.
			ToExceptionStatic(OwLib_FileReadSetup(&dev, filePath, obj.m_capProcPriv, obj.m_endNotifyProcPriv, null), OwHostErrorCode.OK);
			obj.m_ndev = dev;
			// The user callbacks are assigned after the native setup. Both handlers check for
			// null, so any callback arriving before these lines does nothing.
			obj.m_capProc = capProc;
			obj.m_endNotifyProc = endNotifyProc;
			return obj;
		}
		public void FileReadPause()
		{ OwLib_FileReadPause(m_ndev); }
		public void FileReadResume()
		{ OwLib_FileReadResume(m_ndev); }
		public void FileReadSeek(ulong timeOfs)
		{ ToException(OwLib_FileReadSeek(m_ndev, timeOfs)); }
		public ulong FileTimeLength { get { return OwLib_GetFileTimeLength(m_ndev); } }
		public ulong FileHeadTimeOffset { get { return OwLib_GetFileHeadTimeOffset(m_ndev); } }
		public ulong FileCurrentTimeOffset { get { return OwLib_GetFileCurrentTimeOffset(m_ndev); } }
		public uint FileFrames { get { return OwLib_GetFileFrames(m_ndev); } }
		public uint FileCurrentFrameNumber { get { return OwLib_GetFileCurrentFrameNumber(m_ndev); } }
		public unsafe OwDateTime FileHeadDateTime
		{
			get
			{
				OwDateTime dt;
				OwLib_GetFileHeadDateTime(m_ndev, &dt);
				return dt;
			}
		}
		public unsafe OwDateTime FileCurrentLocalDateTime
		{
			get
			{
				OwDateTime dt;
				OwLib_GetFileCurrentDateTime(m_ndev, &dt);
				return dt;
			}
		}
		public double FileReadSpeed
		{
			get { return OwLib_GetFileReadSpeed(m_ndev); }
			set { OwLib_SetFileReadSpeed(m_ndev, value); }
		}
		public bool FileReadPaused { get { return OwLib_GetFileReadPaused(m_ndev); } }
		public void FileTimeBasedAGCSetup(bool isLinearAGC, uint sampleFrameNumIntvl, ulong fromTimeOfs, ulong toTimeOfs)
		{
			ToException(OwLib_FileTimeBasedAGCSetup(m_ndev, isLinearAGC, sampleFrameNumIntvl, fromTimeOfs, toTimeOfs));
		}
		public bool TimeBasedAGC
		{
			get { return OwLib_GetTimeBasedAGC(m_ndev); }
			set { OwLib_SetTimeBasedAGC(m_ndev, value); }
		}
		public unsafe void SetAGCROIMask(bool[,] mask)
		{
			// Width and height are read from the device on every call, so the mask must match the
			// current frame size.
			int wid = FrameWidth, hei = FrameHeight, pixels = wid * hei;
			// The first dimension is rows (height) and the second is columns (width). A transposed
			// array fails this check and throws INVALID_VALUE with all error codes OK.
			if (mask.GetLength(0) != hei || mask.GetLength(1) != wid)
			{
				OwStatus st = OwStatus.INVALID_VALUE;
				throw new OwException(st, GetErrorMessage(st), OwHostErrorCode.OK, OwSensorErrorCode.OK, OwFirmwareErrorCode.OK);
			}
			// The mask is flattened row by row, one int per pixel (1 or 0). With a width of 4,
			// mask[1,2] lands at index 1*4+2 = 6.
			int[] amask = new int[pixels];
			int imask = 0;
			for (int y = 0; y < hei; ++y)
				for (int x = 0; x < wid; ++x)
					amask[imask++] = mask[y, x] ? 1 : 0;
			fixed (int* maskp = amask)
				ToException(OwLib_SetAGCROIMask(m_ndev, maskp));
		}
		/// <summary>
		/// Returns the file status as a value instead of throwing, unlike the members that use
		/// ToException.
		/// </summary>
		public OwStatus FileError { get { return OwLib_GetFileError(m_ndev); } }
	}
}
