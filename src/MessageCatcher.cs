/*
 * Hidden native window that receives WM_DEVICECHANGE broadcasts and turns arrival and
 * remove-complete events into handler calls with DEVICE_ADD or DEVICE_REMOVED; other device-change
 * events are dropped and all other messages go to default processing.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
namespace org.pritevo.csiow
{
	delegate void DeviceChangeEventHandler(int changeAction);

	sealed class MessageCatcher:NativeWindow
	{
		/// <summary>
		/// Values passed to the handler and compared by IowManager.
		/// </summary>
		internal static readonly int DEVICE_REMOVED=0;
		internal static readonly int DEVICE_ADD=1;
		private DeviceChangeEventHandler handler;
		
		internal MessageCatcher(DeviceChangeEventHandler handler)
		{
			// create a invisible window
			CreateParams cp=new CreateParams();
			cp.Caption="Hidden window";
			cp.ClassName=null;
			cp.X= Int32.MaxValue;
			cp.Y= Int32.MaxValue;
			cp.Height=0;
			cp.Width=0;
			cp.Style=0x2000000;
			try
			{
				CreateHandle(cp);
			}
			catch(Win32Exception e1)
			{
				// A failed window creation becomes an IowManagerException carrying the native
				// error code.
				throw new IowManager.IowManagerException(new IowError(IowError.Type.LIB_ERROR,null,"Unable to create internal window for devicechange-detection",e1.NativeErrorCode));
			}
			this.handler=handler;
		}
		protected override void WndProc(ref Message m)
		{
			long wParam = m.WParam.ToInt64();
			long lParam = m.LParam.ToInt64();

			if(m.Msg ==HidDevice.WM_DEVICECHANGE)
			{
				if(wParam==HidDevice.DBT_DEVICEARRIVAL)
				{
					handler(MessageCatcher.DEVICE_ADD);
				}
				else if(wParam==HidDevice.DBT_DEVICEREMOVECOMPLETE)
				{
					handler(MessageCatcher.DEVICE_REMOVED);
				}
			}
			else
				base.WndProc(ref m);
		}
	}
}
