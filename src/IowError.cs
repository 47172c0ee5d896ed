using System;
using System.Text;
namespace org.pritevo.csiow
{
	/// <summary>
	/// An object of this class can be thrown for signalizing an error associated with the given object
	/// getType() gives information about which kind of error has occured
	/// getDevice() the iow, if it can be associated with the error
	/// getMessage() may return a message describing the error
	/// getWin32Nativecode() gives the internal win32 error code if available, else 0
	/// </summary>
	public sealed class IowError
	{
		/// <summary>
		/// The numeric values are public and should stay stable.
		/// </summary>
		public enum Type
		{
			NO_ERROR=0,
			LIB_ERROR=1,
			DEVICE_ERROR=2,
			WRITE_NULL=3,
			WRITE_TIMEOUT=4,
			WRITE_UNSUPPORTED_MODE=5,
			WRITE_FAILED=6,
			UNPLUGGED=7,
		}
		/// <summary>
		/// Shared instance for success; compare against it by reference.
		/// </summary>
		public static readonly IowError OK=new IowError(IowError.Type.NO_ERROR,null,"Operation completed without error", 0);
		private IowError.Type t;
		private IOWarrior iow;
		private string msg;
		private int win32Code;
		internal IowError(Type t, IOWarrior iow, string msg, int win32Code)
		{
			this.t=t;
			this.iow=iow;
			this.msg=msg;
			this.win32Code=win32Code;
		}

		public Type getType()
		{
			return t;
		}
		public IOWarrior getDevice()
		{
			return iow;
		}
		public string getMessage()
		{
			return msg;
		}
		public int getWin32Code()
		{
			return win32Code;
		}
		public override string ToString()
		{
			StringBuilder e=new StringBuilder();
			e.Append("IowError : ");
			switch(t)
			{
				case Type.NO_ERROR:
					e.Append("OK ");
					if(iow!=null)
					{
						e.Append(iow);
						e.Append(" ");
					}
					e.Append(msg);
					break;
				case Type.LIB_ERROR:
					e.Append("Library failure ");
					e.Append(msg);
					break;
				case Type.DEVICE_ERROR:
				case Type.UNPLUGGED:
					e.Append("Device failure ");
					e.Append(iow);
					break;
				case Type.WRITE_NULL:
				case Type.WRITE_TIMEOUT:
				case Type.WRITE_UNSUPPORTED_MODE:
				case Type.WRITE_FAILED:
					e.Append("Device Write failure ");
					e.Append(iow);
					break;
			}

			// The native code is appended only when it is nonzero.
			if(win32Code!=0)
			{
				e.Append(" (Win32NativeCode=");
				e.Append(win32Code);
				e.Append(")");
			}
			return e.ToString();
		}
	}
}
