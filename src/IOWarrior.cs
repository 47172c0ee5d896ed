using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace org.pritevo.csiow
{
	/// <summary>
	/// One board with its two HID interfaces, IO (interface 0) and special modes (interface 1).
	/// Once both are there, each is read on its own thread and every report goes to the report
	/// listeners; write() sends a report to the interface of its mode.
	/// </summary>
	public sealed class IOWarrior
	{
		internal enum DeviceState
		{
			STARTUP,
			RUNNING,
			STARTUP_ERROR,
			UNPLUGGED,
		}
		const int WRITE_TIMEOUT=1000;
		private int product;
		private uint serial;
		private DeviceState state=DeviceState.STARTUP;
		private string fnIO=null;
		private string fnSM=null;
		private int fdIO=-1;
		private int fdSM=-1;
		private int reportSizeIO;
		private int reportSizeSM;
		private IowReadThread readIO=null;
		private IowReadThread readSM=null;
		private Thread threadIO=null;
		private Thread threadSM=null;
		private ArrayList reportListeners=new ArrayList();

		internal IOWarrior()
		{
		}

		/// <summary>
		/// Keeps path, handle and input report length of one interface; when both are there, the
		/// two read threads start and the board is RUNNING.
		/// </summary>
		internal DeviceState addInterface(string fn, int fd, int product, uint serial, int revision, int interfaceNumber)
		{
			this.product=product;
			this.serial=serial;
			if(interfaceNumber==IowConst.INTERFACE_0)
			{
				fnIO=fn;
				fdIO=fd;
				if(product==IowConst.IOWARRIOR_40)
					reportSizeIO=5;
				else if(product==IowConst.IOWARRIOR_56)
					reportSizeIO=8;
				else
					reportSizeIO=3;
			}
			else
			{
				fnSM=fn;
				fdSM=fd;
				if(product==IowConst.IOWARRIOR_56)
					reportSizeSM=64;
				else
					reportSizeSM=8;
			}
			if(fnIO==null || fnSM==null)
				return state;
			try
			{
				readIO=new IowReadThread(this, IowReadThread.INTERFACE_IO);
				readSM=new IowReadThread(this, IowReadThread.INTERFACE_SM);
				threadIO=new Thread(new ThreadStart(readIO.run));
				threadSM=new Thread(new ThreadStart(readSM.run));
				threadIO.IsBackground=true;
				threadSM.IsBackground=true;
				threadIO.Start();
				threadSM.Start();
				state=DeviceState.RUNNING;
			}
			catch(Exception)
			{
				setUnplugged();
				state=DeviceState.STARTUP_ERROR;
			}
			return state;
		}
		internal bool matchDevice(int product, uint serial)
		{
			return this.product==product && this.serial==serial;
		}
		internal bool isConnected()
		{
			return state==DeviceState.STARTUP || state==DeviceState.RUNNING;
		}
		internal bool fileNameMatch(string fileName)
		{
			return fileName.Equals(fnIO) || fileName.Equals(fnSM);
		}
		internal string getFilenameIO()
		{
			return fnIO;
		}
		internal string getFilenameSM()
		{
			return fnSM;
		}
		internal int getFileDescriptorIO()
		{
			return fdIO;
		}
		internal int getFileDescriptorSM()
		{
			return fdSM;
		}
		internal int getReportSizeIO()
		{
			return reportSizeIO;
		}
		internal int getReportSizeSM()
		{
			return reportSizeSM;
		}

		/// <summary>
		/// Stops both reads, closes the handles and tells the report listeners.
		/// </summary>
		internal void setUnplugged()
		{
			state=DeviceState.UNPLUGGED;
			if(readIO!=null)
				readIO.shutdown();
			if(readSM!=null)
				readSM.shutdown();
			if(threadIO!=null && threadIO.IsAlive)
				threadIO.Join();
			if(threadSM!=null && threadSM.IsAlive)
				threadSM.Join();
			if(fdIO!=-1)
				HidDevice.CloseHandle(fdIO);
			if(fdSM!=-1)
				HidDevice.CloseHandle(fdSM);
			lock(reportListeners)
			{
				for(int i=0;i<reportListeners.Count;i++)
					((IowReportListener)reportListeners[i]).deviceRemoved(this);
			}
		}
		internal void reportUpdate(IowReport report)
		{
			lock(reportListeners)
			{
				for(int i=0;i<reportListeners.Count;i++)
					((IowReportListener)reportListeners[i]).reportUpdate(report, this);
			}
		}
		public void addReportListener(IowReportListener listener)
		{
			lock(reportListeners)
			{
				reportListeners.Add(listener);
			}
		}

		/// <summary>
		/// Writes the report to the IO interface for the IO mode, else to the special-mode
		/// interface, and waits for the write to complete.
		/// </summary>
		public IowError write(IowReport report)
		{
			if(report==null)
				return new IowError(IowError.Type.WRITE_NULL, this, "Report is null", 0);
			if(!isConnected())
				return new IowError(IowError.Type.UNPLUGGED, this, "Device is unplugged", 0);
			IowSpecialMode mode=report.getSpecialMode();
			if(mode==null)
				return new IowError(IowError.Type.WRITE_UNSUPPORTED_MODE, this, "Report id of no mode", 0);
			int fd=fdSM;
			int size=reportSizeSM;
			if(mode==IowSpecialMode.IO)
			{
				fd=fdIO;
				size=reportSizeIO;
			}
			byte[] buffer=report.getReportData(new byte[size]);
			// Pinned while the write may be pending; the OVERLAPPED is on this stack.
			GCHandle pinned=GCHandle.Alloc(buffer, GCHandleType.Pinned);
			HidDevice.SECURITY_ATTRIBUTES sa=new HidDevice.SECURITY_ATTRIBUTES();
			sa.nLength=Marshal.SizeOf(sa);
			IntPtr[] events=new IntPtr[1];
			events[0]=new IntPtr(HidDevice.CreateEvent(ref sa, 1, 0, ""));
			NativeOverlapped ovlp=new NativeOverlapped();
			ovlp.EventHandle=events[0];
			int written=0;
			IowError error=IowError.OK;
			if(HidDevice.WriteFile(fd, buffer, size, ref written, ref ovlp)==0 && Marshal.GetLastWin32Error()!=HidDevice.ERROR_IO_PENDING)
				error=new IowError(IowError.Type.WRITE_FAILED, this, "Write failed", Marshal.GetLastWin32Error());
			else if(HidDevice.WaitForMultipleObjects(1, events, false, WRITE_TIMEOUT)==HidDevice.WAIT_TIMEOUT)
			{
				HidDevice.CancelIo(fd);
				error=new IowError(IowError.Type.WRITE_TIMEOUT, this, "Write timed out", 0);
			}
			else if(!HidDevice.GetOverlappedResult(fd, ref ovlp, ref written, false))
				error=new IowError(IowError.Type.WRITE_FAILED, this, "Write failed", Marshal.GetLastWin32Error());
			HidDevice.CloseHandle(events[0].ToInt32());
			pinned.Free();
			return error;
		}
		public override string ToString()
		{
			return String.Format("IOWarrior {0:X4} serial {1:X8}", product, serial);
		}
	}
}
