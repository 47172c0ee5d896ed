/*
 * Drives IowManager against boards that HidHost plugs and unplugs, while Recorder collects
 * callbacks that arrive on other threads. Each test plugs its boards, opens the manager, checks
 * what is reported and closes the manager in finally, so the next test starts with it closed.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using HidStandIn;
using Xunit;
using org.pritevo.csiow;

/// <summary>
/// Records what the library reports and hands each event out once.
/// </summary>
class Recorder : IowDeviceChangeListener, IowReportListener
{
	/// <summary>
	/// Each entry holds {kind, board, report}; the list is also the monitor that take waits on.
	/// </summary>
	ArrayList seen=new ArrayList();

	void record(string what, IOWarrior iow, IowReport report)
	{
		lock(seen)
		{
			seen.Add(new object[] { what, iow, report });
			// Wakes every take blocked in Monitor.Wait so it scans the list again.
			Monitor.PulseAll(seen);
		}
	}
	public void deviceAdd(IOWarrior iow)
	{
		record("add", iow, null);
	}
	public void deviceRemoved(IOWarrior iow)
	{
		record("removed", iow, null);
	}
	public void reportUpdate(IowReport report, IOWarrior iow)
	{
		record("report", iow, report);
	}
	/// <summary>
	/// Takes the first event of this kind, waiting for it at most the given seconds.
	/// </summary>
	internal object[] take(string what, int seconds)
	{
		DateTime end=DateTime.Now.AddSeconds(seconds);
		lock(seen)
		{
			while(true)
			{
				for(int i=0;i<seen.Count;i++)
				{
					object[] e=(object[])seen[i];
					// The scan runs from the start, so the oldest matching event is returned, and
					// removing it means each event is handed out once.
					if(e[0].Equals(what))
					{
						seen.RemoveAt(i);
						return e;
					}
				}
				TimeSpan left=end-DateTime.Now;
				// Monitor.Wait returns false when the remaining time runs out. With seconds 0,
				// left is already not positive, so a missing event throws without waiting.
				if(left<=TimeSpan.Zero || !Monitor.Wait(seen, left))
					throw new TimeoutException("no "+what);
			}
		}
	}
	internal IOWarrior added()
	{
		return (IOWarrior)take("add", 5)[1];
	}
	internal IowReport report()
	{
		return (IowReport)take("report", 5)[2];
	}
}

/// <summary>
/// The manager on the stand-in, as a program uses it: a UI thread first touches IowManager and
/// then runs the message loop that plug and unplug messages come through.
/// </summary>
public class ManagerTests
{
	static ManagerTests()
	{
		// Runs before any WinForms use, so the library sees Windows NT.
		HidHost.playWindowsNT();
		ManualResetEvent ready=new ManualResetEvent(false);
		Thread ui=new Thread(delegate()
		{
			// The first call into IowManager happens on this thread, which then runs the message
			// loop; ready holds the tests back until that call is done.
			IowManager.isOpen();
			ready.Set();
			Application.Run();
		});
		// Marked as background, so the endless message loop does not keep the test process alive.
		ui.IsBackground=true;
		ui.Start();
		ready.WaitOne();
	}

	[Fact]
	public void openReportsTheBoardsPresentOnce()
	{
		HidHost.plugBoard(0x1500, 0x1A2B);
		HidHost.plugBoard(0x1501, 0x0C);
		Recorder devices=new Recorder();
		try
		{
			Assert.Same(IowError.OK, IowManager.open(devices));
			Assert.True(IowManager.isOpen());
			// The order of the two add events is not fixed, hence the sort. ToString pads hex to
			// four and eight digits, so serial 0x0C prints as 0000000C.
			string[] names=new string[] { devices.added().ToString(), devices.added().ToString() };
			Array.Sort(names);
			Assert.Equal(new string[] { "IOWarrior 1500 serial 00001A2B", "IOWarrior 1501 serial 0000000C" }, names);
			Assert.Throws<InvalidOperationException>(() => IowManager.open(devices));
		}
		finally
		{
			IowManager.close();
			// Unplugged here so later tests start without these boards.
			HidHost.unplugBoard(0x1A2B);
			HidHost.unplugBoard(0x0C);
		}
		Assert.Throws<ArgumentNullException>(() => IowManager.open(null));
		Assert.False(IowManager.isOpen());
	}

	[Fact]
	public void boardsPluggedAndUnpluggedWhileOpenAreReported()
	{
		Recorder devices=new Recorder();
		Recorder reports=new Recorder();
		try
		{
			IowManager.open(devices);
			HidHost.plugBoard(0x1503, 0xABCD);
			IOWarrior iow=devices.added();
			iow.addReportListener(reports);
			HidHost.unplugBoard(0xABCD);
			Assert.Same(iow, devices.take("removed", 5)[1]);
			// The same instance reaches the device listener and, through setUnplugged, the report
			// listener.
			Assert.Same(iow, reports.take("removed", 5)[1]);
		}
		finally
		{
			IowManager.close();
		}
	}

	[Fact]
	public void writtenReportsComeBackFromTheInterfaceOfTheirMode()
	{
		HidHost.plugBoard(0x1500, 0x77);
		Recorder devices=new Recorder();
		Recorder reports=new Recorder();
		try
		{
			IowManager.open(devices);
			IOWarrior iow=devices.added();
			iow.addReportListener(reports);
			// Six payload bytes: the IO report of this board holds four, the special-mode one seven.
			byte[] payload=new byte[] { 1, 2, 3, 4, 5, 6 };
			// Product 0x1500 gives a 5-byte IO buffer: the id plus the first four payload bytes.
			Assert.Same(IowError.OK, iow.write(new IowReport(IowSpecialMode.IO.getEnableReportId(), payload)));
			Assert.Equal(new IowReport(0x00, new byte[] { 1, 2, 3, 4 }), reports.report());
			IowReport iic=new IowReport(IowSpecialMode.IIC.getEnableReportId(), payload);
			Assert.Same(IowError.OK, iow.write(iic));
			Assert.Equal(iic, reports.report());

			Assert.Equal(IowError.Type.WRITE_NULL, iow.write(null).getType());
			Assert.Equal(IowError.Type.WRITE_UNSUPPORTED_MODE, iow.write(new IowReport(0x07)).getType());
			HidHost.unplugBoard(0x77);
			// Waiting for removal makes sure the board is UNPLUGGED before the write.
			devices.take("removed", 5);
			Assert.Equal(IowError.Type.UNPLUGGED, iow.write(iic).getType());
		}
		finally
		{
			IowManager.close();
		}
	}

	[Fact]
	public void closeReportsEachBoardRemovedBeforeItReturns()
	{
		HidHost.plugBoard(0x1511, 0x01);
		HidHost.plugBoard(0x1512, 0x02);
		Recorder devices=new Recorder();
		try
		{
			IowManager.open(devices);
			devices.added();
			devices.added();
			IowManager.close();
			// Zero seconds means the removed events must already be recorded when close returns.
			devices.take("removed", 0);
			devices.take("removed", 0);
			// The boards are still plugged, so reopening with the same recorder reports them
			// again.
			Assert.Same(IowError.OK, IowManager.open(devices));
			devices.added();
			devices.added();
		}
		finally
		{
			IowManager.close();
			HidHost.unplugBoard(0x01);
			HidHost.unplugBoard(0x02);
		}
	}
}
