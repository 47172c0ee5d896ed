/*
 * Runs one overlapped read loop for either the IO or the special-mode interface of a board,
 * passing each full-size report to the board. run blocks until shutdown() from another thread
 * signals its event, an I/O error occurs or a wait fails. Both events belong to this object and
 * are closed when run ends, so an instance can run only once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
namespace org.pritevo.csiow
{
	sealed class IowReadThread
	{
		/// <summary>
		/// Selects which file descriptor and report size run uses.
		/// </summary>
		internal const int INTERFACE_IO = 0;
		internal const int INTERFACE_SM = 1;
		private int iowInterface;
		IntPtr shutdownEvent;
		IntPtr readEvent;
		NativeOverlapped ovlp;
		private IOWarrior iow=null;
		/// <summary>
		/// Order matters: WaitForMultipleObjects returns index 0 for shutdown and 1 for read
		/// completion, and run tests them in that order.
		/// </summary>
		IntPtr[] events = new IntPtr[2];
		internal IowReadThread(IOWarrior iow, int iowInterface)
		{
			this.iow=iow;
			if(iowInterface!=INTERFACE_IO && iowInterface!=INTERFACE_SM)
				throw new ArgumentException("Invalid interface ["+iowInterface+"]");
			this.iowInterface=iowInterface;
			HidDevice.SECURITY_ATTRIBUTES saAttributes=new HidDevice.SECURITY_ATTRIBUTES();
			saAttributes.lpSecurityDescriptor = 0;
			saAttributes.bInheritHandle = Convert.ToInt32(true);
			saAttributes.nLength = Marshal.SizeOf(saAttributes);
			// Auto-reset and initially unsignaled, so shutdown's SetEvent wakes the waiting run
			// once.
			shutdownEvent=new IntPtr(HidDevice.CreateEvent(ref saAttributes, 0, 0, ""));
			// On failure the constructor returns early with the handle still zero, and shutdown()
			// then does nothing.
			if(shutdownEvent==IntPtr.Zero)
			{
				Console.WriteLine("create shutdownEvent failed");
				return;
			}
			readEvent=new IntPtr(HidDevice.CreateEvent(ref saAttributes, 0, 1, ""));
			if(readEvent==IntPtr.Zero)
			{
				Console.WriteLine("create readEvent failed");
				return;
			}
			events[0]=shutdownEvent;
			events[1]=readEvent;
			ovlp= new NativeOverlapped();
			// The read event doubles as the OVERLAPPED completion event, so index 1 of events
			// fires when a read finishes.
			ovlp.EventHandle=readEvent;
			ovlp.OffsetHigh=0;
			ovlp.OffsetLow=0;
		}
			
		internal void shutdown()
		{
			lock(this)
			{
				if(shutdownEvent!=IntPtr.Zero)
					HidDevice.SetEvent(shutdownEvent);
			}
		}
		/// <summary>
		/// A wait that times out after 5 seconds cancels the pending read and the loop issues a
		/// fresh one; only reads that return exactly reportSize bytes reach iow.reportUpdate.
		/// </summary>
		internal void run()
		{
			uint event_signaled;
			int result;
			int reportSize=0;
			int bytesRead=0;
			int fd=0;
			GCHandle pinned=new GCHandle();
			try
			{
				if(iowInterface==INTERFACE_IO)
				{
					fd=iow.getFileDescriptorIO();
					reportSize=iow.getReportSizeIO();
				}
				else
				{
					fd=iow.getFileDescriptorSM();
					reportSize=iow.getReportSizeSM();
				}
				byte[] inBuffer = new byte[reportSize];
				// A pending read completes after ReadFile returns, so the buffer and the OVERLAPPED
				// keep one address until run() ends: the buffer pinned, the struct on this stack.
				pinned=GCHandle.Alloc(inBuffer, GCHandleType.Pinned);
				NativeOverlapped ovlp=this.ovlp;

				while(true)
				{
					bytesRead=0;
					result=HidDevice.ReadFile(fd, inBuffer, reportSize, ref bytesRead, ref ovlp );
					// Only a failed ReadFile with last error 38 ends the loop here; a pending or
					// completed read, and any other failure, goes on to wait on the events.
					if((result==0 && Marshal.GetLastWin32Error()!=38) || result!=0)
					{
						event_signaled=HidDevice.WaitForMultipleObjects(2,events,false, 5000);
						if(event_signaled==HidDevice.WAIT_OBJECT_0)
						{
							// The pending read is cancelled before leaving so no read stays
							// outstanding on the buffer once it is unpinned.
							HidDevice.CancelIo(fd);
							break;
						}
						else if(event_signaled==HidDevice.WAIT_OBJECT_0+1)
						{
							if(!HidDevice.GetOverlappedResult(fd, ref ovlp, ref bytesRead, false) &&
								(Marshal.GetLastWin32Error() == 38))
							{
								break;
							}
							// Short or empty results are dropped; a full report is wrapped in a
							// new IowReport, which copies the buffer before the next read reuses
							// it.
							if(bytesRead==reportSize)
							{
								iow.reportUpdate(new IowReport(inBuffer));
							}
						}
						else if(event_signaled==HidDevice.WAIT_TIMEOUT)
						{
							HidDevice.CancelIo(fd);
						}
						else
						{
							Console.WriteLine("some error="+event_signaled);
							HidDevice.CancelIo(fd);
							break;
						}
					}
					else
					{
						//error on io
						break;
					}
				}
			}
			finally
			{
				if(pinned.IsAllocated)
					pinned.Free();
				// The handles are closed and zeroed under the lock that shutdown() holds, so it
				// never signals a closed handle.
				lock(this)
				{
					// Both handles are closed however the loop ended, including by an exception.
					HidDevice.CloseHandle(readEvent.ToInt32());
					HidDevice.CloseHandle(shutdownEvent.ToInt32());
					readEvent = IntPtr.Zero;
					shutdownEvent = IntPtr.Zero;
				}
			}
		}
	}
}
