/*
 * Declares the Win32 constants, structs and entry points that the library calls through P/Invoke.
 * The structs use sequential layout so their fields line up with the native ones. Each import sets
 * SetLastError, so Marshal.GetLastWin32Error can read the failure code right after a call, as
 * IOWarrior.write does after WriteFile and GetOverlappedResult. Handles travel as int, so callers
 * convert where an import takes IntPtr, as write() does with ToInt32 before CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace org.pritevo.csiow
{
	/// <summary>
	/// Win32 declarations of setupapi, hid, kernel32 and user32 in the form the library calls
	/// them. Handles from CreateFile and CreateEvent are kept as int.
	/// </summary>
	sealed class HidDevice
	{
		/// <summary>
		/// Flags for SetupDiGetClassDevs: list only devices now present, grouped by their device
		/// interface class.
		/// </summary>
		internal const int DIGCF_PRESENT=0x02;
		internal const int DIGCF_DEVICEINTERFACE=0x10;
		/// <summary>
		/// Declared as uint because 0x80000000 lies outside int's range; OR-ed with GENERIC_WRITE,
		/// the two give CreateFile read and write access.
		/// </summary>
		internal const uint GENERIC_READ=0x80000000;
		internal const uint GENERIC_WRITE=0x40000000;
		internal const int FILE_SHARE_READ=0x01;
		internal const int FILE_SHARE_WRITE=0x02;
		internal const int OPEN_EXISTING=3;
		/// <summary>
		/// With this flag, ReadFile and WriteFile need a NativeOverlapped that carries an event,
		/// and they may return before the transfer ends.
		/// </summary>
		internal const int FILE_FLAG_OVERLAPPED=0x40000000;
		internal const uint WAIT_OBJECT_0=0;
		internal const uint WAIT_TIMEOUT=0x102;
		/// <summary>
		/// When WriteFile returns 0 with this last error, the write is queued, not failed, and
		/// IOWarrior.write goes on to wait on the event.
		/// </summary>
		internal const int ERROR_IO_PENDING=997;
		/// <summary>
		/// HidHost posts this message with one of the two DBT codes below in wParam when it plugs
		/// or unplugs a board.
		/// </summary>
		internal const int WM_DEVICECHANGE=0x0219;
		internal const int DBT_DEVICEARRIVAL=0x8000;
		internal const int DBT_DEVICEREMOVECOMPLETE=0x8004;
		internal const int DBT_DEVTYP_DEVICEINTERFACE=5;

		[StructLayout(LayoutKind.Sequential)]
		internal struct SP_DEVICE_INTERFACE_DATA
		{
			/// <summary>
			/// Must be set to the struct size before SetupDiEnumDeviceInterfaces fills in the rest.
			/// </summary>
			internal int cbSize;
			internal Guid InterfaceClassGuid;
			internal int Flags;
			internal int Reserved;
		}
		[StructLayout(LayoutKind.Sequential)]
		internal struct SECURITY_ATTRIBUTES
		{
			internal int nLength;
			internal int lpSecurityDescriptor;
			internal int bInheritHandle;
		}
		[StructLayout(LayoutKind.Sequential)]
		internal struct HIDD_ATTRIBUTES
		{
			internal int Size;
			internal ushort VendorID;
			internal ushort ProductID;
			internal ushort VersionNumber;
		}
		// The fields after InputReportByteLength are not read; Size keeps room for them.
		[StructLayout(LayoutKind.Sequential, Size=64)]
		internal struct HIDP_CAPS
		{
			internal ushort Usage;
			internal ushort UsagePage;
			internal ushort InputReportByteLength;
		}
		[StructLayout(LayoutKind.Sequential)]
		internal struct DEV_BROADCAST_DEVICEINTERFACE
		{
			/// <summary>
			/// RegisterDeviceNotification takes its filter as an IntPtr, so this struct is
			/// marshalled to unmanaged memory first, with dbcc_size and dbcc_devicetype
			/// (DBT_DEVTYP_DEVICEINTERFACE) set.
			/// </summary>
			internal int dbcc_size;
			internal int dbcc_devicetype;
			internal int dbcc_reserved;
			internal Guid dbcc_classguid;
		}

		[DllImport("hid.dll", SetLastError=true)]
		internal static extern void HidD_GetHidGuid(ref Guid hidGuid);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern int HidD_GetAttributes(int hidDeviceObject, ref HIDD_ATTRIBUTES attributes);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern bool HidD_GetPreparsedData(int hidDeviceObject, ref IntPtr preparsedData);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern bool HidD_FreePreparsedData(ref IntPtr preparsedData);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern bool HidD_GetSerialNumberString(int hidDeviceObject, IntPtr buffer, int bufferLength);
		[DllImport("hid.dll", SetLastError=true)]
		internal static extern bool HidD_GetInputReport(int hidDeviceObject, byte[] reportBuffer, int reportBufferLength);

		[DllImport("setupapi.dll", SetLastError=true)]
		internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, int hwndParent, int flags);
		[DllImport("setupapi.dll", SetLastError=true)]
		internal static extern int SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, int deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);
		/// <summary>
		/// Called with a zero-size buffer, this fails but stores the needed size in requiredSize,
		/// so a first call can size the buffer for a second one.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError=true)]
		internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, IntPtr deviceInfoData);
		[DllImport("setupapi.dll", SetLastError=true)]
		internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern int CreateFile(string fileName, uint desiredAccess, int shareMode, ref SECURITY_ATTRIBUTES securityAttributes, int creationDisposition, int flagsAndAttributes, int templateFile);
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool CloseHandle(int handle);
		/// <summary>
		/// manualReset and initialState are Win32 BOOLs passed as int; write() passes 1 and 0,
		/// which gives a manual-reset event that starts unsignalled.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern int CreateEvent(ref SECURITY_ATTRIBUTES eventAttributes, int manualReset, int initialState, string name);
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetEvent(IntPtr hEvent);
		/// <summary>
		/// The buffer and the NativeOverlapped must stay valid until the transfer completes or is
		/// cancelled; write() pins its buffer and either waits or calls CancelIo before returning.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern int ReadFile(int file, byte[] buffer, int numberOfBytesToRead, ref int numberOfBytesRead, ref NativeOverlapped overlapped);
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern int WriteFile(int file, byte[] buffer, int numberOfBytesToWrite, ref int numberOfBytesWritten, ref NativeOverlapped overlapped);
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool GetOverlappedResult(int file, ref NativeOverlapped overlapped, ref int numberOfBytesTransferred, bool wait);
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool CancelIo(int file);
		/// <summary>
		/// Returns WAIT_OBJECT_0 plus the index of the signalled handle, or WAIT_TIMEOUT once the
		/// given milliseconds pass.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern uint WaitForMultipleObjects(int count, IntPtr[] handles, bool waitAll, int milliseconds);

		[DllImport("user32.dll", SetLastError=true)]
		internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
		[DllImport("user32.dll", SetLastError=true)]
		internal static extern bool UnregisterDeviceNotification(IntPtr handle);

		/// <summary>
		/// The private constructor keeps code outside the class from creating instances; only the
		/// static members are used.
		/// </summary>
		HidDevice()
		{
		}
	}
}
