/*
 * Holds product and serial pairs and decides whether a device passes; with no pairs added, every
 * device passes.
 */
using System;
using System.Collections;

namespace org.pritevo.csiow
{
	public sealed class IowDeviceFilter 
	{
		private struct DeviceId
		{
			internal int product;
			internal uint serial;
			public DeviceId(int product, uint serial)
			{
				this.product = product;
				this.serial = serial;
			}
		}
		private ArrayList al = new ArrayList();
		public IowDeviceFilter()
		{
		}
		public void add(int product, uint serial)
		{
			switch (product) 
			{
				case IowConst.IOWARRIOR_40:
				case IowConst.IOWARRIOR_24:
				case IowConst.IOWARRIOR_56:
				case IowConst.IOWARRIOR_USB_EX:
				case IowConst.IOWARRIOR_100:
					break;
				default:
				{
					// Only the five listed product constants are allowed, so a bad value fails
					// here instead of never matching later.
					throw new ArgumentException("Product-Id is invalid [" + string.Format("{0:x4}", product) + "]");
				}
			}
			DeviceId f = new DeviceId(product, serial);
			al.Add(f);
		}
		public void addProduct(int product)
		{
			// Serial 0 is treated as a wildcard by accept.
			add(product, 0);
		}
		public bool accept(int product, uint serial)
		{
			if (al.Count == 0) 
			{
				return true;
			}
			else 
			{
				for (int i = 0; i < al.Count; i++)
				{
					DeviceId f = (DeviceId) al[i];
					if (f.product == product)
					{
						// For example, pair (product, 0) accepts serial 1234, while pair (product,
						// 5) accepts only serial 5.
						if (f.serial == 0 || f.serial == serial)
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
