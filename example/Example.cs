using System;
using System.Windows.Forms;
using org.pritevo.csiow;

/// <summary>
/// Prints each board added and removed and each report it reads, writes one IO report to each
/// board added, and follows plug and unplug until the message loop ends.
/// </summary>
sealed class Example : IowDeviceChangeListener, IowReportListener
{
	public void deviceAdd(IOWarrior iow)
	{
		Console.WriteLine("added: "+iow);
		iow.addReportListener(this);
		IowReport report=new IowReport(0x00, new byte[] { 0x0F, 0xF0, 0x55, 0xAA });
		Console.WriteLine("write to "+iow+": "+iow.write(report));
	}
	public void deviceRemoved(IOWarrior iow)
	{
		Console.WriteLine("removed: "+iow);
	}
	public void reportUpdate(IowReport report, IOWarrior iow)
	{
		Console.WriteLine("report from "+iow+": "+report);
	}
	void IowReportListener.deviceRemoved(IOWarrior iow)
	{
	}

	static void Main()
	{
		Console.WriteLine("open: "+IowManager.open(new Example()));
		Application.Run();
		IowManager.close();
	}
}
