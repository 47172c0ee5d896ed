/*
 * Callback contracts: one for boards appearing or disappearing, one for incoming reports and
 * removal.
 */
namespace org.pritevo.csiow
{
	public interface IowDeviceChangeListener
	{
		void deviceAdd(IOWarrior iow);
		void deviceRemoved(IOWarrior iow);
	}
	public interface IowReportListener
	{
		void reportUpdate(IowReport report, IOWarrior iow);
		void deviceRemoved(IOWarrior iow);
	}
}
