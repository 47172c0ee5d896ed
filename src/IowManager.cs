/*
 * Keeps a process-wide list of IOWarrior boards and tells a listener when boards arrive or leave.
 * open enumerates every present HID interface path, opens each one and keeps those whose vendor
 * and product IDs match, groups interfaces with the same product and serial into one IOWarrior,
 * and then registers the hidden MessageCatcher window for device-change broadcasts. Each broadcast
 * reaches onDeviceChange, which compares a fresh HID path list with the paths already held to find
 * new or vanished interfaces. Arrivals, and removals found from broadcasts, reach the listener on
 * new threads, while close calls the listener directly. Only one open session can exist at a time,
 * and close does nothing unless open has succeeded.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace org.pritevo.csiow
{
	public sealed class IowManager
	{
		/// <summary>
		/// Carries an IowError out of the enumeration helpers; open catches it and returns the
		/// error instead of throwing.
		/// </summary>
		internal class IowManagerException : Exception
		{
			IowError error;
			internal IowManagerException(IowError error)
			{
				this.error=error;
			}
			internal IowError getError()
			{
				return error;
			}
		}
		/// <summary>
		/// Shared list of known IOWarrior objects; addInterface, close and open's cleanup lock on
		/// it.
		/// </summary>
		static ArrayList deviceList=new ArrayList();
		static DeviceChangeEventHandler devChangeDelegate=new DeviceChangeEventHandler(onDeviceChange);
		/// <summary>
		/// Built when the class is first used, so the hidden window already has a handle by the
		/// time addDeviceChangeCatcher registers it.
		/// </summary>
		static MessageCatcher mc=new MessageCatcher(devChangeDelegate);
		/// <summary>
		/// Registration handle from RegisterDeviceNotification; close passes it back to unregister.
		/// </summary>
		static IntPtr deviceNotifyHandle;
		/// <summary>
		/// Held by onDeviceChange and by close, so a broadcast cannot change the list while close
		/// is emptying it.
		/// </summary>
		static Object deviceChangeMutex=new Object();
		/// <summary>
		/// Guards only the isopen check-and-set in open and the reset in close.
		/// </summary>
		static Object ocMutex=new Object();
		static bool isopen=false;
		static IowDeviceChangeListener devListener=null;

		IowManager()
		{			
		}
		
		/// <summary>
		/// Returns IowError.OK, or the IowError carried by an IowManagerException once any boards
		/// found so far are released; a wrong platform, a second open and a null listener are
		/// thrown instead.
		/// </summary>
		public static IowError open(IowDeviceChangeListener listener)
		{
			if(Environment.OSVersion.Platform!=PlatformID.Win32NT)
				throw new PlatformNotSupportedException("OS Windows98SE or lower is not supported");

			// Setting isopen under the lock makes a second concurrent open throw; a null listener
			// resets it so open can be retried.
			lock(ocMutex)
			{
				if(isopen)
				{
					throw new InvalidOperationException("IowManager cannot be opened twice");
				}
				isopen=true;
				if(listener==null)
				{
					isopen=false;
					throw new ArgumentNullException("You have to supply a listener for device changes");
				}
			}
			devListener=listener;
			try
			{
				// Enumeration comes before registering for broadcasts, so boards present now come
				// from this scan and later arrivals come from onDeviceChange.
				ArrayList list=getHidDevicePathList();
				findIows(list);
				addDeviceChangeCatcher();
			}
			catch(IowManagerException e)
			{
				// Unwinds every board added so far, marking each unplugged and reporting its
				// removal, then clears the session so open can be called again.
				lock(deviceList)
				{
					while(deviceList.Count>0)
					{
						IOWarrior iow=(IOWarrior)deviceList[0];
						iow.setUnplugged();
						fireDeviceChange(MessageCatcher.DEVICE_REMOVED,iow);
						devListener.deviceRemoved(iow);
						deviceList.RemoveAt(0);
					}
				}
				devListener=null;
				isopen=false;
				return e.getError();
			}
			return IowError.OK;
		}
		public static bool isOpen()
		{
			return isopen;
		}
		/// <summary>
		/// Unregisters first so no new broadcast is delivered; taking deviceChangeMutex then waits
		/// for any onDeviceChange already running before the list is emptied.
		/// </summary>
		public static void close()
		{
			if(!isopen)
				return;
			removeDeviceChangeCatcher();
			lock(deviceChangeMutex)
			lock(deviceList)
			{
				while(deviceList.Count>0)
				{
					IOWarrior iow=(IOWarrior)deviceList[0];
					iow.setUnplugged();
					// Unlike removals found from broadcasts, this call runs on the caller's thread
					// with both locks held, so a listener that blocks also holds up close.
					devListener.deviceRemoved(iow);
					deviceList.RemoveAt(0);
				}
			}
			devListener=null;
			lock(ocMutex)
			{
				isopen=false;
			}
		}
		
		/// <summary>
		/// Each notification gets its own new thread, so the listener never runs inside the window
		/// procedure or under deviceChangeMutex; two notifications may therefore reach the listener
		/// in either order.
		/// </summary>
		private static void fireDeviceChange(int action, IOWarrior iow)
		{
				DeviceNotifyThread dnt=new DeviceNotifyThread(devListener, action, iow);
				Thread t=new Thread(new ThreadStart(dnt.run));
				t.Start();
		}

		/// <summary>
		/// Works by diffing path sets rather than reading broadcast details: on arrival, held paths
		/// are struck from the fresh HID list and the rest are probed; on removal, fresh paths are
		/// struck from the held list and what remains has vanished. For example, held {A,B} and
		/// fresh {A,B,C} on arrival leave {C}; held {A,B} and fresh {A} on removal leave {B}. If
		/// enumeration fails the broadcast is ignored.
		/// </summary>
		private static void onDeviceChange(int changeAction)
		{
			lock(deviceChangeMutex)
			{
				ArrayList deviceInt=null;
				try
				{
					deviceInt=getHidDevicePathList();
				}
				catch(IowManagerException)
				{
					return;
				}
				ArrayList list = getDevicePathList();
				if(changeAction==MessageCatcher.DEVICE_ADD)
				{
					for(int i = 0;i<list.Count;i++)
					{
						String dev = (String)list[i];
						for(int j=0;j<deviceInt.Count;)
						{
							String newdev=(String)deviceInt[j];
							if(dev.Equals(newdev))
								deviceInt.RemoveAt(j);
							else
								j++;//increment if not deleted 
						}
					}
					// Only paths not already owned by a board are opened, so interfaces in use are
					// not opened a second time.
					findIows(deviceInt);
				}
				else if(changeAction==MessageCatcher.DEVICE_REMOVED)
				{
					//check interfaces that should be removed
					for(int i = 0;i<deviceInt.Count;i++)
					{
						String dev = (String)deviceInt[i];
						for(int j=0;j<list.Count;)
						{
							String newdev=(String)list[j];
							if(dev.Equals(newdev))
								list.RemoveAt(j);
							else
								j++;//increment if not deleted 
						}
					}
					
					// remove now,highly improvable
					for(int i = 0;i<list.Count;i++)
					{
						// Each leftover path removes at most one board: the first whose file names
						// match is unplugged, reported and dropped, and the search stops because
						// RemoveAt has just shifted the list.
						String fileName= (String)list[i];
						for(int j=0;j<deviceList.Count;j++)
						{
							IOWarrior iow=(IOWarrior)deviceList[j];
							if(iow.fileNameMatch(fileName))
							{
								iow.setUnplugged();
								fireDeviceChange(MessageCatcher.DEVICE_REMOVED, iow);
								deviceList.RemoveAt(j);
								break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Collects the interface paths of every held board for comparison with a fresh HID scan.
		/// </summary>
		private static ArrayList getDevicePathList()
		{
			ArrayList list=new ArrayList();
			for(int i=0;i<deviceList.Count;i++)
			{
				IOWarrior iow=(IOWarrior)deviceList[i];
				// A board still waiting for its other interface has only one path.
				if(iow.getFilenameIO()!=null)
					list.Add(iow.getFilenameIO());
				if(iow.getFilenameSM()!=null)
					list.Add(iow.getFilenameSM());
			}
			return list;
		}
		/// <summary>
		/// Walks the SetupAPI interface list for the HID class guid, index by index until
		/// enumeration returns 0, and returns each device path; entries whose size query or detail
		/// call fails are skipped. Throws IowManagerException only when the device info set cannot
		/// be obtained.
		/// </summary>
		private static ArrayList getHidDevicePathList()
		{
			int result=0;
			bool bresult=false;
			int index=0;
			bool moreInterfaces=true;

			ArrayList list=new ArrayList();
			HidDevice.SP_DEVICE_INTERFACE_DATA sdid=new HidDevice.SP_DEVICE_INTERFACE_DATA();
			sdid.cbSize = 28;

			IntPtr deviceInfoSet;
			Guid guid=new Guid();

			HidDevice.HidD_GetHidGuid(ref guid);
			deviceInfoSet=HidDevice.SetupDiGetClassDevs(ref guid, null, 0, HidDevice.DIGCF_PRESENT | HidDevice.DIGCF_DEVICEINTERFACE);
			if(deviceInfoSet.ToInt64()==-1)
				throw new IowManagerException(new IowError(IowError.Type.LIB_ERROR,null,"Unable to retrieve the list of HID-Devices",Marshal.GetLastWin32Error()));
			
			do
			{
				result = HidDevice.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref guid, index, ref sdid);
				if(result==0)
				{
					moreInterfaces=false;
				}
				else
				{
					index ++;
					int buffersize=-1;
					// The first call only asks for the needed buffer size; if buffersize stays -1
					// no size was reported and the entry is skipped.
					bresult=HidDevice.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref sdid, IntPtr.Zero, 0, ref buffersize, IntPtr.Zero);
					if(buffersize==-1)
						continue;
				
					IntPtr buffer=Marshal.AllocHGlobal(buffersize);
					Marshal.WriteInt32(buffer, 4 + Marshal.SystemDefaultCharSize);
					bresult=HidDevice.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref sdid, buffer,buffersize, ref buffersize, IntPtr.Zero);
					if(!bresult)
					{
						Marshal.FreeHGlobal(buffer);
						continue;
					}
					//convert the IntPtr to a String
					IntPtr pDevicePath=new IntPtr(buffer.ToInt64()+4);
					// The device path starts after the 4-byte size field at the front of the
					// detail buffer, and is copied out before the buffer is freed.
					string path=Marshal.PtrToStringAuto(pDevicePath);
					Marshal.FreeHGlobal(buffer);
					if(path==null)
						continue;
					list.Add(path);
				}
			}
			while(moreInterfaces);
			HidDevice.SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return list;
		}
		/// <summary>
		/// Opens each path for overlapped read and write and keeps it only if the HID attributes
		/// show the IOWarrior vendor and one of the listed products; it then reads capabilities and
		/// serial and hands the open handle to addInterface. A path rejected by any check has its
		/// handle closed before the loop moves on.
		/// </summary>
		private static void findIows(ArrayList hidPathList)
		{
			int result;
			bool bresult;
			int fd,product,revision;
			uint serial;
			int iFace=0;

			// Null or empty input returns at once, which covers an arrival broadcast that brings
			// no new paths.
			if(hidPathList==null || hidPathList.Count==0)
				return;
			HidDevice.SECURITY_ATTRIBUTES sca=new HidDevice.SECURITY_ATTRIBUTES();
			sca.lpSecurityDescriptor = 0;
			sca.bInheritHandle = Convert.ToInt32(true);
			sca.nLength = Marshal.SizeOf(sca);
			for(int i = 0;i<hidPathList.Count;i++)
			{
				fd=HidDevice.CreateFile((string)hidPathList[i],
					HidDevice.GENERIC_WRITE | HidDevice.GENERIC_READ,
					HidDevice.FILE_SHARE_READ | HidDevice.FILE_SHARE_WRITE,
					ref sca,
					HidDevice.OPEN_EXISTING,
					HidDevice.FILE_FLAG_OVERLAPPED,
					0);
				if (fd==-1)
					continue;
				// Set the Size to the number of bytes in the structure.
				HidDevice.HIDD_ATTRIBUTES attr=new HidDevice.HIDD_ATTRIBUTES();
				attr.Size=Marshal.SizeOf(attr);
				HidDevice.HIDP_CAPS caps=new HidDevice.HIDP_CAPS();
				// Retrieve the information from the HID driver.
				result= HidDevice.HidD_GetAttributes(fd, ref attr);
				if(result == 0)
				{
					HidDevice.CloseHandle(fd);
					continue;
				}
				else
				{

					if(attr.VendorID!=IowConst.VENDOR_ID)
					{
						HidDevice.CloseHandle(fd);
						continue;
					}
					product=attr.ProductID;
					revision=attr.VersionNumber;
					switch(product)
					{
						case IowConst.IOWARRIOR_24:
						case IowConst.IOWARRIOR_40:
						case IowConst.IOWARRIOR_56:
						case IowConst.IOWARRIOR_USB_EX:
						case IowConst.IOWARRIOR_100:
							//valid product id so we're fine
							break;
						default:
							HidDevice.CloseHandle(fd);
							continue;
					}
					/*
					* get Preparsed Data for later use
					*/
					IntPtr preparsedData=new IntPtr();

					bresult = HidDevice.HidD_GetPreparsedData(fd, ref preparsedData);
					if(!bresult)
					{
						HidDevice.CloseHandle(fd);
						continue;
					}
					result = HidDevice.HidP_GetCaps(preparsedData, ref caps);
					// Preparsed data is freed straight after HidP_GetCaps, since only caps is used
					// afterwards.
					HidDevice.HidD_FreePreparsedData(ref preparsedData);
					
					if(result == 0) {
						HidDevice.CloseHandle(fd);
						continue;
					}

					/*
					*  get Interface Number
					*/
					switch(product)
					{
						// The interface is told apart by input report length: on these three
						// products 3 bytes means interface 0 and any other length interface 1,
						// just as a 5-byte report on an IOWarrior40 gives interface 0.
						case IowConst.IOWARRIOR_24:
						case IowConst.IOWARRIOR_USB_EX:
						case IowConst.IOWARRIOR_100:
							if(caps.InputReportByteLength == 3)
								iFace=IowConst.INTERFACE_0;
							else
								iFace=IowConst.INTERFACE_1;
							break;
						case IowConst.IOWARRIOR_40:
							if(caps.InputReportByteLength == 5)
								iFace=IowConst.INTERFACE_0;
							else
								iFace=IowConst.INTERFACE_1;
							break;
						case IowConst.IOWARRIOR_56:
							if(caps.InputReportByteLength == 8)
								iFace=IowConst.INTERFACE_0;
							else
								iFace=IowConst.INTERFACE_1;
							break;
						case IowConst.IOWARRIOR_28:
							break;
						default:
							break;
					}
					/*
					*  get Serial Number String
					*/
					string serialString;
					IntPtr buffer=Marshal.AllocHGlobal(32);

					bresult=HidDevice.HidD_GetSerialNumberString(fd,buffer, 32);
					if(!bresult)
					{
						Marshal.FreeHGlobal(buffer);
						HidDevice.CloseHandle(fd);
						continue;
					}
					serialString=Marshal.PtrToStringAuto(buffer);
					// Serial text is parsed as hexadecimal, so "00001A2B" becomes 6699; this
					// number plus the product decides which board an interface belongs to.
					serial=UInt32.Parse(serialString,System.Globalization.NumberStyles.HexNumber);
					Marshal.FreeHGlobal(buffer);
					addInterface(fd, (string)hidPathList[i], product,serial,revision, iFace);
				}
				
			}
		}

		/// <summary>
		/// Attaches an opened interface to a held, still connected board with the same product and
		/// serial, or starts a new board with it. When the interface brings the board to RUNNING, a
		/// first input report is read from its IO interface and applied before the arrival is
		/// announced; STARTUP_ERROR drops the board from the list.
		/// </summary>
		private static void addInterface(int fd, string fn, int product, uint serial, int revision, int interfaceNumber)
		{
			bool added=false;
			IOWarrior.DeviceState newState;
			lock(deviceList)
			{
				IOWarrior iow=null;
				for(int i=0;i<deviceList.Count;i++)
				{
					iow=(IOWarrior)deviceList[i];
					if(iow.matchDevice(product,serial) && iow.isConnected())
					{
						added=true;
						newState=iow.addInterface(fn,fd,product,serial,revision,interfaceNumber);
						if(newState==IOWarrior.DeviceState.RUNNING)
						{
							byte[] buffer = new byte[8];
							if(HidDevice.HidD_GetInputReport(iow.getFileDescriptorIO(),buffer,iow.getReportSizeIO()))
							{
								iow.reportUpdate(new IowReport(buffer));
							}
							fireDeviceChange(MessageCatcher.DEVICE_ADD,iow);
						}
						else if(newState==IOWarrior.DeviceState.STARTUP_ERROR)
						{
							deviceList.RemoveAt(i);
						}
					}
				}
				// A new board is not announced here; DEVICE_ADD is fired above only when a later
				// interface brings a held board to RUNNING.
				if(!added)
				{
					iow=new IOWarrior();
					iow.addInterface(fn,fd,product,serial,revision,interfaceNumber);
					deviceList.Add(iow);
				}
			}
		}

		


		/// <summary>
		/// Registers the hidden window for HID-class device-interface broadcasts; any failure is
		/// printed to the console and swallowed, so open still returns OK, just without broadcasts.
		/// </summary>
		static void addDeviceChangeCatcher()
		{
			IntPtr buffer;
			int size;
			try
			{
				HidDevice.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface=new HidDevice.DEV_BROADCAST_DEVICEINTERFACE();
				size=Marshal.SizeOf(devBroadcastDeviceInterface);
				devBroadcastDeviceInterface.dbcc_size=size;
				devBroadcastDeviceInterface.dbcc_devicetype=HidDevice.DBT_DEVTYP_DEVICEINTERFACE;
				devBroadcastDeviceInterface.dbcc_reserved=0;
				Guid hidGuid=new Guid();
				HidDevice.HidD_GetHidGuid(ref hidGuid);
				devBroadcastDeviceInterface.dbcc_classguid=hidGuid;

				buffer=Marshal.AllocHGlobal(size);
				Marshal.StructureToPtr(devBroadcastDeviceInterface, buffer , true);

				deviceNotifyHandle = HidDevice.RegisterDeviceNotification(mc.Handle, buffer, 0);
				Marshal.FreeHGlobal(buffer);
				if(deviceNotifyHandle==IntPtr.Zero)
					throw new Win32Exception();
			}
			catch(Exception exc)
			{
				Console.WriteLine("something wrong in messagecatcher register");
				Console.WriteLine(exc.ToString());
			}
		}
		/// <summary>
		/// Unregisters the handle from addDeviceChangeCatcher; errors are printed and swallowed so
		/// close always continues.
		/// </summary>
		static void removeDeviceChangeCatcher()
		{
			try
			{
				HidDevice.UnregisterDeviceNotification(deviceNotifyHandle);
			}
			catch(Exception exc)
			{
				Console.WriteLine("something wrong in messagecatcher DEregister");
				Console.WriteLine(exc.ToString());
			}
		}
		/// <summary>
		/// Carries one notification to a new thread; the listener captured at creation is used even
		/// if the session has closed in the meantime.
		/// </summary>
		private class DeviceNotifyThread
		{
			IowDeviceChangeListener listener;
			int action;
			IOWarrior iow;
			public DeviceNotifyThread(IowDeviceChangeListener listener,int action,IOWarrior iow)
			{
				this.listener=listener;
				this.action=action;
				this.iow=iow;
			}
			
			public void run()
			{
				if(listener!=null)
				{
					if(action==MessageCatcher.DEVICE_ADD)
						listener.deviceAdd(iow);
					else if(action==MessageCatcher.DEVICE_REMOVED)
						listener.deviceRemoved(iow);
				}
			}
		}
	}
}
