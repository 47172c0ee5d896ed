using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HidStandIn
{
	/// <summary>
	/// Stand-in for Windows' HID stack and the boards, managed part: under Mono it plays Windows
	/// NT for the library, plugs and unplugs boards in the native part (libhidstub.so) and then
	/// posts WM_DEVICECHANGE to the window the library registered, as Windows would.
	/// </summary>
	public sealed class HidHost
	{
		public const int WM_QUIT=0x12;
		const int WM_DEVICECHANGE=0x0219;
		const int DBT_DEVICEARRIVAL=0x8000;
		const int DBT_DEVICEREMOVECOMPLETE=0x8004;

		[DllImport("libhidstub.so")]
		static extern int plug(int product, uint serial);
		[DllImport("libhidstub.so")]
		static extern int unplug(uint serial);
		[DllImport("libhidstub.so")]
		static extern IntPtr registeredWindow();

		HidHost()
		{
		}

		/// <summary>
		/// Mono's WinForms picks its X11 driver by the platform, so it starts first; from then on
		/// Environment.OSVersion tells Windows NT.
		/// </summary>
		public static void playWindowsNT()
		{
			RuntimeHelpers.RunClassConstructor(typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").TypeHandle);
			FieldInfo os=typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static);
			os.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0)));
		}
		public static bool plugBoard(int product, uint serial)
		{
			if(plug(product, serial)==0)
				return false;
			postMessage(WM_DEVICECHANGE, DBT_DEVICEARRIVAL);
			return true;
		}
		public static bool unplugBoard(uint serial)
		{
			if(unplug(serial)==0)
				return false;
			postMessage(WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE);
			return true;
		}
		/// <summary>
		/// Queues a message for the registered window through Mono's internal XplatUI.PostMessage;
		/// false where no window is registered.
		/// </summary>
		public static bool postMessage(int msg, int wParam)
		{
			IntPtr window=registeredWindow();
			if(window==IntPtr.Zero)
				return false;
			Assembly forms=typeof(Form).Assembly;
			Type msgType=forms.GetType("System.Windows.Forms.Msg");
			Type[] parameters=new Type[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) };
			MethodInfo post=forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static, null, parameters, null);
			post.Invoke(null, new object[] { window, Enum.ToObject(msgType, msg), new IntPtr(wParam), IntPtr.Zero });
			return true;
		}
	}
}
