using System;
using System.Text;

namespace org.pritevo.csiow
{
	/// <summary>
	/// Contains the data read/written from the device including the reportId.
	/// Check reportId-Property, to check the data :)
	/// </summary>
	public sealed class IowReport
	{
		public const int PAYLOAD_SIZE=63;
		private byte[] data;
		/// <summary>
		/// The buffer is always 64 bytes: the report id at index 0, followed by 63 payload bytes.
		/// </summary>
		public IowReport()
		{
			data=new byte[64];
		}
		/// <summary>
		/// The raw buffer is copied as is, id included, at most 64 bytes.
		/// </summary>
		public IowReport(byte[] data)
		{
			this.data=new byte[64];
			if(data!=null)
			{
				// copy at most PAYLOAD_SIZE bytes after the id
				for(int i=0;i<data.Length &&i<=PAYLOAD_SIZE;i++)
					this.data[i]=data[i];
			}
		}
		public IowReport(byte reportId)
		{
			data=new byte[64];
			data[0]=reportId;
		}
		public IowReport(byte reportId, byte[] data)
		{
			this.data=new byte[64];
			this.data[0]=reportId;
			if(data!=null)
			{
				// copy at most PAYLOAD_SIZE bytes
				for(int i=0;i<data.Length && i<PAYLOAD_SIZE;i++)
					this.data[i+1]=data[i];
			}			
		}
		/// <summary>
		/// With a null argument, data stays null and later calls will fail.
		/// </summary>
		public IowReport(IowReport rep)
		{
			if(rep!=null)
			{
				this.data=rep.getInternalArray();
			}
		}
		public override bool Equals(object o)
		{
			IowReport rep=o as IowReport;
			if(rep==null)
				return false;
			if(rep==this)
				return true;

			byte[] tmp=rep.getInternalArray();

			for(int i=0;i<data.Length;i++)
			{
				if(data[i]!=tmp[i])
					return false;
			}
			return true;
		}
		/// <summary>
		/// The hash is built from only the first four bytes, which is consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = data[0]<<24;
			hash |= data[1]<<16;
			hash |= data[2]<<8;
			hash |= data[3];
			return hash;
		}
		/// <summary>
		/// Returns a copy, so callers cannot change this report through it.
		/// </summary>
		internal byte[] getInternalArray()
		{
			byte[] newarr=new byte[64];
			data.CopyTo(newarr,0);
			return newarr;
		}
		public byte getReportId()
		{
			return data[0];
		}
		public IowSpecialMode getSpecialMode()
		{
			return IowSpecialMode.getByReportId(data[0]);
		}
		/// <summary>
		/// Copies data from IowReport.
		/// If buffer size is invalid, creates a new buffer with correct size 
		/// and returns copied Array.
		/// </summary>
		/// <param name="data">The buffer which should hold the data</param>
		/// <returns>Array holding data</returns>
		/// <example> 
		///	foo=rep.getReportData(null); 
		/// </example>
		/// <example> 
		///	byte[] buffer = new byte[IowReport.PAYLOAD_SIZE];
		///	for(...){ ... }
		///	foo=rep.getReportData(buffer);
		/// </example>
		public byte[] getReportData(byte[] data)
		{
			// With a null or empty buffer, a full 64-byte copy is returned, id included.
			if(data==null || data.Length<1)
				return getInternalArray();
			// Copies the id and the payload into the caller's buffer, at most 64 bytes.
			for(int i=0;i<data.Length && i<=PAYLOAD_SIZE;i++)
				data[i]=this.data[i];
			return data;
		}
		public byte this[int index]
		{
			get
			{
				if(index<0 || index>data.Length-1)
					throw new IndexOutOfRangeException("Invalid index for IowReport ("+index+")");
				return data[index];
			}
			set
			{
				if(index<0 || index>data.Length-1)
					throw new IndexOutOfRangeException("Invalid index for IowReport ("+index+")");
				data[index]=value;
			}
		}

		public void set(IowReport rep)
		{
			if(rep!=null)
				data=rep.getInternalArray();
		}
		/// <summary>
		/// A null data leaves bytes 1..63 zero; otherwise bytes 1..63 are filled or zero-padded.
		/// </summary>
		public void set(byte reportId, byte[] data)
		{
			this.data=new byte[64];
			this.data[0]=reportId;
			if(data!=null)
			{
				for(int i=0;i<PAYLOAD_SIZE;i++)
				{
					if(i<data.Length)
						this.data[i+1]=data[i];
					else
						this.data[i+1]=0;
				}
			}
		}
		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.Append("ReportId = ");
			sb.AppendFormat("{0:X2}", data[0]);
			for(int i=0;i<PAYLOAD_SIZE;i++)
			{
				if(i%16==0)
					sb.Append("\r\n");
				sb.AppendFormat("{0:X2} ", data[i+1]);
			}
			sb.Append("\r\n");
			return sb.ToString();
		}
	}
}
